/*
 * Lays out a window for one set of stat choices, and two subclasses fill it in for weapon
 * expertise and blood legacy. The constructor builds a header and progress bar, a heading and a
 * class-synergy legend, a grid of clickable tiles with one per stat, a status line, Refresh and
 * Reset buttons, a footer, and a confirmation dialog. Clicking a tile passes that stat to Choose
 * and then redraws. Reset runs through AskReset, which either reports a problem or opens the
 * dialog. Refresh reads the current state from StatChoices and ClassChoices and changes widgets
 * only when their text, visibility or style string differs from what is shown.
 */
using System.Collections.Generic;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// Shared panel for Bloodcraft's expertise and legacy stats. Each weapon or blood type keeps its own stat choices,
/// shown here for the type the character has now. Chosen stats carry their slot number, and stats matching the
/// character's class are outlined.
/// </summary>
internal abstract class StatChoicesPanel : Window
{
    /// <summary>
    /// The grid reserves height for Columns × Rows = 12 tiles, a limit the vertical layout below
    /// builds on.
    /// </summary>
    private const float PanelWidth = 540f;
    private const int Columns = 3;
    private const int Rows = 4;
    private const float TileHeight = 58f;
    private const float TileGap = 6f;
    private const float BadgeSize = 18f;

    /// <summary>
    /// The offsets chain downward: GridY = 125, StatusY = 125 + 4 × 64 = 381, ButtonsY = 415,
    /// FooterY = 449, and the window height passed to the base is 449 + 44 + 6 = 499.
    /// </summary>
    private const float HeaderY = 49f;
    private const float BarY = 77f;
    private const float BarHeight = 14f;
    private const float HeadingY = 99f;
    private const float GridY = HeadingY + 26f;
    private const float StatusY = GridY + (Rows * (TileHeight + TileGap));
    private const float StatusHeight = 32f;
    private const float ButtonsY = StatusY + StatusHeight + 2f;
    private const float ButtonHeight = 28f;
    private const float FooterY = ButtonsY + ButtonHeight + 6f;
    private const float FooterHeight = 44f;
    private const float ButtonWidth = 110f;
    private const float LegendX = 200f;

    private readonly StatChoices _choices;
    /// <summary>
    /// Tells ClassChoices.Has which class synergy list to check a stat against.
    /// </summary>
    private readonly bool _weapon;
    /// <summary>
    /// Heading text shown when there is no current type.
    /// </summary>
    private readonly string _none;
    private readonly List<Tile> _tiles = [];

    private readonly TextMeshProUGUI _type;
    private readonly TextMeshProUGUI _level;
    private readonly RectTransform _bar;
    private readonly RectTransform _fill;
    private readonly TextMeshProUGUI _barLabel;
    private readonly TextMeshProUGUI _heading;
    private readonly TextMeshProUGUI _legend;
    private readonly RectTransform _legendSwatch;
    private readonly TextMeshProUGUI _status;
    private readonly UIFactory.ButtonRef _reset;
    private readonly ConfirmDialog _prompt;
    /// <summary>
    /// The type that was current when the reset prompt opened; Refresh closes the prompt if the
    /// type changes.
    /// </summary>
    private string _promptType;

