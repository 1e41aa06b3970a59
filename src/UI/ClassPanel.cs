/*
 * Shows the classes in ClassChoices.ClassIds as a two-column grid of button tiles, each listing
 * its weapon and blood synergy stats, under a header with the current class and change cost and
 * above a status line. Refresh calls ClassChoices.RequestAll, then reads all shown state from
 * ClassChoices and rewrites only text that changed; Restyle does each tile and skips recoloring
 * when the tile's style key is unchanged. A tile click goes through Clicked, which opens the
 * shared ConfirmDialog with a pick or change message, and confirming it calls ClassChoices.Change.
 * The dialog is hidden whenever the panel is shown, and on Refresh once a change is pending or the
 * current class is no longer known.
 */
using System.Collections.Generic;
using DragUI.Services;
using TMPro;

namespace DragUI.UI;

// Bloodcraft's classes: the current class, each class's synergy stats and the change
// cost. Clicking a class picks it or changes to it after a confirmation.
internal sealed class ClassPanel : Window
{
    public override UnityEngine.Vector2 SavedPosition
    {
        get => Settings.ClassPanelPosition;
        set => Settings.ClassPanelPosition = value;
    }

    /// <summary>
    /// One grid cell; ClassId ties the tile to its class for Restyle, and the button carries the
    /// click and the current style key.
    /// </summary>
    private sealed class Tile
    {
        public int ClassId;
        public UIFactory.ButtonRef Button;
        public TextMeshProUGUI Tag;
        public TextMeshProUGUI Weapon;
        public TextMeshProUGUI Blood;
    }

    private const float PanelWidth = 560f;
    private const int Columns = 2;
    /// <summary>
    /// Each grid row takes TileHeight plus TileGap, 116 units.
    /// </summary>
    private const float TileHeight = 108f;
    private const float TileGap = 8f;

    private const float HeaderY = 49f;
    private const float HeadingY = 83f;
    /// <summary>
    /// Tiles start here and row r sits at GridY + r * 116; with these fixed positions, three rows
    /// end at y=451, just above StatusY.
    /// </summary>
    private const float GridY = 111f;
    private const float StatusY = 459f;
    private const float StatusHeight = 32f;
    private const float ButtonsY = 493f;
    private const float ButtonHeight = 28f;
    private const float FooterY = 527f;
    private const float FooterHeight = 44f;
    private const float ButtonWidth = 110f;

    /// <summary>
    /// Filled in ClassIds order, the same order as the grid.
    /// </summary>
    private readonly List<Tile> _tiles = [];
    private readonly TextMeshProUGUI _current;
    private readonly TextMeshProUGUI _cost;
    private readonly TextMeshProUGUI _legend;
    private readonly ConfirmDialog _prompt;
    private readonly TextMeshProUGUI _status;

    public ClassPanel(UnityEngine.Transform parent)
        : base("Class", parent, "Class", "Bloodcraft classes", PanelWidth, 577f)
    {
        _current = UIFactory.CreateText("Current", Root, string.Empty, 18f, Theme.Text, TextAlignmentOptions.Left);
        _current.fontStyle = FontStyles.Bold;
        UIFactory.Place(_current.rectTransform, 14f, HeaderY, 250f, 26f);
        _cost = UIFactory.CreateText("Cost", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.Right);
        // The cost text runs from x=270 to the right margin, right-aligned against the
        // current-class name on the left.
        UIFactory.Place(_cost.rectTransform, 270f, HeaderY, Width - 14f - 270f, 26f);

        var heading = UIFactory.CreateText("Heading", Root, "CLASSES", 11f, Theme.TextDim, TextAlignmentOptions.Left);
        heading.characterSpacing = 3f;
        UIFactory.Place(heading.rectTransform, 14f, HeadingY, 120f, 20f);
        _legend = UIFactory.CreateText("Legend", Root, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.Right);
        UIFactory.Place(_legend.rectTransform, 140f, HeadingY, Width - 14f - 140f, 20f);

        UIFactory.CreateDivider(Root, 12f, GridY - 7f, Width - 24f);
        // Two equal columns between 12-unit margins with one gap; for a width of 560 that is (560
        // - 24 - 8) / 2 = 264.
        var tileWidth = (Width - 24f - TileGap * (Columns - 1)) / Columns;
        var index = 0;
        foreach (var id in ClassChoices.ClassIds)
        {
            // Column is index % 2 and row is index / 2; index 3 gives column 1 and row 1, so x =
            // 12 + 272 = 284 and y = 111 + 116 = 227.
            _tiles.Add(CreateTile(id, 12f + (index % Columns) * (tileWidth + TileGap), GridY + (index / Columns) * (TileHeight + TileGap), tileWidth));
            index++;
        }

        _status = UIFactory.CreateText("Status", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.Left);
        _status.enableWordWrapping = true;
        UIFactory.Place(_status.rectTransform, 14f, StatusY, Width - 28f, StatusHeight);

        var refresh = UIFactory.CreateButton("Refresh", Root, "Refresh", 13f, () =>
        {
            // Reloads the class data, then refreshes at once so the panel shows the new state.
            ClassChoices.Reload();
            Refresh();
        });
        UIFactory.Place(refresh.Rect, 12f, ButtonsY, ButtonWidth, ButtonHeight);

        var footer = UIFactory.CreateText("Footer", Root,
            "Synergy stats are worth more for that class: Bloodcraft multiplies their weapon expertise and blood legacy bonuses. "
            + "Click a class to pick it (.class s, free the first time) or change to it (.class c). Read from Bloodcraft's replies, which are hidden.",
            11f, Theme.TextDim, TextAlignmentOptions.Left);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, FooterY, Width - 28f, FooterHeight);

