/*
 * Shows the whole V Blood catalog as one scrollable table, with a row per catalog entry built once
 * in the constructor: hunt checkbox, name, region, status text and a Track button. Clicking a row
 * or its checkbox calls HuntStore.Toggle. The All and Hunting buttons set _showHuntedOnly and
 * rerun LayoutRows, which hides, places and tints rows and then calls Refresh. Refresh runs only
 * while the window is visible and rewrites the summary line and each shown row's status and Track
 * styling from VBloodTracker.
 */
using System;
using DragUI.Data;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// Full V Blood catalog: a table with a "hunt" checkbox per row, a hunted-only
/// filter and a clear-all.
/// </summary>
internal sealed class VBloodListPanel : Window
{
    /// <summary>
    /// Window's constructor reads this before this class's constructor body runs, so it must only
    /// touch Settings, never instance fields.
    /// </summary>
    public override Vector2 SavedPosition
    {
        get => Settings.PanelPosition;
        set => Settings.PanelPosition = value;
    }

    private const float PanelWidth = 700f;
    /// <summary>
    /// Also the step between stacked rows and the unit of the scroll content height: 10 shown rows
    /// give 300 units.
    /// </summary>
    private const float RowHeight = 30f;         // two ~14px text lines need room to breathe

    // Row children and headers are laid out explicitly (anchors default to middle-center).
    private const float ToolbarY = ContentTop;
    private const float HeaderY = 87f;
    /// <summary>
    /// The header divider is drawn at ListTop - 4, which is 109.
    /// </summary>
    private const float ListTop = 113f;          // just under the header divider
    private const float FooterHeight = 28f;

    // Column left-xs of the row cells; headers sit 4px further right:
    //   V Blood      x=40        width=242
    //   Region       x=290       width=102
    //   Status       x=400       width=182
    //   Track        x=590       width=76       ends at 666, inside the 700px panel
    private const float ColCheck = 10f;
    private const float ColName = 40f;
    private const float ColRegion = 290f;
    private const float ColStatus = ColRegion + 110f;
    /// <summary>
    /// ColStatus works out to 400 and ColTrack to 590; the 76px Track button then ends at 666.
    /// </summary>
    private const float ColTrack = ColStatus + 190f;

    private readonly UIFactory.ScrollRef _scroll;
    private readonly UIFactory.ButtonRef _filterAll;
    private readonly UIFactory.ButtonRef _filterHunted;
    private readonly TextMeshProUGUI _summary;
    /// <summary>
    /// Holds one Row per VBloodCatalog.All entry, in catalog order; rows are hidden by the filter,
    /// never removed.
    /// </summary>
    private readonly System.Collections.Generic.List<Row> _rows = new();
    private bool _showHuntedOnly;