    protected StatChoicesPanel(string name, Transform parent, string title, string hint, StatChoices choices, string none, string footerText)
        : base(name, parent, title, hint, PanelWidth, FooterY + FooterHeight + 6f)
    {
        _choices = choices;
        _weapon = choices == StatChoices.Weapon;
        _none = none;

        _type = UIFactory.CreateText("Type", Root, none, 18f, Theme.Text);
        _type.fontStyle = FontStyles.Bold;
        UIFactory.Place(_type.rectTransform, 14f, HeaderY, Width - LegendX, 26f);

        _level = UIFactory.CreateText("Level", Root, string.Empty, 13f, Theme.TextDim, TextAlignmentOptions.MidlineRight);
        UIFactory.Place(_level.rectTransform, Width - 14f - 180f, HeaderY, 180f, 26f);

        var barPanel = UIFactory.CreatePanel("Progress", Root, Theme.Button, false);
        _bar = UIFactory.Rounded(barPanel, 5f).rectTransform;
        UIFactory.Place(_bar, 14f, BarY, Width - 28f, BarHeight);

        var fillPanel = UIFactory.CreatePanel("Fill", _bar, Theme.Accent, false);
        _fill = UIFactory.Rounded(fillPanel, 4f).rectTransform;
        // The fill starts at zero width and sits inset 1 px inside the bar; Refresh sets its width
        // from the progress percent.
        UIFactory.Place(_fill, 1f, 1f, 0f, BarHeight - 2f);

        _barLabel = UIFactory.CreateText("Label", _bar, string.Empty, 10f, Theme.Text, TextAlignmentOptions.Center);
        UIFactory.Fill(_barLabel.rectTransform, 0f, 0f, 0f, 0f);

        _heading = UIFactory.CreateText("Heading", Root, string.Empty, 11f, Theme.TextDim);
        _heading.characterSpacing = 3f;
        UIFactory.Place(_heading.rectTransform, 14f, HeadingY, 186f, 20f);

        _legend = UIFactory.CreateText("Legend", Root, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.MidlineRight);
        UIFactory.Place(_legend.rectTransform, LegendX, HeadingY, Width - 14f - LegendX, 20f);

        _legendSwatch = UIFactory.Rounded(UIFactory.CreatePanel("LegendSwatch", Root, Theme.Button, false), 3f).rectTransform;
        UIFactory.Place(_legendSwatch, LegendX, HeadingY + 3f, 14f, 14f);
        UIFactory.AddOutline(_legendSwatch, 3f, Theme.Synergy);
        // The swatch stays hidden until UpdateLegend finds a chosen class.
        _legendSwatch.gameObject.SetActive(false);

        UIFactory.CreateDivider(Root, 12f, 120f, Width - 24f);

        // Three equal columns separated by two gaps: (540 - 24 - 12) / 3 = 168 px each.
        var cellWidth = (Width - 24f - ((Columns - 1) * TileGap)) / Columns;
        for (var i = 0; i < choices.Stats.Count; i++)
        {
            // Tile i goes to column i % 3 and row i / 3; for example, i = 4 lands at x = 12 + 174
            // = 186 and y = 125 + 64 = 189.
            _tiles.Add(CreateTile(choices.Stats[i], 12f + ((i % Columns) * (cellWidth + TileGap)), GridY + ((i / Columns) * (TileHeight + TileGap)), cellWidth));
        }

        _status = UIFactory.CreateText("Status", Root, string.Empty, 12f, Theme.TextDim);
        _status.enableWordWrapping = true;
        UIFactory.Place(_status.rectTransform, 14f, StatusY, Width - 28f, StatusHeight);

        // Re-reads the choices before redrawing, so the panel shows fresh data rather than the
        // last cached state.
        UIFactory.Place(UIFactory.CreateButton("Refresh", Root, "Refresh", 13f, () =>
        {
            _choices.Refresh();
            Refresh();
        }, radius: 7f).Rect, 12f, ButtonsY, ButtonWidth, ButtonHeight);

        _reset = UIFactory.CreateButton("Reset", Root, "Reset stats", 13f, AskReset, radius: 7f);
        UIFactory.Place(_reset.Rect, Width - 12f - ButtonWidth, ButtonsY, ButtonWidth, ButtonHeight);
        _reset.SetColors(Theme.Button, Theme.AccentHover);

        var footer = UIFactory.CreateText("Footer", Root, footerText, 11f, Theme.TextDim);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, FooterY, Width - 28f, FooterHeight);