        // Created after the tiles; Show also moves its overlay to the last child of Root so it
        // covers them.
        _prompt = new ConfirmDialog(Root);
    }

    private Tile CreateTile(int classId, float x, float y, float width)
    {
        var tile = new Tile { ClassId = classId };
        // Each tile's click handler captures its own classId.
        tile.Button = UIFactory.CreateButton(ClassChoices.Label(classId), Root, ClassChoices.Label(classId), 14f, () => Clicked(classId), 8f);
        UIFactory.Place(tile.Button.Rect, x, y, width, TileHeight);
        tile.Button.Label.alignment = TextAlignmentOptions.Left;
        tile.Button.Label.fontStyle = FontStyles.Bold;
        // The label is narrowed to leave 100 units on the right for the CURRENT tag.
        UIFactory.Place(tile.Button.Label.rectTransform, 10f, 8f, width - 100f, 20f);

        tile.Tag = UIFactory.CreateText("Tag", tile.Button.Rect, string.Empty, 10f, Theme.Text, TextAlignmentOptions.Right);
        tile.Tag.characterSpacing = 2f;
        UIFactory.Place(tile.Tag.rectTransform, width - 90f, 8f, 80f, 20f);

        tile.Weapon = UIFactory.CreateText("Weapon", tile.Button.Rect, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.TopLeft);
        tile.Weapon.enableWordWrapping = true;
        UIFactory.Place(tile.Weapon.rectTransform, 10f, 32f, width - 20f, 34f);

        tile.Blood = UIFactory.CreateText("Blood", tile.Button.Rect, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.TopLeft);
        tile.Blood.enableWordWrapping = true;
        UIFactory.Place(tile.Blood.rectTransform, 10f, 68f, width - 20f, 34f);
        return tile;
    }

    protected override void OnShown()
    {
        // Drops any dialog left open from before, so stale choices are not offered when the panel
        // reopens.
        _prompt.Hide();
        base.OnShown();
    }

    private void Clicked(int classId)
    {
        // Clicks do nothing while classes are off, the current class is unknown or a change is
        // pending; Restyle dims tiles in the same cases.
        if (ClassChoices.ClassesDisabled || !ClassChoices.CurrentKnown || ClassChoices.ChangePending)
        {
            return;
        }
        // Clicking the current class does nothing.
        if (classId == ClassChoices.CurrentId)
        {
            return;
        }
        var name = ClassChoices.Label(classId);
        // A current id of 0 means no class chosen yet; the pick prompt mentions the later change
        // cost only when that cost is known and not free.
        if (ClassChoices.CurrentId == 0)
        {
            _prompt.Show("Pick " + name + "?",
                ClassChoices.CostKnown && !ClassChoices.CostFree
                    ? "Your first class is free. Changing it later costs " + ClassChoices.CostText + "."
                    : "Your first class is free (.class s).",
                "Pick class", () => ClassChoices.Change(classId));
            return;
        }
        // The message has three cases: cost unknown, free on this server, or a known item cost.
        var cost = !ClassChoices.CostKnown ? "The server may charge items for it; if you can't pay, it says so and nothing changes."
            : ClassChoices.CostFree ? "Changing class is free on this server."
            : "This costs " + ClassChoices.CostText + ", taken from your inventory. If you don't have enough, nothing changes.";
        // The callback runs after the dialog has hidden itself, see ConfirmDialog.Confirm.
        _prompt.Show("Change to " + name + "?", cost + " Class passives must be off (.class passives).", "Change class",
            () => ClassChoices.Change(classId));
    }

    public override void Refresh()
    {
        if (!Visible)
        {
            return;
        }
        // Called on every visible Refresh, before any state is read.
        ClassChoices.RequestAll();

        var known = ClassChoices.CurrentKnown;
        var current = ClassChoices.CurrentId;

        // State changed under an open dialog (a change is pending or the class is no
        // longer known): drop a now-pointless prompt rather than leave OK live.
        if (_prompt.Visible && (ClassChoices.ChangePending || !known))
        {
            _prompt.Hide();
        }

        // Checked in order: classes off, class not yet read, no class chosen, then the class name.
        Set(_current, ClassChoices.ClassesDisabled ? "Classes are off" : !known ? "Reading your class..."
            : current == 0 ? "No class chosen" : ClassChoices.ClassName);
        // The cost is blank when classes are off or the class is unknown, and shows the
        // first-class case before any change cost.
        Set(_cost, !known || ClassChoices.ClassesDisabled ? string.Empty
            : current == 0 ? "First class: free" : !ClassChoices.CostKnown ? "Change cost: checking..."
            : ClassChoices.CostFree ? "Changing class: free" : "Change cost: " + ClassChoices.CostText);
        var multiplier = ClassChoices.Multiplier;
        // The legend stays empty while the multiplier text is empty.
        Set(_legend, multiplier.Length > 0 ? "Synergy stats are worth x" + multiplier + " for their class" : string.Empty);

        foreach (var tile in _tiles)
        {
            Restyle(tile, known, current);
        }

        // While a change is pending, ClassChoices.Status wins over the "Changing class..."
        // fallback; otherwise it wins over the click hint.
        Set(_status, ClassChoices.ClassesDisabled ? "This server has Bloodcraft's classes turned off."
            : ClassChoices.ChangePending ? ClassChoices.Status ?? "Changing class..."
            : ClassChoices.Status ?? (!known ? string.Empty : current == 0 ? "Click a class to pick it." : "Click another class to change to it."));
    }

    private void Restyle(Tile tile, bool known, int current)
    {
        var id = tile.ClassId;
        // Synergy text is refreshed every time; only the colors below are skipped when the style
        // is unchanged.
        var synergiesKnown = ClassChoices.SynergiesKnown(id);
        Set(tile.Weapon, SynergyLine("Weapon", synergiesKnown, ClassChoices.SynergyLabels(id, true)));
        Set(tile.Blood, SynergyLine("Blood", synergiesKnown, ClassChoices.SynergyLabels(id, false)));

        var isCurrent = known && id == current;
        Set(tile.Tag, isCurrent ? "CURRENT" : string.Empty);

        // Uses the same conditions Clicked checks, so a tile looks open only when a click would do
        // something.
        var clickable = known && !isCurrent && !ClassChoices.ChangePending && !ClassChoices.ClassesDisabled;
        // Restyle only when the style changes.
        var style = isCurrent ? "current" : clickable ? "open" : "dim";
        // Style is one of "current", "open" or "dim"; matching the stored key means the colors are
        // already right.
        if (tile.Button.Style == style)
        {
            return;
        }
        tile.Button.Style = style;
        if (isCurrent)
        {
            // Both colors are the accent, so the current tile does not change on hover.
            tile.Button.SetColors(Theme.Accent, Theme.Accent);
        }
        else
        {
            // Only an open tile gets a hover color; a dim one keeps the plain button color.
            tile.Button.SetColors(Theme.Button, clickable ? Theme.ButtonHover : Theme.Button);
        }
        tile.Button.Label.color = style == "dim" ? Theme.TextDim : Theme.Text;
        // Synergy lines are bright only on the current tile.
        tile.Weapon.color = tile.Blood.color = isCurrent ? Theme.Text : Theme.TextDim;
    }

    /// <summary>
    /// Shows "reading..." until the class's synergies are known, and "none" for an empty list.
    /// </summary>
    private static string SynergyLine(string kind, bool known, IEnumerable<string> stats)
    {
        if (!known)
        {
            return "<b>" + kind + ":</b> reading...";
        }
        var list = string.Join(", ", stats);
        return "<b>" + kind + ":</b> " + (list.Length > 0 ? list : "none");
    }

    /// <summary>
    /// Assigns only when the text differs, so unchanged labels are not re-set.
    /// </summary>
    private static void Set(TextMeshProUGUI text, string value)
    {
        if (text.text != value)
        {
            text.text = value;
        }
    }
}
