/*
 * Draws the server settings window for the boss alarm. The constructor builds everything once: an
 * on/off toggle and a test-sound button, a status line, help text, a heading with the schedule's
 * time zone, and a scrolling list with one row per scheduled event, sorted by time of day. Refresh
 * does nothing while the window is hidden. When visible, it restyles the toggle only if the
 * alarm's enabled state changed, rewrites the status text, and highlights the row whose event
 * matches the alarm's next event.
 */
using System.Collections.Generic;
using System.Linq;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// Settings for the Solrotix server: the boss alarm switch and a test sound, and the boss schedule read from the schedule file.
/// </summary>
internal sealed class SolrotixPanel : Window
{
    /// <summary>
    /// Widths used to line the heading, the two buttons and the list columns up against the right
    /// edge.
    /// </summary>
    private const float PanelWidth = 420f;
    private const float RowHeight = 26f;
    private const float ToggleWidth = 70f;
    private const float TestWidth = 96f;

    /// <summary>
    /// Top offsets of the stacked blocks; ListTop starts just below the divider drawn at 169.
    /// </summary>
    private const float StatusY = 83f;
    private const float InfoY = 107f;
    private const float ScheduleY = 147f;
    private const float ListTop = 173f;
    private const float FooterHeight = 44f;

    /// <summary>
    /// Filled once in the constructor from the schedule, so events added to the schedule afterwards
    /// get no row.
    /// </summary>
    private readonly List<Row> _rows = [];
    /// <summary>
    /// Its Style string holds the last drawn state ("on" or "off"), letting Refresh skip restyling
    /// when nothing changed.
    /// </summary>
    private readonly UIFactory.ButtonRef _toggle;
    private readonly TextMeshProUGUI _status;

    public override Vector2 SavedPosition
    {
        get => Settings.SolrotixPanelPosition;
        set => Settings.SolrotixPanelPosition = value;
    }