        // Created after every other child of Root, so in Unity UI's sibling order it draws above
        // them.
        _prompt = new ConfirmDialog(Root);
    }

    private Tile CreateTile(StatChoices.Stat stat, float x, float y, float width)
    {
        var tile = new Tile { Stat = stat };
        // Each tile calls Choose with its own stat and then redraws the whole panel.
        tile.Button = UIFactory.CreateButton(stat.Key, Root, stat.Label, 13f, () =>
        {
            _choices.Choose(stat);
            Refresh();
        }, radius: 8f);
        UIFactory.Place(tile.Button.Rect, x, y, width, TileHeight);
        tile.Button.Label.alignment = TextAlignmentOptions.MidlineLeft;
        tile.Button.Label.fontStyle = FontStyles.Bold;
        // The label is narrowed by 36 px so it doesn't run under the slot badge at the tile's
        // top-right.
        UIFactory.Place(tile.Button.Label.rectTransform, 10f, 8f, width - 36f, 20f);
        tile.Value = UIFactory.CreateText("Value", tile.Button.Rect, string.Empty, 11f, Theme.TextDim);
        UIFactory.Place(tile.Value.rectTransform, 10f, 30f, width - 20f, 18f);

        // The number badge stays hidden until the stat occupies a slot.
        var dot = UIFactory.CreateDot(tile.Button.Rect, width - BadgeSize - 7f, 7f, BadgeSize, Theme.Text);
        tile.Badge = dot.rectTransform;
        tile.BadgeText = UIFactory.CreateText("Number", tile.Badge, string.Empty, 11f, Theme.Accent, TextAlignmentOptions.Center);
        tile.BadgeText.fontStyle = FontStyles.Bold;
        UIFactory.Fill(tile.BadgeText.rectTransform, 0f, 0f, 0f, 0f);
        tile.Badge.gameObject.SetActive(false);

        // The class-synergy outline is off by default; Restyle turns it on per tile.
        tile.Synergy = UIFactory.AddOutline(tile.Button.Rect, 8f, Theme.Synergy).rectTransform;
        tile.Synergy.gameObject.SetActive(false);
        return tile;
    }

    /// <summary>
    /// Closes any prompt left from an earlier showing and reloads the choices before the base class
    /// shows the window.
    /// </summary>
    protected override void OnShown()
    {
        _prompt.Hide();
        _choices.Refresh();
        base.OnShown();
    }

    /// <summary>Asks for confirmation before clearing the current type's stat choices, or shows why they can't be reset.</summary>
    private void AskReset()
    {
        // When a reset isn't possible, the reason goes in the status line and no dialog opens.
        var problem = _choices.ResetProblem();
        if (problem != null)
        {
            _choices.Status = problem;
            Refresh();
            return;
        }

        _promptType = _choices.Type;
        // Confirming runs _choices.Reset; cancelling leaves the choices untouched.
        _prompt.Show("Reset " + _choices.TypeLabel + " stats?",
            "This clears all your stat choices for " + _choices.TypeLabel + ". The server may charge items for it; if you can't pay, it says so and nothing changes.",
            "Reset stats", _choices.Reset);
    }

    public override void Refresh()
    {
        // While hidden, nothing runs, including Watch and the class request.
        if (!Visible) return;
        _choices.Watch();

        // An open prompt is dropped if the data went stale or the type changed, so a confirmation
        // can't apply to a different type than the one it named.
        if (_prompt.Visible && (_choices.Stale || _choices.Type != _promptType)) _prompt.Hide();

        // A type counts as known only if one is set and the blood panel isn't in its no-legacy
        // state.
        var known = _choices.Type != null && !_choices.NoLegacy;
        Set(_type, known ? _choices.TypeLabel : _none);
        // Shows prestige only when it is above zero, for example "Level 12  ·  Prestige 2" or just
        // "Level 12".
        Set(_level, _choices.HasProgress ? _choices.Prestige > 0 ? $"Level {_choices.Level}  ·  Prestige {_choices.Prestige}" : $"Level {_choices.Level}" : string.Empty);

        // Percent is on a 0 to 100 scale: 45 becomes 0.45, and the fill gets (540 - 30) × 0.45 =
        // 229.5 px.
        var percent = _choices.HasProgress ? Mathf.Clamp01(_choices.Percent / 100f) : 0f;
        _fill.sizeDelta = new Vector2((Width - 28f - 2f) * percent, BarHeight - 2f);
        Set(_barLabel, _choices.HasProgress ? $"{_choices.Percent}% to next level" : string.Empty);

        // Once chosen reaches the limit, unchosen tiles are drawn dim.
        var chosen = _choices.Count;
        var limit = _choices.Limit;
        Set(_heading, known ? $"CHOSEN {chosen} OF {limit}" : "CHOSEN -");

        // The class data is requested on every refresh, and UpdateLegend and Restyle use what
        // ClassChoices knows now.
        ClassChoices.Request();
        UpdateLegend();

        foreach (var tile in _tiles)
        {
            Restyle(tile, known, chosen >= limit);
        }

        // The reset button's text dims whenever ResetProblem reports a reason, and it is
        // recoloured only on a change.
        var style = _choices.ResetProblem() == null ? "on" : "off";
        if (_reset.Style != style)
        {
            _reset.Style = style;
            _reset.Label.color = style == "on" ? Theme.Text : Theme.TextDim;
        }
        Set(_status, _choices.Status);
    }

    /// <summary>Updates the synergy legend and its swatch, only when the text or the swatch's visibility changes.</summary>
    private void UpdateLegend()
    {
        // Matched means the class data has arrived and names a class; only then is the swatch
        // shown.
        var matched = ClassChoices.Known && ClassChoices.ClassName.Length > 0;
        var text = !ClassChoices.Known ? string.Empty
            : !matched ? "No class chosen: no synergies"
            : ClassChoices.Multiplier.Length > 0 ? $"{ClassChoices.ClassName} synergy: worth x{ClassChoices.Multiplier}" : $"{ClassChoices.ClassName} synergy";
        // The early return skips the layout measurement below when nothing visible changed.
        if (_legend.text == text && _legendSwatch.gameObject.activeSelf == matched) return;

        _legend.text = text;
        _legendSwatch.gameObject.SetActive(matched);
        var legendWidth = _legend.GetPreferredValues(text).x;
        // Puts the swatch just left of the right-aligned text, with a 14 px margin, a 6 px gap and
        // a 14 px swatch, but never left of LegendX.
        UIFactory.Place(_legendSwatch, Mathf.Max(LegendX, Width - 14f - legendWidth - 6f - 14f), HeadingY + 3f, 14f, 14f);
    }

    private void Restyle(Tile tile, bool known, bool full)
    {
        var stat = tile.Stat;
        // Synergy is shown only after the class data is known.
        var synergy = ClassChoices.Known && ClassChoices.Has(_weapon, stat);
        if (tile.Synergy.gameObject.activeSelf != synergy) tile.Synergy.gameObject.SetActive(synergy);
        // A chosen stat with a current value reads "+value  ·  base cap X" (or just "+value" with
        // no cap), and otherwise the tile shows only the cap, if any.
        var cap = stat.Cap != null ? $"base cap {stat.Cap}" : string.Empty;
        Set(tile.Value, stat.Slot > 0 && stat.Now != null
            ? stat.Cap != null ? $"+{stat.Now}  ·  {cap}" : $"+{stat.Now}"
            : cap);

        var chosen = stat.Slot > 0;
        if (tile.Badge.gameObject.activeSelf != chosen) tile.Badge.gameObject.SetActive(chosen);
        if (chosen) Set(tile.BadgeText, stat.Slot.ToString());

        // Precedence: a chosen stat is always "chosen"; otherwise "open" if the type is known and
        // slots remain, else "dim".
        var style = chosen ? "chosen" : known && !full ? "open" : "dim";
        // Colours are reapplied only when the style string changes.
        if (tile.Button.Style == style) return;

        tile.Button.Style = style;
        if (chosen) tile.Button.SetColors(Theme.Accent, Theme.AccentHover);
        else tile.Button.SetColors(Theme.Button, Theme.ButtonHover);
        tile.Button.Label.color = style == "dim" ? Theme.TextDim : Theme.Text;
        tile.Value.color = chosen ? Theme.Text : Theme.TextDim;
    }

    /// <summary>
    /// Assigns only when the text differs, so repeated refreshes don't rewrite unchanged labels.
    /// </summary>
    private static void Set(TextMeshProUGUI text, string value)
    {
        if (text.text != value) text.text = value;
    }

    /// <summary>
    /// Widgets of one stat tile that Restyle updates in place.
    /// </summary>
    private sealed class Tile
    {
        public StatChoices.Stat Stat;
        public UIFactory.ButtonRef Button;
        public TextMeshProUGUI Value;
        public RectTransform Badge;
        public TextMeshProUGUI BadgeText;
        public RectTransform Synergy;

    }
}

