/*
 * A settings window that drives teleport actions through TeleportStore and AutoTeleport. The
 * constructor lays out three fixed sections at absolute y offsets: the auto-accept toggle, pending
 * requests, and the personal and server teleport list. It then builds the list once. Refresh
 * repaints the toggle and info text while the window is visible, rebuilds pending rows only when
 * the set of request names changes, and updates timers and the status line on every call. Hotkey
 * capture is a small state machine: ToggleCapture sets _capturing, Update polls input while it is
 * set, StopCapture clears it, and StyleKey repaints a key button from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using AutoTeleport = DragUI.Services.AutoTeleport;

namespace DragUI.UI;

/// <summary>Scarlet teleport management, shown inside the DragUI settings menu:
/// auto-accept for incoming Ally requests and the cached list of personal /
/// server teleports with per-row Go / Remove and a rebindable global hotkey.</summary>
internal sealed class TeleportPanel : Window
{
    private const float PanelWidth = 470f;

    private const float RowHeight = 30f;
    private const float ToggleWidth = 70f;

    /// <summary>
    /// Each heading sits 26 above its content: 109 + 26 = 135 for pending and 237 + 26 = 263 for
    /// the list. The divider is drawn 4 above that top.
    /// </summary>
    private const float PendingY = 109f; // heading; the list sits below it
    private const float PendingTop = 135f;
    /// <summary>
    /// The pending view shows three 30-high rows (90) before it has to scroll.
    /// </summary>
    private const float PendingHeight = 3 * RowHeight;

    private const float ListY = 237f; // heading; the list sits below it
    private const float ListTop = 263f;

    private const float StatusHeight = 22f;
    private const float FooterHeight = 44f;

    private const float GoWidth = 44f;
    private const float KeyWidth = 78f;
    private const float HereWidth = 54f;
    private const float RemoveWidth = 26f;
    private const float SetWidth = 80f;

    /// <summary>
    /// How long a refused-hotkey message overrides the status line, measured on the realtime clock.
    /// </summary>
    private const double NoteSeconds = 5;

    public override Vector2 SavedPosition
    {
        get => Settings.TeleportPanelPosition;
        set => Settings.TeleportPanelPosition = value;
    }

    private readonly UIFactory.ButtonRef _toggle;
    private readonly TextMeshProUGUI _autoInfo;
    private readonly TextMeshProUGUI _listHeading;
    private readonly TextMeshProUGUI _status;
    private readonly UIFactory.ScrollRef _pendingScroll;
    private readonly UIFactory.ScrollRef _listScroll;
    private readonly TextMeshProUGUI _pendingEmpty;
    private readonly ConfirmDialog _prompt;

    private readonly List<RectTransform> _pendingRows = [];
    /// <summary>
    /// Keyed by request name, ignoring case, and refilled whenever the pending rows are rebuilt. If
    /// two requests share a name, only the later row's timer is kept.
    /// </summary>
    private readonly Dictionary<string, TextMeshProUGUI> _pendingTimers = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RectTransform> _listRows = [];
    /// <summary>
    /// Maps a teleport name to its hotkey button, ignoring case. StyleKey and Update find the
    /// capturing button here, so a personal and a server teleport whose names differ only in case
    /// share one entry, and the later one wins.
    /// </summary>
    private readonly Dictionary<string, UIFactory.ButtonRef> _keyButtons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Request names joined with "|". With no requests the join is an empty string, equal to this
    /// initial value, so no rebuild runs until a request arrives.
    /// </summary>
    private string _pendingSignature = string.Empty;

    /// <summary>A teleport key is waiting, so the key handler keeps the keys away
    /// from the game.</summary>
    public bool Capturing => _capturing is not null;

    /// <summary>
    /// Name of the teleport whose key button is waiting for a key, or null when nothing is being
    /// captured.
    /// </summary>
    private string? _capturing;
    private string? _note;
    /// <summary>
    /// Deadline on Time.realtimeSinceStartupAsDouble after which _note stops showing.
    /// </summary>
    private double _noteUntil;

    /// <summary>
    /// togglePopout is wired to the "Pop out" button. The constructor ends with RebuildList so the
    /// list exists before the window is first shown.
    /// </summary>
    public TeleportPanel(Transform parent, Action togglePopout)
        : base("Teleports", parent, "Teleport", "ScarletTeleports", PanelWidth, 600f)
    {
        // ---- Auto-accept ----
        MutedHeading("AUTO-ACCEPT REQUESTS", 55).rectTransform.sizeDelta =
            new Vector2(Width - 28 - ToggleWidth - 10, 20);
        // The click only flips AutoTeleport's flag. Refresh updates the label and colours when
        // _toggle.Style no longer matches the flag.
        _toggle = UIFactory.CreateButton("Toggle", Root, "Off", 13f, () => AutoTeleport.SetEnabled(!AutoTeleport.Enabled),
            radius: 7f, outline: true);
        UIFactory.Place(_toggle.Rect, Width - 12 - ToggleWidth, ContentTop, ToggleWidth, 28);

        _autoInfo = UIFactory.CreateText("AutoInfo", Root, string.Empty, 11f, Theme.TextDim);
        _autoInfo.enableWordWrapping = true;
        UIFactory.Place(_autoInfo.rectTransform, 14, 81, Width - 28, 26);

        // ---- Pending requests ----
        MutedHeading("PENDING REQUESTS", PendingY);
        UIFactory.CreateDivider(Root, 12, PendingTop - 4, Width - 24);
        _pendingScroll = UIFactory.CreateScrollView("Pending", Root, 8f);
        UIFactory.Place(_pendingScroll.Scroll.GetComponent<RectTransform>(), 5, PendingTop, Width - 10, PendingHeight);
        _pendingEmpty = UIFactory.CreateText("Empty", _pendingScroll.Content, "No teleport requests waiting.", 12f, Theme.TextDim);
        UIFactory.Place(_pendingEmpty.rectTransform, 10, 4, Width - 40, 24);

        // ---- My teleports ----
        _listHeading = MutedHeading("MY TELEPORTS", ListY);
        // 176 leaves room for the two 80-wide buttons and the 6 gap between them, plus a margin,
        // so the heading's ellipsis stops before them.
        _listHeading.rectTransform.sizeDelta = new Vector2(Width - 28 - 176, 20);
        UIFactory.Place(UIFactory.CreateButton("Refresh", Root, "Refresh", 12f, TeleportStore.Refresh, radius: 6f,
                outline: true).Rect,
            Width - 12 - SetWidth, 234, SetWidth, 22);
        UIFactory.Place(UIFactory.CreateButton("PopOut", Root, "Pop out", 12f, togglePopout, radius: 6f,
            outline: true).Rect,
            Width - 12 - SetWidth - 6 - SetWidth, 234, SetWidth, 22);

        UIFactory.CreateDivider(Root, 12, ListTop - 4, Width - 24);
        _listScroll = UIFactory.CreateScrollView("List", Root, 8f);
        // The list stretches to fill the space left, stopping FooterHeight + StatusHeight (66)
        // above the bottom edge so the status line and footer sit underneath it.
        UIFactory.Fill(_listScroll.Scroll.GetComponent<RectTransform>(), 5, ListTop, 8,
            FooterHeight + StatusHeight);

        _status = UIFactory.CreateText("Status", Root, string.Empty, 12f, Theme.TextDim);
        _status.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(_status.rectTransform, 14, Height - FooterHeight - StatusHeight, Width - 28, StatusHeight);
        TextMeshProUGUI footer = UIFactory.CreateText("Footer", Root,
            "Uses ScarletTeleports' .stp commands (tpa / tpd, tp, stp, rtp, ltp). Here moves a teleport to where you stand. " +
            "Hotkeys: click a key button and press a key (Esc or a click elsewhere cancels, Backspace clears).",
            11f, Theme.TextDim);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14, Height - FooterHeight, Width - 28, FooterHeight - 4);

        _prompt = new ConfirmDialog(Root);

        RebuildList();
    }

    private TextMeshProUGUI MutedHeading(string text, float y)
    {
        TextMeshProUGUI label = UIFactory.CreateText(text, Root, text, 11f, Theme.TextDim);
        label.characterSpacing = 3f;
        label.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(label.rectTransform, 14, y, Width - 28, 20);
        return label;
    }

    /// <summary>
    /// Hides any confirmation left open from the last showing and asks the store for a fresh list
    /// before the base class shows the window.
    /// </summary>
    protected override void OnShown()
    {
        _prompt.Hide();
        TeleportStore.Refresh();
        base.OnShown();
    }

    /// <summary>
    /// Destroys every earlier row and recreates one per request. Odd rows get the alternate
    /// background. Controls are placed from the right: Deny at rowWidth - 70, Accept at rowWidth -
    /// 146, and the timer at rowWidth - 196.
    /// </summary>
    private void RebuildPending(IReadOnlyList<AutoTeleport.Request> requests)
    {
        foreach (RectTransform row in _pendingRows)
        {
            UnityEngine.Object.Destroy(row.gameObject);
        }
        _pendingRows.Clear();
        _pendingTimers.Clear();

        float rowWidth = Width - 10 - 14;
        for (int i = 0; i < requests.Count; i++)
        {
            // A fresh local on each pass, so every Deny and Accept lambda captures its own
            // request's name.
            string name = requests[i].Name;
            RectTransform rect = UIFactory.Place(
                UIFactory.CreatePanel(name, _pendingScroll.Content, i % 2 == 1 ? Theme.RowAlt : new Color(0, 0, 0, 0)).rectTransform,
                2, i * RowHeight, rowWidth, RowHeight);

            TextMeshProUGUI label = UIFactory.CreateText("Name", rect, name, 13f, Theme.Text);
            label.overflowMode = TextOverflowModes.Ellipsis;
            UIFactory.Place(label.rectTransform, 10, 0, rowWidth - 210, RowHeight);
            TextMeshProUGUI timer = UIFactory.CreateText("Timer", rect, string.Empty, 12f, Theme.Respawning,
                TextAlignmentOptions.MidlineRight);
            UIFactory.Place(timer.rectTransform, rowWidth - 196, 0, 40, RowHeight);
            _pendingTimers[name] = timer;

            UIFactory.Place(UIFactory.CreateButton("Deny", rect, "Deny", 12f, () => AutoTeleport.Deny(name),
                radius: 6f, outline: true).Rect, rowWidth - 64 - 6, 4, 64, 22);
            UIFactory.ButtonRef accept = UIFactory.CreateButton("Accept", rect, "Accept", 12f,
                () => AutoTeleport.AcceptManually(name), radius: 6f, outline: true);
            UIFactory.Place(accept.Rect, rowWidth - 64 - 6 - 76 - 6, 4, 76, 22);
            accept.SetColors(Theme.Accent, Theme.AccentHover);
            _pendingRows.Add(rect);
        }

        _pendingEmpty.gameObject.SetActive(requests.Count == 0);
        // The content is at least one row high so the empty-list text has room. Three requests
        // give a content height of 90.
        _pendingScroll.Content.sizeDelta = new Vector2(0, Math.Max(1, requests.Count) * RowHeight);
    }

    /// <summary>
    /// Recreates every list row from TeleportStore. It also refreshes the header count and restyles
    /// each key button, because new key buttons start with no text.
    /// </summary>
    public void RebuildList()
    {
        foreach (RectTransform row in _listRows)
        {
            UnityEngine.Object.Destroy(row.gameObject);
        }
        _listRows.Clear();
        _keyButtons.Clear();

        float rowWidth = Width - 30;
        int index = 0;

        IReadOnlyList<string> personal = TeleportStore.Personal;
        // Always the full slot count: empty entries show a name field and a
        // "Set here" button. The limit is written in the header once the server
        // has said it ("7 of 15").
        int rows = Math.Max(TeleportStore.SlotCount, personal.Count);
        // With SlotCount 5 and three personal teleports, this gives three PersonalRow entries
        // followed by two EmptySlotRow entries.
        for (int i = 0; i < rows; i++)
        {
            // index keeps running across both sections, so row y positions and the alternating
            // colours continue through the server part.
            _listRows.Add(i < personal.Count ? PersonalRow(personal[i], index, rowWidth) : EmptySlotRow(index, rowWidth));
            index++;
        }

        // The server heading takes up one row index of its own, offset by 8 within it.
        if (TeleportStore.Global.Count > 0)
        {
            TextMeshProUGUI serverHeading = UIFactory.CreateText("ServerHeading", _listScroll.Content,
                "SERVER TELEPORTS", 11f, Theme.TextDim);
            serverHeading.characterSpacing = 3f;
            UIFactory.Place(serverHeading.rectTransform, 10, index * RowHeight + 8, rowWidth, 22);
            _listRows.Add(serverHeading.rectTransform);
            index++;

            foreach (string name in TeleportStore.Global)
            {
                _listRows.Add(GlobalRow(name, index, rowWidth));
                index++;
            }
        }

        _listScroll.Content.sizeDelta = new Vector2(0, Math.Max(1, index) * RowHeight);

        string counts = TeleportStore.KnownMax is int max
            ? $"{personal.Count} of {max}"
            : $"{personal.Count}, server limit not known yet";
        _listHeading.text = TeleportStore.Listed
            ? $"MY TELEPORTS  ·  {counts}"
            : "MY TELEPORTS  ·  reading...";

        // If the teleport being captured has no button after the rebuild, capture is dropped so no
        // key is bound to a missing row.
        if (_capturing is not null && !_keyButtons.ContainsKey(_capturing))
        {
            _capturing = null;
        }
        foreach (string name in _keyButtons.Keys)
        {
            StyleKey(name);
        }
    }

    /// <summary>
    /// Places a row panel at index * RowHeight. Even rows are transparent and odd rows use
    /// Theme.RowAlt.
    /// </summary>
    private RectTransform RowBackground(string name, int index, float rowWidth) =>
        UIFactory.Place(
            UIFactory.CreatePanel(name, _listScroll.Content, index % 2 == 1 ? Theme.RowAlt : new Color(0, 0, 0, 0)).rectTransform,
            2, index * RowHeight, rowWidth, RowHeight);

    private void NameLabel(RectTransform rect, string text, float width, Color color)
    {
        TextMeshProUGUI label = UIFactory.CreateText("Name", rect, text, 13f, color);
        label.overflowMode = TextOverflowModes.Ellipsis;
        UIFactory.Place(label.rectTransform, 10, 0, width, RowHeight);
    }

    /// <summary>
    /// Controls are laid out right to left: Remove, then Here, then the key and Go buttons, and the
    /// name label takes what is left. Remove and Here only act after the confirmation dialog is
    /// accepted.
    /// </summary>
    private RectTransform PersonalRow(string name, int index, float rowWidth)
    {
        RectTransform rect = RowBackground(name, index, rowWidth);

        // x steps left by each control's width plus a 6 gap. Here starts at rowWidth - 32 - 60 =
        // rowWidth - 92.
        float x = rowWidth - 6 - RemoveWidth;
        UIFactory.ButtonRef remove = UIFactory.CreateButton("Remove", rect, "x", 13f,
            () => _prompt.Show($"Remove {name}?",
                $"This deletes your {name} teleport on the server (.stp rtp). Its slot frees up for a new one.",
                "Remove", () => TeleportStore.Remove(name)),
            radius: 6f, outline: true);
        UIFactory.Place(remove.Rect, x, 4, RemoveWidth, 22);
        remove.SetColors(Theme.Button, Theme.AccentHover);
        x -= HereWidth + 6;

        UIFactory.Place(UIFactory.CreateButton("Here", rect, "Here", 12f,
                () => _prompt.Show($"Move {name} here?", $"This moves your {name} teleport to where you're standing now. Its old spot is lost.", "Move here", () => TeleportStore.ResetHere(name)), radius: 6f, outline: true).Rect,
            x, 4, HereWidth, 22);
        x = KeyAndGo(rect, name, x);

        NameLabel(rect, name, x - 16, Theme.Text);
        return rect;
    }

    private RectTransform GlobalRow(string name, int index, float rowWidth)
    {
        RectTransform rect = RowBackground(name, index, rowWidth);
        float x = KeyAndGo(rect, name, rowWidth);
        NameLabel(rect, name, x - 16, Theme.Text);
        return rect;
    }

    /// <summary>
    /// Returns the left edge of the Go button, which callers use for the label width (x - 16). For
    /// a server row starting at rowWidth, the key button lands at rowWidth - 84 and Go at rowWidth
    /// - 134.
    /// </summary>
    private float KeyAndGo(RectTransform rect, string name, float x)
    {
        x -= KeyWidth + 6;
        UIFactory.ButtonRef key = UIFactory.CreateButton("Hotkey", rect, string.Empty, 11f,
            () => ToggleCapture(name), radius: 6f, outline: true);
        UIFactory.Place(key.Rect, x, 4, KeyWidth, 22);
        // The key button is created blank. StyleKey fills in its text once RebuildList has made
        // every row.
        _keyButtons[name] = key;

        x -= GoWidth + 6;
        UIFactory.ButtonRef go = UIFactory.CreateButton("Go", rect, "Go", 12f,
            () => TeleportStore.Teleport(name), radius: 6f, outline: true);
        UIFactory.Place(go.Rect, x, 4, GoWidth, 22);
        go.SetColors(Theme.Accent, Theme.AccentHover);
        return x;
    }

    private RectTransform EmptySlotRow(int index, float rowWidth)
    {
        RectTransform rect = RowBackground("Empty slot", index, rowWidth);

        // Declared before it is assigned so the submit lambda can refer to the field being
        // created. Both submit and the "Set here" button go through SetHere.
        TMP_InputField? input = null;
        input = UIFactory.CreateInputField("Name", rect, "Empty slot: name a teleport...", 12f, _ => SetHere(input!), 24);
        UIFactory.Place(input!.GetComponent<RectTransform>(), 8, 3, rowWidth - 8 - SetWidth - 12, 24);
        UIFactory.Place(UIFactory.CreateButton("Set", rect, "Set here", 12f, () => SetHere(input!), radius: 6f, outline: true).Rect,
            rowWidth - 6 - SetWidth, 4, SetWidth, 22);
        return rect;
    }

    /// <summary>
    /// If TeleportStore.Set returns false the typed name is kept so it can be corrected. On success
    /// the field is cleared, deactivated and deselected so keyboard focus leaves it.
    /// </summary>
    private void SetHere(TMP_InputField input)
    {
        if (!TeleportStore.Set(input.text))
        {
            return;
        }

        // Clear the name for the next slot.
        input.text = string.Empty;
        input.DeactivateInputField();
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Clicking the button that is already capturing cancels the capture. Clicking another key
    /// button moves capture to it. Both the old and the new button are restyled.
    /// </summary>
    private void ToggleCapture(string name)
    {
        string? previous = _capturing;
        _capturing = string.Equals(_capturing, name, StringComparison.OrdinalIgnoreCase) ? null : name;
        Core.Diag(_capturing is not null
            ? $"Teleport hotkey: waiting for a key for {name} (game keys locked until a key, Esc or a click elsewhere)."
            : $"Teleport hotkey: capture for {name} cancelled (key button clicked again).");

        if (previous is not null)
        {
            StyleKey(previous);
        }
        if (_capturing is not null)
        {
            StyleKey(_capturing);
        }
    }

    /// <summary>
    /// _capturing is cleared before StyleKey runs so the button shows its binding again. A null
    /// reason logs nothing, which the success paths in Update rely on.
    /// </summary>
    private void StopCapture(string? reason = null)
    {
        string? name = _capturing;
        _capturing = null;
        if (name is null)
        {
            return;
        }
        if (reason is not null)
        {
            Core.Diag($"Teleport hotkey: capture for {name} cancelled ({reason}).");
        }
        StyleKey(name);
    }

    private void StyleKey(string name)
    {
        if (!_keyButtons.TryGetValue(name, out UIFactory.ButtonRef button))
        {
            return;
        }

        if (string.Equals(_capturing, name, StringComparison.OrdinalIgnoreCase))
        {
            button.Label.text = "Press a key";
            button.Label.color = Theme.Text;
            button.SetColors(Theme.Accent, Theme.AccentHover);
            return;
        }

        // Outside capture, the button shows the stored key, or a dimmed "+ key" when none is
        // bound.
        Hotkey hotkey = TeleportStore.GetHotkey(name);
        button.Label.text = hotkey.IsNone ? "+ key" : hotkey.ToString();
        button.Label.color = hotkey.IsNone ? Theme.TextDim : Theme.Text;
        button.SetColors(Theme.Button, Theme.ButtonHover);
    }

    /// <summary>
    /// Polled while capturing. The checks run in order: window closed, Esc, click elsewhere,
    /// Backspace/Delete, and only then a new key. Because of that order, Esc, Backspace and Delete
    /// are never bound as hotkeys.
    /// </summary>
    public void Update()
    {
        if (_capturing is null)
        {
            return;
        }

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

        // Clicking any other button/field moves on instead of leaving the game
        // keys locked while the menu stays open.
        if (UIFactory.ClickedOutside(_keyButtons.TryGetValue(_capturing, out UIFactory.ButtonRef button) ? button.Rect : null))
        {
            StopCapture("clicked elsewhere");
            return;
        }

        if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
        {
            // Copied first because StopCapture sets _capturing to null.
            string name = _capturing;
            StopCapture();
            Core.Diag($"Teleport hotkey: clearing {name}'s key.");
            TeleportStore.SetHotkey(name, Hotkey.None);
            return;
        }

        if (Hotkey.TryCapture(out Hotkey captured))
        {
            string name = _capturing;
            StopCapture();
            Core.Diag($"Teleport hotkey: got {captured} ({captured.Key}) for {name}.");
            // Returns null when the key is saved, or text explaining why it was refused.
            string? refused = TeleportStore.SetHotkey(name, captured);
            if (refused is null)
            {
                Core.Diag($"Teleport hotkey: {captured} saved for {name}.");
            }
            else
            {
                Core.Diag($"Teleport hotkey: refused: {refused}");
                _note = refused;
                _noteUntil = Time.realtimeSinceStartupAsDouble + NoteSeconds;
            }
        }
    }

    /// <summary>
    /// Does nothing while the window is hidden. Otherwise it repaints the auto-accept section, the
    /// pending rows and timers, and the status line.
    /// </summary>
    public override void Refresh()
    {
        if (!Visible)
        {
            return;
        }

        bool enabled = AutoTeleport.Enabled;
        string style = enabled ? "on" : "off";
        // Comparing styles keeps the label and colours from being reset on every call when the
        // flag has not changed.
        if (_toggle.Style != style)
        {
            _toggle.Style = style;
            _toggle.Label.text = enabled ? "On" : "Off";
            if (enabled)
            {
                _toggle.SetColors(Theme.Accent, Theme.AccentHover);
            }
            else
            {
                _toggle.SetColors(Theme.Button, Theme.ButtonHover);
            }
        }
        string only = Settings.AutoTeleportOnlyFrom;
        _autoInfo.text =
            (enabled ? "Requests are accepted as they arrive" : "Off: requests wait below (and in the control bar's notification slot)") +
            (enabled && !string.IsNullOrWhiteSpace(only) ? $", only from {only}." : ".");

        IReadOnlyList<AutoTeleport.Request> requests = AutoTeleport.Requests;
        string signature = string.Join("|", requests.Select(r => r.Name));
        if (signature != _pendingSignature)
        {
            _pendingSignature = signature;
            RebuildPending(requests);
        }
        foreach (AutoTeleport.Request request in requests)
        {
            if (_pendingTimers.TryGetValue(request.Name, out TextMeshProUGUI timer))
            {
                // The cast truncates, so 4.9 seconds left shows as "4s".
                timer.text = $"{(int)request.SecondsLeft}s";
            }
        }

        bool showNote = _note is not null && Time.realtimeSinceStartupAsDouble < _noteUntil;
        // A live refusal note wins. Otherwise "Reading..." shows while the store is listing, and
        // after that the store's own status.
        _status.text = showNote ? _note : TeleportStore.Listing ? "Reading your teleports..." : TeleportStore.Status;
        _status.color = showNote ? Theme.Due : Theme.TextDim;
    }
}