    public VBloodListPanel(Transform parent) : base("VBloodList", parent,
        "V Blood Hunt", "tick the V Bloods you want on your tracker",
        PanelWidth, 580f)
    {
        // Toolbar.
        _filterAll = UIFactory.CreateButton("ShowAll", Root, "All", 13, () => SetFilter(false));
        UIFactory.Place(_filterAll.Rect, Radius, ToolbarY, 70f, 26f);
        _filterHunted = UIFactory.CreateButton("ShowHunted", Root, "Hunting", 13, () => SetFilter(true));
        UIFactory.Place(_filterHunted.Rect, Radius + 76f, ToolbarY, 86f, 26f);
        var clear = UIFactory.CreateButton("Clear", Root, "Clear hunts", 13, HuntStore.Clear);
        UIFactory.Place(clear.Rect, Width - Radius - 106f, ToolbarY, 106f, 26f);
        _summary = UIFactory.CreateText("Summary", Root, string.Empty, 13, Theme.TextDim);
        // The summary starts at 186, just past the Hunting button's right edge at 174, and is 384
        // wide, so it ends at 570, before the Clear button at 582.
        UIFactory.Place(_summary.rectTransform, Radius + 174f, ToolbarY, Width - 316f, 26f);

        // Column header row.
        Header("Hunt", ColCheck, ColName, HeaderY);
        Header("V Blood", ColName + 4f, 200f, HeaderY);
        Header("Region", ColRegion + 4f, 120f, HeaderY);
        Header("Status", ColStatus + 4f, 160f, HeaderY);
        UIFactory.CreateDivider(Root, Radius, ListTop - 4f, Width - Radius * 2f);

        // Rows.
        _scroll = UIFactory.CreateScrollView("List", Root, 8f);
        UIFactory.Fill(_scroll.Scroll.GetComponent<RectTransform>(), Inset, ListTop, 8f,
            FooterHeight);
        foreach (var info in VBloodCatalog.All)
            _rows.Add(CreateRow(info));

        // Footnote.
        var note = UIFactory.CreateText("Footer",
            Root,
            "~ = estimated respawn. Exact timers appear once you're near a dead V Blood's ghost. Statuses come from the same request as the game's V Blood menu.",
            11,
            Theme.TextDim);
        // Sits at Height - FooterHeight, which is 552, in the bottom strip kept free of the scroll
        // view.
        UIFactory.Place(note.rectTransform, Radius + 2f, Height - FooterHeight, Width - (Radius + 2f) * 2f, 24f);

        // Starts in All mode, and this first LayoutRows is what positions every row and sets its
        // checkbox.
        SetFilter(false);
    }

    private void Header(string text, float x, float width, float y)
    {
        var header = UIFactory.CreateText(text, Root, text.ToUpperInvariant(), 11, Theme.TextDim);
        header.characterSpacing = 4f;
        UIFactory.Place(header.rectTransform, x, y, width, 20f);
    }

    /// <summary>
    /// Text cells span the gap to the next column minus 8px: the name gets 290 - 40 - 8 = 242.
    /// </summary>
    private Row CreateRow(VBloodInfo info)
    {
        // The whole row is a button that toggles the hunt; its children are placed explicitly.
        var button = UIFactory.CreateButton(info.PrefabName,
            _scroll.Content,
            string.Empty,
            12,
            () => HuntStore.Toggle(info),
            6,
            false);
        var rect = button.Rect;

        var row = new Row
        {
            Info = info,
            Rect = rect,
            Background = button.Background,
            Check = UIFactory.CreateCheckbox("Hunt", rect, () => HuntStore.Toggle(info))
        };
        UIFactory.Place(row.Check.Box.Rect, ColCheck, 5f, 20f, 20f);
        UIFactory.Place(UIFactory.CreateText("Name", rect, info.Name, 14, Theme.Text).rectTransform,
            ColName,
            0f,
            ColRegion - ColName - 8f,
            RowHeight);
        UIFactory.Place(UIFactory.CreateText("Region", rect, $"{info.Region} · {info.ActLabel}", 12, Theme.TextDim).rectTransform,
            ColRegion,
            0f,
            ColStatus - ColRegion - 8f,
            RowHeight);
        // Shows "..." in the unknown colour until Refresh fills in a real status.
        row.Status = UIFactory.CreateText("Status", rect, "...", 13, Theme.Unknown);
        UIFactory.Place(row.Status.rectTransform, ColStatus, 0f, ColTrack - ColStatus - 8f, RowHeight);
        row.Track = UIFactory.CreateButton("Track", rect, "Track", 12, () => VBloodTracker.ToggleTrack(info), 11);
        UIFactory.Place(row.Track.Rect, ColTrack, 4f, 76f, 22f);
        return row;
    }