/// <summary>Bloodcraft expertise stats.</summary>
internal sealed class WeaponStatsPanel : StatChoicesPanel
{
    /// <summary>
    /// Weapon and blood panels keep separate saved window positions.
    /// </summary>
    public override Vector2 SavedPosition
    {
        get => Settings.WeaponStatsPanelPosition;
        set => Settings.WeaponStatsPanelPosition = value;
    }

    public WeaponStatsPanel(Transform parent) : base("WeaponStats", parent, "Weapon Stats", "Bloodcraft expertise", StatChoices.Weapon, "Weapon",
        "Click a stat to add it to the weapon type you have equipped. Each type keeps its own choices, and values grow with its level. Bloodcraft can't remove a single stat: Reset stats (.wep rst) clears them all. Base caps don't include class or prestige bonuses.") { }
}

/// <summary>Bloodcraft legacy stats.</summary>
internal sealed class BloodStatsPanel : StatChoicesPanel
{
    public override Vector2 SavedPosition
    {
        get => Settings.BloodStatsPanelPosition;
        set => Settings.BloodStatsPanelPosition = value;
    }

    public BloodStatsPanel(Transform parent) : base("BloodStats", parent, "Blood Stats", "Bloodcraft legacy", StatChoices.Blood, "No blood legacy",
        "Click a stat to add it to the blood type you have now. Each type keeps its own choices, and values grow with its level. Bloodcraft can't remove a single stat: Reset stats (.bl rst) clears them all. Base caps don't include class or prestige bonuses.") { }
}
