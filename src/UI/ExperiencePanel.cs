using System.Linq;
using DragUI.Services;
using TMPro;
using UnityEngine;

namespace DragUI.UI;

/// <summary>
/// The XP window: the current rate, one row per prestige/exo group (newest first) with its
/// quest, mob and V Blood totals, Bloodcraft's level-log switch and the reset button.
/// </summary>
internal sealed class ExperiencePanel : Window
{
    public override Vector2 SavedPosition { get => Settings.XpPanelPosition; set => Settings.XpPanelPosition = value; }

    private const float PanelWidth = 560f;
    private const float RowHeight = 24f;
    private const int Rows = 8;
    private const float HeaderY = 103f;
    /// <summary>
    /// RowsTop = 103 + 24 = 127, so the panel is 127 + 8 × 24 + 14 = 333 high.
    /// </summary>
    private const float RowsTop = HeaderY + 24f;

    // Group, active, quest, mobs, V Blood, per hour.
    private static readonly float[] ColX = { 14f, 170f, 246f, 322f, 398f, 474f };
    /// <summary>
    /// The last column ends at 474 + 72 = 546, leaving a 14 px right margin.
    /// </summary>
    private static readonly float[] ColW = { 150f, 70f, 70f, 70f, 70f, 72f };

    private readonly TextMeshProUGUI _summary, _empty;
    private readonly TextMeshProUGUI[][] _cells = new TextMeshProUGUI[Rows][];

    public ExperiencePanel(Transform parent) : base("Experience", parent, "Experience", "XP per hour, by prestige", PanelWidth,
        RowsTop + Rows * RowHeight + 14f)
    {
        // The top strip: the rate and the level-log state, with the log switch and Reset.
        _summary = UIFactory.CreateText("Summary", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        _summary.enableWordWrapping = true;
        // Width - 230 ends the summary at 14 + 330 = 344, before the Level log button at 560 - 208
        // = 352.
        UIFactory.Place(_summary.rectTransform, 14f, 47f, Width - 230f, 48f);
        UIFactory.Place(UIFactory.CreateButton("Log", Root, "Level log", 12f, ExperienceTracker.ToggleBloodcraftLog, 12f, true).Rect,
            Width - 208f, ContentTop, 96f, RowHeight);
        UIFactory.Place(UIFactory.CreateButton("Reset", Root, "Reset", 12f, ExperienceTracker.ResetCurrent, 12f, true).Rect,
            Width - 100f, ContentTop, 88f, RowHeight);

        CreateTable(new[] { "Group", "Active", "Quest", "Mobs", "V Blood", "Per hour" },
            ColX, ColW, HeaderY, RowsTop, RowHeight, _cells);

        _empty = UIFactory.CreateText("Empty", Root, "No XP yet - gains show up here a few seconds after they land.",
            12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        UIFactory.Place(_empty.rectTransform, 14f, RowsTop, Width - 28f, RowHeight);
    }

    public override void Refresh()
    {
        if (!Visible) return;

        // Anything but true or false, that is a state not yet known, shows "unknown".
        var log = ExperienceTracker.LogEnabled switch { true => "on", false => "off", _ => "unknown" };
        Set(_summary, ExperienceTracker.Ready
            ? $"Now: <b>{ExperienceTracker.Format(ExperienceTracker.CurrentRate)}/h</b>\nBloodcraft level log: {log}"
            : "Waiting for your character...");

        var groups = ExperienceTracker.Groups.ToList();
        // The empty hint waits for Ready so it never shows beside "Waiting for your character...".
        _empty.gameObject.SetActive(ExperienceTracker.Ready && groups.Count == 0);
        // Only the first 8 groups are shown, and the remaining rows are blanked.
        for (int r = 0; r < Rows; r++)
        {
            var cells = _cells[r];
            if (r >= groups.Count) { foreach (var cell in cells) Set(cell, string.Empty); continue; }

            var g = groups[r];
            Set(cells[0], g.Label);
            Set(cells[1], $"{g.ActiveSeconds / 60:0}m");
            Set(cells[2], ExperienceTracker.Format(g.Quest));
            Set(cells[3], ExperienceTracker.Format(g.Mobs));
            Set(cells[4], ExperienceTracker.Format(g.VBlood));
            Set(cells[5], ExperienceTracker.Format(g.PerHour(g.Total)) + "/h");
        }
    }

    private static void Set(TextMeshProUGUI label, string text)
    {
        if (label.text != text) label.text = text;
    }
}