    public SolrotixPanel(Transform parent) : base("Solrotix", parent, "Solrotix", "server settings", PanelWidth, 520f)
    {
        var heading = UIFactory.CreateText("Heading", Root, "APEX / PRIME BOSS ALARM", 11f, Theme.TextDim);
        heading.characterSpacing = 4f;
        // The heading's width leaves room for both buttons to its right: 420 - 28 - 70 - 96 - 16 =
        // 210.
        UIFactory.Place(heading.rectTransform, 14f, 55f, Width - 28f - ToggleWidth - TestWidth - 16f, 20f);

        // The click only flips the alarm's state; the label and colours catch up on the next
        // Refresh.
        _toggle = UIFactory.CreateButton("Toggle", Root, "Off", 13f, () => BossAlarm.SetEnabled(!BossAlarm.Enabled),
            radius: 7f);
        UIFactory.Place(_toggle.Rect, Width - 12f - ToggleWidth, ContentTop, ToggleWidth, 28f);

        // Sits 8 px left of the toggle, sharing its top edge.
        UIFactory.Place(UIFactory.CreateButton("Test", Root, "Test sound", 12f, AlarmSound.Play,
            radius: 7f).Rect, Width - 12f - ToggleWidth - 8f - TestWidth, ContentTop, TestWidth, 28f);

        _status = UIFactory.CreateText("Status", Root, "", 13f, Theme.Text);
        UIFactory.Place(_status.rectTransform, 14f, StatusY, Width - 28f, 22f);

        // The "0.#" format drops a zero fraction, so 5 shows "5" and 2.5 shows "2.5"; both
        // settings are read once here.
        var info = UIFactory.CreateText("Info", Root, $"Chimes {Settings.AlarmLeadMinutes:0.#} min before each spawn and puts a teleport button in the control bar's " +
                                                     $"notification slot, until {Settings.AlarmButtonMinutes:0.#} min after the spawn.", 11f, Theme.TextDim);
        info.enableWordWrapping = true;
        UIFactory.Place(info.rectTransform, 14f, InfoY, Width - 28f, 36f);

        var schedule = UIFactory.CreateText("Schedule", Root, "SCHEDULE  ·  " + BossAlarm.TimeZoneName, 11f, Theme.TextDim);
        schedule.characterSpacing = 2f;
        schedule.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(schedule.rectTransform, 14f, ScheduleY, Width - 28f, 20f);

        UIFactory.CreateDivider(Root, 12f, 169f, Width - 24f);

        var scroll = UIFactory.CreateScrollView("List", Root, 8f);
        UIFactory.Fill(scroll.Scroll.GetComponent<RectTransform>(), 5f, ListTop, 8f, FooterHeight);

        // Sorting by time of day sets the row order, and each row's index sets its stripe colour
        // and vertical slot.
        var events = BossAlarm.Schedule.OrderBy(e => e.TimeOfDay).ToList();
        for (var i = 0; i < events.Count; i++)
        {
            _rows.Add(CreateRow(scroll.Content, events[i], i));
        }
        // Content height is one row per event, but never less than one row, so the empty message
        // still has room: 5 events give 130.
        scroll.Content.sizeDelta = new Vector2(0f, System.Math.Max(1, events.Count) * RowHeight);

        if (events.Count == 0)
        {
            UIFactory.Place(UIFactory.CreateText("Empty", scroll.Content, "No bosses in the schedule file.", 12f, Theme.TextDim).rectTransform,
                10f, 4f, Width - 40f, RowHeight);
        }

        var footer = UIFactory.CreateText("Footer", Root, "Schedule: BepInEx/config/DragUI/" + System.IO.Path.GetFileName(BossAlarm.SchedulePath) +
                                                            " (edit while the game is closed). Volume, lead time and time zone: the BossAlarm section of the .cfg.", 11f, Theme.TextDim);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, Height - FooterHeight, Width - 28f, 40f);
    }

    private Row CreateRow(Transform parent, BossAlarm.ScheduledEvent e, int index)
    {
        // Odd rows get the alternate stripe and even rows a fully transparent backdrop.
        var panel = UIFactory.CreatePanel(e.Label, parent, index % 2 == 1 ? Theme.RowAlt : new Color(0f, 0f, 0f, 0f), false);
        var backdrop = panel.rectTransform;
        UIFactory.Place(backdrop, 2f, index * RowHeight, Width - 30f, RowHeight);

        // Hours come from TotalHours cast to int and padded to two digits, so 1 h 30 min reads
        // "01:30".
        var time = UIFactory.CreateText("Time", backdrop, $"{(int)e.TimeOfDay.TotalHours:00}:{e.TimeOfDay.Minutes:00}", 13f, Theme.TextDim);
        UIFactory.Place(time.rectTransform, 10f, 0f, 52f, RowHeight);

        var label = UIFactory.CreateText("Label", backdrop, e.Label, 13f, Theme.Text);
        label.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(label.rectTransform, 66f, 0f, 190f, RowHeight);

        var command = UIFactory.CreateText("Command", backdrop, e.Command, 11f, Theme.TextDim, TextAlignmentOptions.MidlineRight);
        command.overflowMode = TextOverflowModes.Ellipsis;
        // The right-aligned command column fills the rest of the row: 420 - 30 - 270 = 120 px
        // wide.
        UIFactory.Place(command.rectTransform, 260f, 0f, Width - 30f - 270f, RowHeight);

        // The event is kept so Refresh can compare it with the alarm's next event.
        return new Row { Event = e, Time = time, Label = label };
    }

    public override void Refresh()
    {
        if (!Visible) return;

        var enabled = BossAlarm.Enabled;
        var style = enabled ? "on" : "off";
        // Colours and label are only set when the on/off state differs from what was last drawn.
        if (_toggle.Style != style)
        {
            _toggle.Style = style;
            _toggle.Label.text = enabled ? "On" : "Off";
            if (enabled) _toggle.SetColors(Theme.Accent, Theme.AccentHover);
            else _toggle.SetColors(Theme.Button, Theme.ButtonHover);
        }

        _status.text = BossAlarm.StatusText();

        // While the alarm is off, soon stays null, so no row is highlighted.
        var soon = enabled ? BossAlarm.Next?.Event : null;
        foreach (var row in _rows)
        {
            var next = row.Event == soon;
            row.Label.color = next ? Theme.AccentHover : Theme.Text;
            row.Time.color = next ? Theme.AccentHover : Theme.TextDim;
        }
    }

    /// <summary>
    /// Widgets of one schedule row that Refresh recolours.
    /// </summary>
    private sealed class Row
    {
        public BossAlarm.ScheduledEvent Event;
        public TextMeshProUGUI Time;
        public TextMeshProUGUI Label;
    }
}
