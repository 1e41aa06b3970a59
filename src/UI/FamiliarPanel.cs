/*
 * Builds a two-tab familiar window: a saved quick-summon list drawn from FamiliarStore, and an
 * "All" list drawn from FamiliarCatalog with an optional V Blood filter. The constructor lays out
 * fixed widgets by absolute offsets. Rebuild destroys and recreates the rows of both lists.
 * Refresh rewrites the status, bind and catalog text when the window is visible, and Update runs
 * the per-frame hotkey capture. State shared across these calls is the capture target, a timed
 * delete confirmation, a timed note, the active tab and the filter flag.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DragUI.Services;
using Hotkey = DragUI.Services.Hotkey;

namespace DragUI.UI;

/// <summary>
/// Familiars: a quick-summon panel. Save a familiar once by name and it's one click to call back.
/// The "All" tab lists every box's familiars, read once and kept for this server.
/// </summary>
internal sealed class FamiliarPanel : Window
{
	/// <summary>
	/// Widgets sit at fixed y offsets: input row, actions, status, tabs at 148, a divider at 173,
	/// then the lists. It ends with ShowAll(false) and then Rebuild, so the Saved tab is active and
	/// both lists have rows before first display.
	/// </summary>
	public FamiliarPanel(Transform parent) : base("Familiars", parent, "Familiars", "quick summon", PanelWidth, PanelHeight)
	{
		// Fits the input beside the Summon button using 12px outer margins and an 8px gap. If
		// Width is PanelWidth, this gives 420 - 24 - 96 - 8 = 292.
		var inputWidth = Width - 24f - SummonWidth - 8f;
		_input = UIFactory.CreateInputField("Name", Root, "Familiar name...", 14f, SummonTyped, 48);
		UIFactory.Place(_input.GetComponent<RectTransform>(), 12f, ContentTop, inputWidth, 32f);

		// Reads the field's text at click time, so the button and the input callback both go
		// through SummonTyped.
		var summon = UIFactory.CreateButton("Summon", Root, "Summon", 14f, () => SummonTyped(_input.text), 8f, true);
		UIFactory.Place(summon.Rect, Width - 12f - SummonWidth, ContentTop, SummonWidth, 32f);
		summon.SetColors(Theme.Accent, Theme.AccentHover);
		summon.Label.fontStyle = FontStyles.Bold;

		// Not tied to any row; it toggles whichever familiar FamiliarService considers active.
		var callDismiss = UIFactory.CreateButton("CallDismiss", Root, "Call / Dismiss", 13f, () => FamiliarService.ToggleActive(), 13f, true);
		UIFactory.Place(callDismiss.Rect, 12f, ActionsY, 124f, 26f);

		_bound = UIFactory.CreateText("Bound", Root, string.Empty, 13f, Theme.TextDim, TextAlignmentOptions.Left);
		UIFactory.Place(_bound.rectTransform, 146f, ActionsY, Width - 158f, 26f);

		_status = UIFactory.CreateText("Status", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.Left);
		UIFactory.Place(_status.rectTransform, 14f, StatusY, Width - 28f, 22f);

		_savedTab = UIFactory.CreateButton("SavedTab", Root, "Saved", 12f, () => ShowAll(false), 6f, true);
		UIFactory.Place(_savedTab.Rect, 12f, 148f, TabWidth, 22f);
		_allTab = UIFactory.CreateButton("ListAll", Root, "List All", 12f, ListAll, 6f, true);
		UIFactory.Place(_allTab.Rect, 102f, 148f, TabWidth, 22f);
		_vbloodFilter = UIFactory.CreateButton("VBloodFilter", Root, "V Bloods", 12f, ToggleVBloodOnly, 6f, true);
		UIFactory.Place(_vbloodFilter.Rect, 198f, 148f, FilterWidth, 22f);
		// Starts hidden; UpdateVBloodFilter shows it only on the All tab once a catalog exists.
		_vbloodFilter.Rect.gameObject.SetActive(false);
		// Rescans even when a list is cached, unlike ListAll, which reads only when nothing is
		// cached.
		_refresh = UIFactory.CreateButton("Refresh", Root, "Refresh", 12f, () => FamiliarCatalog.Scan(), 6f, true);
		UIFactory.Place(_refresh.Rect, Width - 12f - RefreshWidth, 148f, RefreshWidth, 22f);

		UIFactory.CreateDivider(Root, 12f, 173f, Width - 24f);
		_catalogStatus = UIFactory.CreateText("CatalogStatus", Root, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.Left);
		_catalogStatus.overflowMode = TextOverflowModes.Ellipsis;
		UIFactory.Place(_catalogStatus.rectTransform, 14f, ListTop, Width - 28f, 18f);

		_scroll = UIFactory.CreateScrollView("List", Root, 8f);
		// The saved list spans from ListTop down to just above the footer.
		UIFactory.Fill(_scroll.Scroll.GetComponent<RectTransform>(), 5f, ListTop, 8f, FooterHeight);

		_empty = UIFactory.CreateText("Empty", _scroll.Content, "Summon a familiar by name and it's saved here.", 12f, Theme.TextDim, TextAlignmentOptions.Left);
		UIFactory.Place(_empty.rectTransform, 10f, 4f, Width - 40f, RowHeight);

		_allScroll = UIFactory.CreateScrollView("AllList", Root, 8f);
		// The All list starts 20px below ListTop, leaving the 18px catalog status line above it.
		UIFactory.Fill(_allScroll.Scroll.GetComponent<RectTransform>(), 5f, 197f, 8f, FooterHeight);
		_allEmpty = UIFactory.CreateText("Empty", _allScroll.Content, "Click List All to read every box.", 12f, Theme.TextDim, TextAlignmentOptions.Left);
		UIFactory.Place(_allEmpty.rectTransform, 10f, 4f, Width - 40f, RowHeight);

		_footer = UIFactory.CreateText("Footer", Root, SavedFooter, 11f, Theme.TextDim, TextAlignmentOptions.Left);
		_footer.enableWordWrapping = true;
		// Sits in the bottom FooterHeight band that both scroll views leave free.
		UIFactory.Place(_footer.rectTransform, 14f, Height - FooterHeight, Width - 28f, 44f);

		ShowAll(false);
		Rebuild();
	}

	public override Vector2 SavedPosition
	{
		get => Settings.FamiliarPanelPosition;
		set => Settings.FamiliarPanelPosition = value;
	}

	/// <summary>
	/// True while a key button is waiting for a key press.
	/// </summary>
	public bool Capturing => _capturing is not null;

	private const float PanelWidth = 420f;
	private const float PanelHeight = 490f;
	private const float RowHeight = 30f;
	private const float SummonWidth = 96f;
	private const float ActionsY = 91f;
	private const float StatusY = 121f;
	private const float SavedY = 151f;
	private const float ListTop = 177f;
	private const float FooterHeight = 48f;
	private const float KeyWidth = 78f;
	private const float TabWidth = 84f;
	private const float FilterWidth = 80f;
	private const float RefreshWidth = 76f;
	private const float InfoHeight = 20f;
	private const float AllRowHeight = 40f;
	/// <summary>
	/// Length of the window in which a second Delete click on the same row counts as confirmation.
	/// </summary>
	private const double ConfirmSeconds = 4d;
	private const double NoteSeconds = 5d;
	private const string SavedFooter = "Binds with Bloodcraft's .fam sb (partial names work, not in combat); summoning the bound familiar again calls/dismisses it (.fam t). Hotkeys: click a key button and press a key (Esc or a click elsewhere cancels, Backspace clears). Use keys the game doesn't, e.g. F5-F12, numpad or Ctrl+key.";
	private const string AllFooter = "Every box is read once (replies hidden) and kept for this server; unlocks, moves and deletes are added from chat. Refresh reads them all again (for levels). Save adds to quick summon; Delete removes for good (.fam r).";

	private readonly TMP_InputField _input;
	private readonly TextMeshProUGUI _bound;
	private readonly TextMeshProUGUI _status;
	private readonly TextMeshProUGUI _empty;
	private readonly UIFactory.ScrollRef _scroll;
	private readonly UIFactory.ScrollRef _allScroll;
	private readonly TextMeshProUGUI _allEmpty;
	private readonly TextMeshProUGUI _catalogStatus;
	private readonly TextMeshProUGUI _footer;
	private readonly UIFactory.ButtonRef _savedTab;
	private readonly UIFactory.ButtonRef _allTab;
	private readonly UIFactory.ButtonRef _vbloodFilter;
	private readonly UIFactory.ButtonRef _refresh;
	private readonly System.Collections.Generic.List<RectTransform> _rows = new();
	private readonly System.Collections.Generic.List<RectTransform> _allRows = new();
	/// <summary>
	/// Keyed by familiar name, ignoring case, matching the name comparisons in StyleKey and
	/// CreateAllRow.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, UIFactory.ButtonRef> _keyButtons = new(StringComparer.OrdinalIgnoreCase);
	private readonly System.Collections.Generic.Dictionary<string, TextMeshProUGUI> _nameLabels = new(StringComparer.OrdinalIgnoreCase);
	// Which deletable familiar's confirm step is pending (click once, then again within a few seconds)
	// plus each row's button so it can be relabeled.
	private readonly System.Collections.Generic.Dictionary<FamiliarCatalog.Familiar, UIFactory.ButtonRef> _deleteButtons = new();

	/// <summary>
	/// The familiar whose Delete button currently reads "Sure?", and the realtime second at which
	/// that arming lapses.
	/// </summary>
	private FamiliarCatalog.Familiar? _confirmDelete;
	private double _confirmUntil;
	private string? _capturing; // name of the familiar currently being captured for
	private string? _note; // a temporary hint shown where the status line was
	/// <summary>
	/// Time at which _note stops being shown; the note itself stays set but is ignored after this.
	/// </summary>
	private double _noteUntil;
	private bool _showingAll;
	private bool _vbloodOnly;

	/// "All" is V-Blood filterable only once the catalog has been read.
	private static bool VBloodFilterAvailable => FamiliarCatalog.HasList;

	/// The "All" tab: every box's contents, read once on demand and cached for this server (re-read with Refresh).
	private void ListAll()
	{
		// Switches tabs first, so the "Reading your boxes..." state is visible during the scan.
		// Scanning only when no list exists lets repeated clicks reuse the cache.
		ShowAll(true);
		if (!FamiliarCatalog.HasList) FamiliarCatalog.Scan();
	}

	private void ToggleVBloodOnly()
	{
		// Filtering changes the row count, so the list is rebuilt and scrolled back to the top to
		// avoid a stale scroll offset.
		_vbloodOnly = !_vbloodOnly;
		StyleVBloodFilter();
		RebuildAll();
		_allScroll.Content.anchoredPosition = Vector2.zero;
	}

	private void StyleVBloodFilter()
	{
		_vbloodFilter.SetColors(_vbloodOnly ? Theme.Accent : Theme.Button, _vbloodOnly ? Theme.AccentHover : Theme.ButtonHover);
	}

	/// Shows/hides the V-Blood filter (only on the "All" tab, only when there's a catalog) and keeps it reflecting the current filter state.
	private bool UpdateVBloodFilter()
	{
		// Visible only on the All tab with a catalog. It restyles only when visibility actually
		// flips, so it keeps the accent colors in step with _vbloodOnly.
		var visible = _showingAll && VBloodFilterAvailable;
		if (_vbloodFilter.Rect.gameObject.activeSelf != visible)
		{
			_vbloodFilter.Rect.gameObject.SetActive(visible);
			StyleVBloodFilter();
		}
		// Refresh uses the return value so the count line is filtered only while the filter button
		// can be seen.
		return visible;
	}

	private void ShowAll(bool all)
	{
		_showingAll = all;
		// Only one scroll view is active at a time. The Refresh button and catalog status line
		// exist only on the All tab.
		_scroll.Scroll.gameObject.SetActive(!all);
		_allScroll.Scroll.gameObject.SetActive(all);
		_refresh.Rect.gameObject.SetActive(all);
		_catalogStatus.gameObject.SetActive(all);
		_footer.text = all ? AllFooter : SavedFooter;
		// The active tab gets the accent colors and the other gets plain button colors.
		_savedTab.SetColors(all ? Theme.Button : Theme.Accent, all ? Theme.ButtonHover : Theme.AccentHover);
		_allTab.SetColors(all ? Theme.Accent : Theme.Button, all ? Theme.AccentHover : Theme.ButtonHover);
		UpdateVBloodFilter();
	}

	private void SummonTyped(string text)
	{
		// On a failed summon the typed text is kept so it can be corrected. With remember set to
		// true, a successful summon also saves the name.
		if (!FamiliarService.Summon(text, remember: true)) return;
		_input.text = string.Empty;
		// Otherwise the field stays focused with the old name queued, so pressing Enter again resends it.
		_input.DeactivateInputField();
		if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
	}

	public void Rebuild()
	{
		// Unity destroys the objects later in the frame, but the lists are cleared now so stale
		// rows are never reused.
		foreach (var row in _rows) UnityEngine.Object.Destroy(row.gameObject);
		_rows.Clear();
		_keyButtons.Clear();
		_nameLabels.Clear();

		var entries = FamiliarStore.Entries;
		// The index sets each row's y position and its alternating background.
		for (var i = 0; i < entries.Count; i++) _rows.Add(CreateRow(entries[i], i));

		_empty.gameObject.SetActive(entries.Count == 0);
		// Keeps the content at least one row tall so the empty hint fits. For example, 0 entries
		// gives 30 and 5 entries give 150.
		_scroll.Content.sizeDelta = new Vector2(0f, Math.Max(1, entries.Count) * RowHeight);

		// Drops a capture whose row no longer exists, for example after its name was forgotten.
		if (_capturing is not null && !_keyButtons.ContainsKey(_capturing)) _capturing = null;
		foreach (var name in _keyButtons.Keys) StyleKey(name);

		// The All tab is rebuilt too, because its Save/Saved buttons depend on the saved entries.
		RebuildAll();
	}

	/// The "All" tab: every familiar in the catalog, filtered by the V Blood toggle when checked.
	private void RebuildAll()
	{
		foreach (var row in _allRows) UnityEngine.Object.Destroy(row.gameObject);
		_allRows.Clear();
		_deleteButtons.Clear();

		// The filter applies only while a catalog exists, even if _vbloodOnly is still set.
		var vbloods = _vbloodOnly && VBloodFilterAvailable;
		var familiars = vbloods ? FamiliarCatalog.All.Where(f => f.VBlood).ToList() : FamiliarCatalog.All.ToList();
		for (var i = 0; i < familiars.Count; i++) _allRows.Add(CreateAllRow(familiars[i], i));

		// The filter message comes first. Otherwise the text says no familiars, reading, or a
		// prompt to Refresh, depending on catalog state.
		_allEmpty.text = vbloods
			? "No V Blood familiars in your boxes."
			: FamiliarCatalog.HasList ? "No familiars found." : FamiliarCatalog.Busy ? "Reading your boxes..." : "Click Refresh to read every box.";
		_allEmpty.gameObject.SetActive(familiars.Count == 0);
		// All-tab rows are 40px tall, so 7 familiars give a 280px content height.
		_allScroll.Content.sizeDelta = new Vector2(0f, Math.Max(1, familiars.Count) * AllRowHeight);

		// Clears a pending confirm whose familiar has no row after the rebuild. A still-listed
		// armed row gets its "Sure?" look back on its new button.
		if (_confirmDelete is not null && !_deleteButtons.ContainsKey(_confirmDelete)) _confirmDelete = null;
		// A row that is still armed is rebuilt reading "Sure?", as the next click on it deletes.
		else if (_confirmDelete is not null)
		{
			_deleteButtons[_confirmDelete].Label.text = "Sure?";
			_deleteButtons[_confirmDelete].SetColors(Theme.Accent, Theme.AccentHover);
		}
	}

	/// One row in the "All" tab: the familiar's name and level, its box, a Delete button (a second click within a few seconds confirms)
	/// and a Save button that adds it to the quick-summon list (or just "Saved" when it's already there).
	private RectTransform CreateAllRow(FamiliarCatalog.Familiar familiar, int index)
	{
		var contentWidth = Width - 30f;
		// Each row sits at index * 40 + 1 and is 38px tall, leaving a 2px gap between rows.
		var row = UIFactory.Place(UIFactory.CreatePanel(familiar.Name, _allScroll.Content, index % 2 == 1 ? Theme.RowAlt : new Color(0, 0, 0, 0), false).rectTransform, 2f, index * AllRowHeight + 1f, contentWidth, AllRowHeight - 2f);

		// Takes away the 12px left margin, two 60px buttons and 18px of gaps. With Width 420,
		// contentWidth is 390 and the name gets 240.
		var nameWidth = contentWidth - 12f - 60f - 60f - 18f;
		var nameText = familiar.Shiny
			? familiar.Name + " <color=#EBBA52>*</color>"
			: familiar.Name;
		var nameLabel = UIFactory.CreateText("Name", row, nameText, 13f, Theme.Text, TextAlignmentOptions.Left);
		nameLabel.overflowMode = TextOverflowModes.Ellipsis;
		UIFactory.Place(nameLabel.rectTransform, 12f, 2f, nameWidth, InfoHeight);
		// Prestige appears only above zero. Level 50, prestige 2 in box "A" reads "Lv 50  ·  P2  ·
		// A".
		var prestige = familiar.Prestige > 0 ? "  ·  P" + familiar.Prestige : string.Empty;
		var detail = UIFactory.CreateText("Detail", row, "Lv " + familiar.Level + prestige + "  ·  " + familiar.Box, 11f, Theme.TextDim, TextAlignmentOptions.Left);
		detail.overflowMode = TextOverflowModes.Ellipsis;
		UIFactory.Place(detail.rectTransform, 12f, InfoHeight, nameWidth, 16f);

		var rightEdge = contentWidth - 6f;
		var deleteButton = UIFactory.CreateButton("Delete", row, "Delete", 12f, () => OnDelete(familiar), 6f, true);
		UIFactory.Place(deleteButton.Rect, rightEdge - 60f, 8f, 60f, 22f);
		deleteButton.SetColors(Theme.Button, Theme.AccentHover);
		// Registered so SetConfirmDelete and RebuildAll can relabel this row's button later.
		_deleteButtons[familiar] = deleteButton;

		// The Save button sits 6px left of Delete.
		var rightEdgeSave = rightEdge - 60f - 6f;
		// Already saved if any stored entry has the same name, ignoring case.
		var saved = FamiliarStore.Entries.Any(e => string.Equals(e.Name, familiar.Name, StringComparison.OrdinalIgnoreCase));
		// The label becomes "Saved" only when the rows are rebuilt.
		var saveButton = UIFactory.CreateButton("Save", row, saved ? "Saved" : "Save", 12f, () => FamiliarStore.Remember(familiar.Name), 6f, true);
		UIFactory.Place(saveButton.Rect, rightEdgeSave - 60f, 8f, 60f, 22f);
		if (saved)
		{
			saveButton.Button.interactable = false;
			saveButton.Label.color = Theme.TextDim;
		}
		else
		{
			saveButton.SetColors(Theme.Accent, Theme.AccentHover);
		}
		return row;
	}

	/// A second click on the same row within ConfirmSeconds is the confirm step.
	private void OnDelete(FamiliarCatalog.Familiar familiar)
	{
		// A click arms the row if a different row was armed or the window has expired. For
		// example, a click at t=10 arms until t=14, a click at t=12 deletes, and a click at t=15
		// re-arms.
		if (!ReferenceEquals(_confirmDelete, familiar) || Time.realtimeSinceStartupAsDouble >= _confirmUntil)
		{
			SetConfirmDelete(familiar);
			return;
		}
		// Disarms first so the button is restored and no stale confirm stays set before the delete
		// runs.
		SetConfirmDelete(null);
		FamiliarCatalog.Delete(familiar);
	}

	/// Restores the previously pending row's "Delete" label (if any) and optionally arms a new one ("Sure?").
	private void SetConfirmDelete(FamiliarCatalog.Familiar? familiar)
	{
		// Resets the previously armed button, if its row still exists, before arming the new one.
		if (_confirmDelete is not null && _deleteButtons.TryGetValue(_confirmDelete, out var previous))
		{
			previous.Label.text = "Delete";
			previous.SetColors(Theme.Button, Theme.AccentHover);
		}
		_confirmDelete = familiar;
		// The deadline is reset even when disarming; with no familiar armed it has no effect.
		_confirmUntil = Time.realtimeSinceStartupAsDouble + ConfirmSeconds;
		if (familiar is not null && _deleteButtons.TryGetValue(familiar, out var current))
		{
			current.Label.text = "Sure?";
			current.SetColors(Theme.Accent, Theme.AccentHover);
		}
	}

	private RectTransform CreateRow(FamiliarStore.Entry entry, int index)
	{
		var name = entry.Name;
		// With remember set to false, summoning from the saved list does not save the name again.
		var summon = UIFactory.CreateButton(name, _scroll.Content, name, 14f, () => FamiliarService.Summon(name, remember: false), 6f, false);
		var rowColor = index % 2 == 1 ? Theme.RowAlt : new Color(0, 0, 0, 0);
		summon.SetColors(rowColor, Theme.ButtonHover);
		summon.Label.alignment = TextAlignmentOptions.Left;
		summon.Label.overflowMode = TextOverflowModes.Ellipsis;
		// Leave room for the key button and the forget button the label shares its clipping region with.
		UIFactory.Fill(summon.Label.rectTransform, 12f, 0f, 128f, 0f);

		// The summon button itself is the row, so the key and forget buttons are its children.
		var row = UIFactory.Place(summon.Rect, 2f, index * RowHeight + 1f, Width - 30f, 28f);
		_nameLabels[name] = summon.Label;

		var key = UIFactory.CreateButton("Hotkey", row, string.Empty, 11f, () => ToggleCapture(name), 6f, true);
		// Stacks from the right: a 26px forget button in a 32px slot, a 6px gap, then the key
		// button. With Width 420, the key button starts at x = 304.
		UIFactory.Place(key.Rect, Width - 30f - 32f - 6f - KeyWidth, 3f, KeyWidth, 22f);
		_keyButtons[name] = key;

		var forget = UIFactory.CreateButton("Forget", row, "x", 13f, () => FamiliarStore.Forget(name), 6f, true);
		UIFactory.Place(forget.Rect, Width - 30f - 32f, 3f, 26f, 22f);
		forget.SetColors(Theme.Button, Theme.AccentHover);
		return row;
	}

	/// Hotkey capture: the next key pressed becomes the binding, with Backspace/Delete clearing it and Esc/a click elsewhere/closing the window cancelling.
	private void ToggleCapture(string name)
	{
		var previous = _capturing;
		// Clicking the capturing row's key button again cancels capture. Clicking another row
		// moves capture there.
		_capturing = string.Equals(previous, name, StringComparison.OrdinalIgnoreCase) ? null : name;
		Core.Diag(_capturing is not null
			? "Familiar hotkey: waiting for a key for " + name + " (game keys locked until a key, Esc or a click elsewhere)."
			: "Familiar hotkey: capture for " + name + " cancelled (key button clicked again).");
		// Both the old and the new target are restyled, so only one button ever reads "Press a
		// key".
		if (previous is not null) StyleKey(previous);
		if (_capturing is not null) StyleKey(_capturing);
	}

	private void StopCapture(string? reason = null)
	{
		var stopped = _capturing;
		_capturing = null;
		// Returns early without logging or restyling when nothing was being captured.
		if (stopped is null) return;
		if (reason is not null) Core.Diag($"Familiar hotkey: capture for {stopped} cancelled ({reason}).");
		StyleKey(stopped);
	}

	private void StyleKey(string name)
	{
		if (!_keyButtons.TryGetValue(name, out var button)) return;
		// Reads the binding fresh from the store, falling back to Hotkey.None if the entry is
		// gone.
		var key = FamiliarStore.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Hotkey ?? Hotkey.None;
		if (string.Equals(_capturing, name, StringComparison.OrdinalIgnoreCase))
		{
			button.Label.text = "Press a key";
			button.Label.color = Theme.Text;
			button.SetColors(Theme.Accent, Theme.AccentHover);
			return;
		}
		button.Label.text = key.IsNone ? "+ key" : key.ToString();
		button.Label.color = key.IsNone ? Theme.TextDim : Theme.Text;
		button.SetColors(Theme.Button, Theme.ButtonHover);
	}

	public void Update()
	{
		// The checks run in order: window closed, Esc, click outside, clear keys, then capture.
		// Because Esc, Backspace and Delete come first, they are never recorded as bindings.
		if (_capturing is null) return;
		if (!Visible)
		{
			StopCapture("window closed");
			return;
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			StopCapture("Esc");
			return;
		}
		// If the capturing row has no button, null is passed to ClickedOutside.
		if (UIFactory.ClickedOutside(_keyButtons.TryGetValue(_capturing, out var key) ? key.Rect : null))
		{
			StopCapture("clicked elsewhere");
			return;
		}
		if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
		{
			// The name is copied before StopCapture clears _capturing.
			var name = _capturing;
			StopCapture();
			Core.Diag("Familiar hotkey: clearing " + name + "'s key.");
			FamiliarStore.SetHotkey(name, Hotkey.None);
			return;
		}
		if (Hotkey.TryCapture(out var captured))
		{
			var name = _capturing;
			StopCapture();
			Core.Diag($"Familiar hotkey: got {captured} ({captured.Key}) for {name}.");
			// A key already owned by another feature is refused. The reason is shown for
			// NoteSeconds through Refresh's status line instead of being saved.
			var taken = HotkeyOwners.UsedByOther(captured, HotkeyOwners.Feature.Familiar);
			if (taken is null)
			{
				FamiliarStore.SetHotkey(name, captured);
				Core.Diag($"Familiar hotkey: {captured} saved for {name}.");
				return;
			}
			Core.Diag($"Familiar hotkey: {captured} refused, it's already {taken}.");
			_note = $"{captured} is already {taken}. Pick another key.";
			_noteUntil = Time.realtimeSinceStartupAsDouble + NoteSeconds;
		}
	}

	/// One line for the "All" tab's status row: how many familiars across how many boxes and how stale the cache is; while reading (or before any list) it's the catalog's own status.
	private static string CatalogLine(bool vbloodOnly)
	{
		// While reading, or before any list exists, the catalog's own status is shown as is.
		if (FamiliarCatalog.Busy || !FamiliarCatalog.HasList) return FamiliarCatalog.Status;
		var all = FamiliarCatalog.All;
		// For example, "3 V Bloods of 40 familiars" with the filter on, and "40 familiars in 1
		// box" with it off.
		var counts = vbloodOnly
			? $"{all.Count(f => f.VBlood)} V Bloods of {all.Count} familiars"
			: Plural(all.Count, "familiar") + " in " + Plural(FamiliarCatalog.BoxCount, "box", "boxes");
		// A default ReadAt is treated as never read, so the age suffix is left out.
		var stamp = FamiliarCatalog.ReadAt == default ? string.Empty : ", read " + Ago(FamiliarCatalog.ReadAt);
		if (FamiliarCatalog.Status.Length > 0) return counts + stamp + ". " + FamiliarCatalog.Status;
		return counts + stamp;
	}

	private static string Plural(int count, string one, string? many = null)
	{
		// Plural(1, "box", "boxes") gives "1 box", and Plural(2, "familiar") gives "2 familiars".
		return $"{count} {(count == 1 ? one : (many ?? one + "s"))}";
	}

	private static string Ago(DateTime utc)
	{
		// 30 seconds reads "just now", 90 seconds "1 min ago", 3h20m "3 h ago", and 50 hours "2
		// days ago".
		var span = DateTime.UtcNow - utc;
		if (span.TotalMinutes < 1) return "just now";
		if (span.TotalHours < 1) return span.Minutes.ToString() + " min ago";
		if (span.TotalDays < 1) return span.Hours.ToString() + " h ago";
		return Plural((int)span.TotalDays, "day") + " ago";
	}

	public override void Refresh()
	{
		// Does nothing while hidden, so the text is updated only when it can be seen.
		if (!Visible) return;
		// A capture note replaces the normal status line, in a different color, until its deadline
		// passes.
		var noting = _note is not null && Time.realtimeSinceStartupAsDouble < _noteUntil;
		_status.text = noting ? _note : FamiliarService.LastStatus;
		_status.color = noting ? Theme.Due : Theme.TextDim;

		// The filtered count is used only while the filter button is showing and switched on.
		var catalogLine = CatalogLine(UpdateVBloodFilter() && _vbloodOnly);
		// Skips assigning text that is identical to what is already shown.
		if (_catalogStatus.text != catalogLine) _catalogStatus.text = catalogLine;
		_refresh.Label.text = FamiliarCatalog.Busy ? "Reading..." : "Refresh";

		// Disarms an expired Delete so its "Sure?" label reverts without needing another click.
		if (_confirmDelete is not null && Time.realtimeSinceStartupAsDouble >= _confirmUntil) SetConfirmDelete(null);

		// Falls back to a generic name when the bound familiar's name is unknown.
		var who = FamiliarService.BoundName ?? "a familiar";
		(_bound.text, _bound.color) = FamiliarService.State switch
		{
			FamiliarService.BindState.None => ("No familiar bound", Theme.TextDim),
			FamiliarService.BindState.Bound when FamiliarService.Dismissed => ("Bound: " + who + " (dismissed)", Theme.Respawning),
			FamiliarService.BindState.Bound => ("Bound: " + who + " (out)", Theme.Alive),
			_ => ("Bound: unknown until the next summon", Theme.TextDim),
		};

		foreach (var (name, label) in _nameLabels)
		{
			// Only the bound familiar's name is colored: dismissed or out. Every other saved name
			// uses plain text color.
			label.color = !FamiliarService.IsBound(name) ? Theme.Text : FamiliarService.Dismissed ? Theme.Respawning : Theme.Alive;
		}
	}
}
