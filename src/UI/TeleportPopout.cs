/*
 * A small floating window of teleport buttons built from TeleportStore's personal and global
 * lists. The constructor builds the card and a header with a title and close button, builds the
 * rows, then applies the saved position and visibility. Rebuild destroys and recreates every row,
 * stacking them downward from below the header by chaining the y that AddRow returns, and then
 * sizes the card to fit. SetVisible saves the flag and, when showing, brings the window to the
 * front and asks the store for a list if none has been read yet.
 */
using System.Collections.Generic;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>Small window with just the teleport buttons (personal first,
/// then server teleports). Visibility and position are saved settings.</summary>
internal sealed class TeleportPopout
{
    private const float Width = 210;
    private const float Pad = 6;
    private const float HeaderHeight = 24;
    private const float RowHeight = 26;
    private const float Gap = 3;
    private const float Radius = 10;

    private readonly RectTransform _header;
    private readonly RectTransform _close;

    public RectTransform Root { get; }
    public RectTransform Header => _header;
    public RectTransform CloseButton => _close;
    /// <summary>
    /// Uses activeSelf, so this reflects the window's own flag even when a parent is hidden.
    /// </summary>
    public bool Visible => Root.gameObject.activeSelf;

    private readonly List<RectTransform> _rows = [];

    public TeleportPopout(Transform parent)
    {
        Root = UIFactory.CreateCard("TeleportPopout", parent, Theme.HudBg, Radius).Root;
        // Top-left anchor and pivot: the saved position is the window's top-left corner.
        Root.anchorMin = Root.anchorMax = new Vector2(0, 1);
        Root.pivot = new Vector2(0, 1);
        Image title = UIFactory.Rounded(
            UIFactory.CreatePanel("Header", Root, Theme.TitleBg, true), 7f);
        _header = UIFactory.Place(title.rectTransform, Pad, Pad, Width - Pad * 2, HeaderHeight);

        TextMeshProUGUI label = UIFactory.CreateText("Title", _header, "TELEPORTS", 11f, Theme.Text);
        label.fontStyle = FontStyles.Bold;
        label.characterSpacing = 2f;
        // The title stops short of the right side by HeaderHeight + 6 (30) plus the Radius inset,
        // leaving space for the close button.
        UIFactory.Place(label.rectTransform, Radius, 0, Width - Pad * 2 - (HeaderHeight + 6) - Radius,
            HeaderHeight);

        UIFactory.ButtonRef close = UIFactory.CreateButton("Close", _header, "x", 12f,
            () => SetVisible(false), radius: 6f, outline: true);
        UIFactory.Place(close.Rect, Width - Pad * 2 - 24, 3, 20, HeaderHeight - 6);
        close.SetColors(Theme.TitleBg, Theme.AccentHover);
        _close = close.Rect;

        Rebuild();
        Root.anchoredPosition = Settings.TeleportPopoutPosition;
        Root.gameObject.SetActive(Settings.TeleportPopoutVisible);
    }

    public void SetVisible(bool visible)
    {
        Settings.TeleportPopoutVisible = visible;
        Root.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }
        Root.SetAsLastSibling();
        // Only asks for a refresh when no list has been read yet, so reopening does not reread
        // each time.
        if (!TeleportStore.Listed)
        {
            TeleportStore.Refresh();
        }
    }

    public void Toggle()
    {
        SetVisible(!Visible);
    }

    public void Rebuild()
    {
        foreach (RectTransform row in _rows)
        {
            UnityEngine.Object.Destroy(row.gameObject);
        }
        _rows.Clear();

        // Rows start below the header and its padding above and below: 24 + 12 = 36.
        float y = HeaderHeight + Pad * 2;
        foreach (string name in TeleportStore.Personal)
        {
            y = AddRow(name, y, false);
        }
        // The divider only appears when both sections have entries, and adds 6 to the running
        // height.
        if (TeleportStore.Personal.Count > 0 && TeleportStore.Global.Count > 0)
        {
            Image divider = UIFactory.CreateDivider(Root, Radius, y + 1, Width - Radius * 2);
            _rows.Add(divider.rectTransform);
            y += 6;
        }
        foreach (string name in TeleportStore.Global)
        {
            y = AddRow(name, y, true);
        }

        // No personal teleports, no server teleports and no divider means the card gets a single
        // message row instead.
        if (_rows.Count == 0)
        {
            string text = TeleportStore.Listed
                ? "No teleports yet: set some in the Teleport window."
                : "Reading your teleports...";
            TextMeshProUGUI empty = UIFactory.CreateText("Empty", Root, text, 11f, Theme.TextDim);
            empty.enableWordWrapping = true;
            UIFactory.Place(empty.rectTransform, Radius, y, Width - Radius * 2, 34);
            _rows.Add(empty.rectTransform);
            y += 34 + Gap;
        }

        // y already includes a trailing Gap, so that gap is swapped for bottom padding. One row
        // gives 36 + 26 + 3 = 65, so the height is 65 - 3 + 6 = 68.
        Root.sizeDelta = new Vector2(Width, y - Gap + Pad);
    }

    private float AddRow(string name, float y, bool global)
    {
        UIFactory.ButtonRef button = UIFactory.CreateButton(name, Root, name, 13f,
            () => TeleportStore.Teleport(name), radius: 6f, outline: true);
        UIFactory.Place(button.Rect, Pad, y, Width - Pad * 2, RowHeight);

        var label = button.Label;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.color = global ? Theme.TextDim : Theme.Text;

        // Hotkeyed rows reserve the key chip's width on the right.
        Hotkey hotkey = TeleportStore.GetHotkey(name);
        float keyWidth = hotkey.IsNone ? 0 : 64;
        // The label is inset Radius on the left and Radius plus the key chip's width (64 when a
        // key is bound) on the right, so long names stop before the chip.
        UIFactory.Fill(label.rectTransform, Radius, 0, Radius + keyWidth, 0);
        if (!hotkey.IsNone)
        {
            UIFactory.Place(UIFactory.CreateText("Key", button.Rect, hotkey.ToString(), 11f, Theme.TextDim,
                    TextAlignmentOptions.MidlineRight).rectTransform,
                Width - Radius * 2 - keyWidth, 0, keyWidth, RowHeight);
        }

        _rows.Add(button.Rect);
        return y + RowHeight + Gap;
    }
}
