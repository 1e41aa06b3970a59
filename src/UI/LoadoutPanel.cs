/*
 * Manages saved loadouts: a name field with Save, a list of saved entries with Apply, Update and
 * Delete, and a status line that a progress bar replaces while an apply runs. Saving and
 * overwriting go through SaveTyped, which saves straight away for a new name and otherwise asks
 * through the shared confirmation dialog first. Rebuild recreates the list from LoadoutStore, and
 * UpdateProgress must be called repeatedly to keep the bar and status line in step with
 * LoadoutService. Every message this panel sets goes into _message, which UpdateProgress shows on
 * the status line.
 */
using System;
using System.Collections.Generic;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DragUI.UI;

// Loadouts: saved gear, spells, spell passives, and Bloodcraft class and shift setups, in one
// list. Save records what you have on now under a name; Apply brings that back.
internal sealed class LoadoutPanel : Window
{
    private const float PanelWidth = 460f;
    private const float RowHeight = 50f;
    private const float SaveWidth = 120f;
    /// <summary>
    /// The bar at StatusY sits inside the status text's area, which starts at 89 and is 30 high;
    /// UpdateProgress shows only one of the two at a time.
    /// </summary>
    private const float StatusY = 91f;
    private const float SavedY = 121f;
    private const float ListTop = 147f;
    private const float FooterHeight = 48f;
    private const float ApplyWidth = 74f;
    private const float UpdateWidth = 66f;
    private const float BarHeight = 22f;

    // How long "Applied X" lingers after an apply finishes.
    private const double DoneShowSeconds = 2.5;

    private readonly TMP_InputField _input;
    private readonly TextMeshProUGUI _status;
    private readonly RectTransform _bar;
    private readonly RectTransform _fill;
    private readonly TextMeshProUGUI _barLabel;
    private readonly TextMeshProUGUI _empty;
    private readonly UIFactory.ScrollRef _scroll;
    private readonly ConfirmDialog _prompt;
    private string _message;

    private readonly List<RectTransform> _rows = [];

    /// <summary>
    /// Reads and writes the panel's position in Settings.
    /// </summary>
    public override Vector2 SavedPosition
    {
        get => Settings.LoadoutPanelPosition;
        set => Settings.LoadoutPanelPosition = value;
    }