    /// <summary>
    /// Gives the accent colours to the active filter button and plain button colours to the other.
    /// </summary>
    private void SetFilter(bool huntedOnly)
    {
        _showHuntedOnly = huntedOnly;
        _filterAll.SetColors(huntedOnly ? Theme.Button : Theme.Accent,
            huntedOnly ? Theme.ButtonHover : Theme.AccentHover);
        _filterHunted.SetColors(huntedOnly ? Theme.Accent : Theme.Button,
            huntedOnly ? Theme.AccentHover : Theme.ButtonHover);
        LayoutRows();
    }

    /// <summary>
    ///     Shown rows are laid out explicitly (anchors default to middle-center), filtered rows
    ///     are hidden, and the content area grows to fit what survives.
    /// </summary>
    public void LayoutRows()
    {
        var next = 0;
        foreach (var row in _rows)
        {
            var hunted = HuntStore.IsHunted(row.Info);
            var shown = !_showHuntedOnly || hunted;
            row.Rect.gameObject.SetActive(shown);
            // The checkbox is updated even for hidden rows, so it is already right when the filter
            // shows them again.
            row.Check.Set(hunted);
            if (!shown) continue;

            // Rows stack by their position among shown rows, not their catalog index, so hidden
            // rows leave no gaps; the 1px offset and 2px shorter height leave a 2px gap between
            // rows.
            UIFactory.Place(row.Rect, 2f, next * RowHeight + 1f, Width - 30f, RowHeight - 2f);
            // Hunted rows get RowHunted; otherwise odd shown positions get RowAlt and even ones
            // stay transparent, so the stripes follow the visible order.
            var normal = hunted ? Theme.RowHunted :
                next % 2 == 1 ? Theme.RowAlt : new Color(0, 0, 0, 0);
            // Hover only adds 0.08 alpha, so a transparent row hovers as black at 0.08.
            var hover = new Color(normal.r, normal.g, normal.b, normal.a + 0.08f);
            var rowButton = row.Background.GetComponent<Button>();
            var colors = rowButton.colors;
            colors.normalColor = normal;
            colors.highlightedColor = hover;
            // Setting the selected colour to the normal one stops a clicked row from keeping a
            // different tint while it stays selected.
            colors.selectedColor = normal;
            colors.pressedColor = hover;
            rowButton.colors = colors;
            next++;
        }

        _scroll.Content.sizeDelta = new Vector2(0f, next * RowHeight);
        Refresh();
    }

    public override void Refresh()
    {
        // While hidden this does nothing; Window.OnShown calls Refresh again when the panel opens.
        if (!Visible) return;
        var tracked = VBloodTracker.TrackedUnit;
        // Shows "nothing" when the tracked unit is not found in the catalog.
        var trackedName = VBloodCatalog.TryGet(tracked, out var trackedInfo) ? trackedInfo.Name : "nothing";
        var posHint = VBloodTracker.HasPositionData ? string.Empty : " · waiting for server data";
        _summary.text = $"{HuntStore.Count} hunting · tracking {trackedName}{posHint}";

        foreach (var row in _rows)
        {
            // Rows hidden by the filter are skipped.
            if (!row.Rect.gameObject.activeSelf) continue;
            // Each row is isolated so one failing status can't stop the rest from updating.
            try
            {
                var (statusText, color) = StatusFormat.Describe(VBloodTracker.Get(row.Info), false);
                row.Status.text = statusText;
                row.Status.color = color;
                TrackButtonStyle.Apply(row.Track, row.Info);
            }
            catch (Exception ex)
            {
                // A failed row keeps its previous text and colour, and the loop moves on to the
                // next row.
                RowErrors.Report(row.Info, ex);
            }
        }
    }

    private sealed class Row
    {
        /// <summary>
        /// Every field is set in CreateRow right after construction, hence the null-forgiving
        /// defaults.
        /// </summary>
        public VBloodInfo Info = null!;
        public RectTransform Rect = null!;
        public Image Background = null!;        // for the hunted-row tint
        public UIFactory.CheckboxRef Check = null!;
        public TextMeshProUGUI Status = null!;
        public UIFactory.ButtonRef Track = null!;
    }
}