    public LoadoutPanel(Transform parent) : base("Loadouts", parent, "Loadouts", "builds in one click", PanelWidth, 470f)
    {
        // Name field and Save on the second row.
        var nameWidth = Width - 24f - SaveWidth - 8f;

        // Pressing submit in the field runs the same path as the Save button.
        _input = UIFactory.CreateInputField("Name", Root, "Loadout name...", 14f, SaveTyped, 32);
        UIFactory.Place(_input.GetComponent<RectTransform>(), 12f, ContentTop, nameWidth, 32f);

        var save = UIFactory.CreateButton("Save", Root, "Save current", 14f, () => SaveTyped(_input.text), 8f, true);
        UIFactory.Place(save.Rect, Width - 12f - SaveWidth, ContentTop, SaveWidth, 32f);
        save.SetColors(Theme.Accent, Theme.AccentHover);
        save.Label.fontStyle = FontStyles.Bold;

        // Status line; the rounded progress bar takes its place while an apply is running.
        _status = UIFactory.CreateText("Status", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        _status.enableWordWrapping = true;
        UIFactory.Place(_status.rectTransform, 14f, 89f, Width - 28f, 30f);

        // Rounded track with an accent fill and the label drawn across it.
        _bar = UIFactory.Rounded(UIFactory.CreatePanel("Progress", Root, Theme.Button, false), 6f).rectTransform;
        UIFactory.Place(_bar, 14f, StatusY, Width - 28f, BarHeight);

        _fill = UIFactory.Rounded(UIFactory.CreatePanel("Fill", _bar, Theme.Accent, false), 5f).rectTransform;
        // The fill starts at zero width and is inset 2 on each side; UpdateProgress sets its width
        // from the progress.
        UIFactory.Place(_fill, 2f, 2f, 0f, BarHeight - 4f);

        _barLabel = UIFactory.CreateText("Label", _bar, string.Empty, 11f, Theme.Text, TextAlignmentOptions.Center);
        _barLabel.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Fill(_barLabel.rectTransform, 8f, 0f, 8f, 0f);

        _bar.gameObject.SetActive(false);

        var header = UIFactory.CreateText("Saved", Root, "SAVED", 11f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        header.characterSpacing = 4f;
        UIFactory.Place(header.rectTransform, 14f, SavedY, 200f, 20f);

        UIFactory.CreateDivider(Root, 12f, 143f, Width - 24f);

        _scroll = UIFactory.CreateScrollView("List", Root, 8f);
        // The list fills the space between the SAVED divider and the footer text.
        UIFactory.Fill(_scroll.Scroll.GetComponent<RectTransform>(), 5f, ListTop, 8f, FooterHeight);

        _empty = UIFactory.CreateText("Empty", _scroll.Content, "Type a name and click Save current to record what you have on now.", 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        UIFactory.Place(_empty.rectTransform, 10f, 4f, Width - 40f, 30f);

        var footer = UIFactory.CreateText("Footer", Root,
            "Records equipped gear, spells, spell passives, and your Bloodcraft class and shift spell (these need Eclipse, like the Stats sheet). "
            + "Applying equips gear from your inventory (anything missing is listed), then spells and passives. Weapon and blood stats follow automatically.",
            11f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, Height - FooterHeight, Width - 28f, FooterHeight - 4f);

        _prompt = new(Root);

        Rebuild();
    }

    protected override void OnShown()
    {
        // Hides any confirmation left open when the panel was last hidden.
        _prompt.Hide();
        base.OnShown();
    }

    // ---- Saving and applying --------------------------------------------------

    private void SaveTyped(string text)
    {
        // Surrounding spaces are dropped, so a name of only spaces is refused like an empty one.
        var name = text?.Trim();

        if (string.IsNullOrEmpty(name))
        {
            _message = "Type a name for the loadout first.";
            return;
        }

        var existing = LoadoutStore.Find(name);

        if (existing == null)
        {
            Save(name);
            return;
        }

        // Saving over an existing name replaces that build: ask rather than silently lose it.
        _input.DeactivateInputField(false);

        // Clears UI focus so typing in the field stops while the confirmation is shown.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);

        // The overwrite saves under the stored entry's Name, not the typed text.
        _prompt.Show(
            $"Overwrite {existing.Name}?",
            $"This replaces the saved {existing.Name} ({LoadoutService.Describe(existing)}) with what you have on now. "
            + "The old version can't be recovered.",
            "Overwrite",
            () => Save(existing.Name));
    }

    private void Save(string name)
    {
        // Checked before Put, because after Put the name always exists and the message could not
        // tell a new save from an update.
        var replacing = LoadoutStore.Find(name) != null;

        LoadoutStore.Put(LoadoutService.Capture(name));

        _message = replacing ? $"Updated {name}." : $"Saved {name}.";

        // Clearing the field only happens after a successful save; a refused empty name leaves the
        // field as it was.
        _input.text = string.Empty;
        _input.DeactivateInputField(false);

        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }

    // ---- List ------------------------------------------------------------------

    public void Rebuild()
    {
        // The rows are destroyed and rebuilt each time, so positions and alternating colours
        // always follow the store's current order.
        foreach (var row in _rows) UnityEngine.Object.Destroy(row.gameObject);
        _rows.Clear();

        var loadouts = LoadoutStore.Loadouts;

        for (var i = 0; i < loadouts.Count; i++) _rows.Add(CreateRow(loadouts[i], i));

        // With no loadouts the content still gets one row's height, 50, so the empty hint has
        // room; with three loadouts it is 150.
        _empty.gameObject.SetActive(loadouts.Count == 0);

        // Size the content to the rows so the list scrolls.
        _scroll.Content.sizeDelta = new Vector2(0f, Math.Max(1, loadouts.Count) * RowHeight);
    }

    private RectTransform CreateRow(LoadoutStore.Loadout loadout, int index)
    {
        var name = loadout.Name;
        var rowWidth = Width - 30f;
        // Odd rows get the alternate tint and even rows are transparent; row 2 sits at y 101 and
        // is 48 high, leaving a 2 pixel gap between rows.
        var rect = UIFactory.Place(UIFactory.CreatePanel(name, _scroll.Content, index % 2 == 1 ? Theme.RowAlt : new Color(0f, 0f, 0f, 0f), false).rectTransform, 2f, (index * RowHeight) + 1f, rowWidth, RowHeight - 2f);

        // Name and summary on the left, clear of the buttons.
        var textWidth = rowWidth - 12f - ApplyWidth - UpdateWidth - 26f - 24f;

        var nameText = UIFactory.CreateText("Name", rect, name, 14f, Theme.Text, TextAlignmentOptions.MidlineLeft);
        nameText.fontStyle = FontStyles.Bold;
        nameText.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(nameText.rectTransform, 12f, 4f, textWidth, 22f);

        var summary = UIFactory.CreateText("Summary", rect, LoadoutService.Describe(loadout), 11f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        summary.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(summary.rectTransform, 12f, 25f, textWidth, 18f);

        // Delete, Update, Apply from the right edge inwards.
        var right = rowWidth - 6f - 26f;

        var delete = UIFactory.CreateButton("Delete", rect, "x", 13f, () => _prompt.Show(
                $"Delete {name}?",
                $"This removes the saved {name} ({LoadoutService.Describe(loadout)}). It can't be recovered.",
                "Delete",
                () => LoadoutStore.Delete(name)),
            6f, true);
        // Buttons are laid out right to left: with a 460 wide panel the row is 430, so Delete
        // starts at 398, Update at 326 and Apply at 246, ending 6 short of Update.
        UIFactory.Place(delete.Rect, right, 12f, 26f, RowHeight - 26f);
        delete.SetColors(Theme.Button, Theme.AccentHover);
        right -= UpdateWidth + 6f;

        // Update passes an existing name to SaveTyped, so while the entry exists it always goes
        // through the overwrite confirmation.
        var update = UIFactory.CreateButton("Update", rect, "Update", 12f, () => SaveTyped(name), 6f, true);
        UIFactory.Place(update.Rect, right, 12f, UpdateWidth, RowHeight - 26f);
        right -= ApplyWidth + 6f;

        // Apply and Delete capture the name, not the row, and look it up again when clicked.
        var apply = UIFactory.CreateButton("Apply", rect, "Apply", 13f, () => OnApply(name), 6f, true);
        UIFactory.Place(apply.Rect, right, 12f, ApplyWidth, RowHeight - 26f);
        apply.SetColors(Theme.Accent, Theme.AccentHover);

        return rect;
    }

    private void OnApply(string name)
    {
        // The entry may have been deleted since the row was built, in which case nothing happens.
        var loadout = LoadoutStore.Find(name);
        if (loadout == null) return;

        // Clearing the message lets UpdateProgress show the bar, and after it the apply's result,
        // instead of an old save message.
        _message = null;

        LoadoutService.Apply(loadout);
    }

    // ---- Progress ---------------------------------------------------------------

    // Shows the apply's progress bar while it runs and briefly after it finishes; otherwise the
    // status message. Does nothing while the panel is hidden.
    public void UpdateProgress()
    {
        if (!Visible) return;

        var busy = LoadoutService.Busy;
        // The finished bar lingers only if no message has been set since and FinishedAt is
        // positive, meaning an apply has finished; finishing at 100.0 and checking at 101.5 gives
        // 1.5, under 2.5, so it stays.
        var recent = !busy
            && _message == null
            && LoadoutService.FinishedAt > 0d
            && Time.realtimeSinceStartupAsDouble - LoadoutService.FinishedAt < DoneShowSeconds;

        var showBar = busy || recent;

        if (_bar.gameObject.activeSelf != showBar) _bar.gameObject.SetActive(showBar);
        // The status text is toggled opposite to the bar, so exactly one of them is active.
        if (_status.gameObject.activeSelf == showBar) _status.gameObject.SetActive(!showBar);

        if (showBar)
        {
            // After finishing the bar is drawn full.
            var value = busy ? LoadoutService.Progress : 1f;
            // The track's inner width is the bar width less its 2 pixel insets; with a 460 wide
            // panel that is 428, so a progress of 0.5 gives a 214 wide fill.
            _fill.sizeDelta = new((Width - 28f - 4f) * value, BarHeight - 4f);

            // The percent is rounded to a whole number, so 0.456 shows as 46%; a non-empty Problem
            // marks the finished line as having missing items.
            var line = busy
                ? $"{LoadoutService.ApplyingName}: {LoadoutService.StepLabel}  {value * 100f:0}%"
                : LoadoutService.Problem.Length == 0
                    ? $"Applied {LoadoutService.ApplyingName}"
                    : $"Applied {LoadoutService.ApplyingName} (some items missing)";

            // The label is assigned only when the text changes, not on every call.
            if (_barLabel.text != line) _barLabel.text = line;
        }
        else
        {
            // A message this panel set takes priority; otherwise the status line shows the last
            // apply's Problem text.
            var message = _message ?? LoadoutService.Problem;
            if (_status.text != message) _status.text = message;
        }
    }
}
