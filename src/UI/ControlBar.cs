using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

/// <summary>
/// The DragUI control bar as a single pill made of three zones: an invisible grip (left) to drag
/// to a new place, the tool buttons in the middle, and a resize handle (right) to stretch or
/// squeeze the width.
///
/// Every button reports through <see cref="Entry"/>, and the row re-lays out whenever one's
/// <see cref="Entry.IsVisible"/> changes. Buttons keep their order, wrap onto further rows when the
/// width is too small, and at the default width the row is snug around the buttons.
///
/// Entries with <see cref="Entry.Children"/> open a small dropdown of their sub-entries instead of
/// toggling directly.
/// </summary>
internal sealed class ControlBar
{
    private const float Pad = 5f;               // inset from the pill's edge to the content
    private const float ButtonHeight = 26f;     // height of every tool button; each extra wrapped row adds (this + Gap)
    private const float GripWidth = 18f;        // width of the drag zone at the left edge
    private const float Gap = 4f;               // space between the zones (and between buttons, horizontally and between rows)
    /// <summary>
    /// The pill's corner radius; also the extra width a dropdown card gets around its buttons.
    /// </summary>
    private const float Radius = 10f;
    private const float FlashSpeed = 2.5f;      // full pulses per second while an Entry is flashing (an alert)
    private const float ResizeWidth = 18f;      // width of the resize handle at the right edge

    private readonly bool[] _shown;             // last applied visibility per button (detects toggles)

    // Multi-row layout: `_width` is the player's chosen width (0 = snug around the buttons);
    // `_natural` is the one-row width (every visible button's width plus the gaps); `_widest` is
    // the widest single button (the width nothing can go below).
    private readonly List<(Entry Entry, UIFactory.ButtonRef Button)> _buttons = new();
    private readonly List<Menu> _menus = new();  // the groups whose buttons open a dropdown (see Menu)
    private float _width;
    private float _natural;
    private float _widest;
    private readonly UnityEngine.RectTransform _screen;

    public UnityEngine.RectTransform Root { get; }
    private readonly UnityEngine.RectTransform[] _gripDots = new UnityEngine.RectTransform[6];  // the grip's six drag dots (cached so Layout can recenter them)
    public UnityEngine.RectTransform Grip { get; }
    public UnityEngine.RectTransform ResizeHandle { get; }

    /// <summary>Current width of the button rows, excluding the zones and padding.</summary>
    public float Width { get; private set; }

    /// <summary>Size of the bar's chrome (padding + grip + handle), for the panel's "did it fit" check.</summary>
    public static float Chrome => Pad + GripWidth + Gap + Gap + ResizeWidth + Pad;

    public ControlBar(UnityEngine.RectTransform parent, IEnumerable<Entry> entries)
    {
        _screen = parent;
        var card = UIFactory.CreateCard("ControlBar", parent, Theme.HudBg, Radius);
        Root = card.Root;
        Root.anchorMin = Root.anchorMax = new UnityEngine.Vector2(0f, 1f);
        Root.pivot = new UnityEngine.Vector2(0f, 1f);

        // The grip is a transparent drag zone on the left of the pill with six drag dots on it.
        // Its position/size and the dots' are driven by `Layout`.
        Grip = UIFactory.CreatePanel("Grip", Root, new UnityEngine.Color(0, 0, 0, 0), raycast: true).rectTransform;
        for (int i = 0; i < _gripDots.Length; i++)
            _gripDots[i] = UIFactory.CreateDot(Grip, 0f, 0f, 3f, Theme.TextDim).rectTransform;

        // Some entries are whole-feature menus rather than one window: each gets a dropdown of the
        // feature's sub-entries below it, and its own `Toggle` becomes opening/closing that dropdown.
        foreach (var e in entries)
        {
            Menu group = null;
            if (e.Children != null)
            {
                group = new Menu { Group = e };
                e.Toggle = () => SetMenu(_openMenu == group ? null : group);
                // A group's button stays highlighted while any of its children's windows is open,
                // not only while its dropdown is showing.
                e.IsOpen = () => _openMenu == group || group.Group.Children.Any(c => c.IsOpen());
            }
            var btn = UIFactory.CreateButton(e.Label, Root, e.Label, 13f, e.Toggle, 7f, true);
            _buttons.Add((e, btn));
            if (group != null) { group.GroupButton = btn; _menus.Add(group); }
        }
        // Sized after the loop so it has exactly one slot per button, indexed in step with
        // _buttons.
        _shown = new bool[_buttons.Count];

        // The resize handle: a faint white rounded zone on the right edge of the pill, raycasting
        // so it can be grabbed on its own.
        ResizeHandle = UIFactory.Rounded(UIFactory.CreatePanel("Resize", Root, new UnityEngine.Color(1f, 1f, 1f, 0.06f), raycast: true), 5f).rectTransform;

        // Icon: a left-right arrow centered in the handle.
        var icon = UIFactory.CreatePanel("Icon", ResizeHandle, Theme.TextDim, raycast: false);
        icon.sprite = Icons.ResizeHorizontal;
        icon.preserveAspect = true;
        icon.rectTransform.pivot = icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
        icon.rectTransform.anchoredPosition = UnityEngine.Vector2.zero;
        icon.rectTransform.sizeDelta = new UnityEngine.Vector2(16f, 16f);

        foreach (var g in _menus)
            BuildMenu(g);

        // A saved width of 0 means snug; Layout clamps any other value to the range between
        // _widest and _natural.
        _width = Settings.BarWidth;
        Layout();
        // Position is applied after Layout so the pill already has its size when it is placed.
        Root.anchoredPosition = Settings.BarPosition;
        Refresh();
    }

    /// <summary>Set the bar's width (clamped to the widest single button and the bar's natural width).</summary>
    public void Resize(float width)
    {
        // At (or above) the row's natural width the bar stays snug around its buttons instead.
        _width = width >= _natural - 0.5f ? 0f : Mathf.Max(width, _widest);
        Layout();
    }

    /// <summary>Store the current width (call when a resize ends).</summary>
    public void SaveWidth() => Settings.BarWidth = _width;

    /// <summary>Flip between the bar's natural width and its narrowest single-column width.</summary>
    public void ToggleRowColumn()
    {
        // Compares the applied Width rather than _width, so a stored width at or above natural
        // still counts as "row" and flips to the single column at _widest.
        _width = Width >= _natural - 0.5f ? _widest : 0f;
        Layout();
        SaveWidth();
    }

    private void Layout()
    {
        // Visibility first, so the widths below only cover buttons that are actually showing.
        var shown = new List<int>();
        _natural = _widest = 0f;
        for (int i = 0; i < _buttons.Count; i++)
        {
            var (entry, button) = _buttons[i];
            // Records visibility for Refresh to compare against; a null IsVisible counts as shown.
            _shown[i] = entry.IsVisible?.Invoke() ?? true;
            button.Rect.gameObject.SetActive(_shown[i]);
            if (!_shown[i]) continue;
            shown.Add(i);
            // Gaps are only added between shown buttons, so three visible 88 px buttons give 88*3
            // + 4*2 = 272.
            _natural += (shown.Count > 1 ? Gap : 0f) + entry.Width;
            _widest = Mathf.Max(_widest, entry.Width);
        }

        // The width every row gets wrapped to: the natural width when no width is set, otherwise
        // the player's own width (clamped).
        float nominal = Width = _width <= 0f ? _natural
            : Mathf.Clamp(_width, _widest, _natural);
        float left = Pad + GripWidth + Gap;             // x where the button rows start
        float rowY = Pad;

        int idx = 0;
        while (idx < shown.Count)
        {
            // Greedy wrap: keep adding this row's buttons until one wouldn't fit, then start the
            // next row below; the row's buttons are then stretched to fill `nominal`.
            int end = idx;
            float w = 0f;
            while (end < shown.Count)
            {
                float bw = _buttons[shown[end]].Entry.Width + (end > idx ? Gap : 0f);
                // The first button of a row is always taken even when it is wider than nominal, so
                // the loop always advances; the 0.5 slack keeps a button from wrapping through
                // rounding alone.
                if (end > idx && w + bw > nominal + 0.5f) break;
                w += bw;
                end++;
            }
            // Only the button widths are scaled, never the gaps; e.g. a row of 88 + 4 + 88 = 180
            // stretched to a nominal of 200 gives scale (200-4)/(180-4) ≈ 1.114.
            float gaps = Gap * (end - idx - 1), scale = (nominal - gaps) / (w - gaps);
            float x = left;
            for (int i = idx; i < end; i++)
            {
                var (entry, ui) = _buttons[shown[i]];
                // The last button takes whatever remains instead of a rounded width, so the row's
                // right edge lands exactly on left + nominal despite the earlier rounding.
                float bw = i == end - 1 ? left + nominal - x : Mathf.Round(entry.Width * scale);
                UIFactory.Place(ui.Rect, x, rowY, bw, ButtonHeight);
                x += bw + Gap;
            }
            rowY += ButtonHeight + Gap; idx = end;
        }
        // Keeps at least one row's height, so an empty bar still has room for its grip and handle.
        float rowsH = Mathf.Max(rowY - Gap, ButtonHeight + Pad);

        float h = rowsH + Pad;
        float zoneH = h - Radius;   // the grip/handle zones span the pill's height minus its rounded caps
        Root.sizeDelta = new UnityEngine.Vector2(left + nominal + Gap + ResizeWidth + Pad, h);
        UIFactory.Place(Grip, Pad, Pad, GripWidth, zoneH);
        // The grip dots are 3x3 squares spaced 6 px apart, two across and three down, centered in the zone.
        const float d = 3f, off = 6f;
        // Dots span d + 2*off = 15 px vertically; e.g. with zoneH 21 the first dot sits at ceil(3)
        // = 3, and Ceil keeps it on a whole pixel.
        float dotY0 = Mathf.Ceil((zoneH - (d + 2f * off)) / 2f);
        for (int i = 0; i < _gripDots.Length; i++)
            UIFactory.Place(_gripDots[i], Pad + (i % 2) * off, dotY0 + (i / 2) * off, d, d);
        UIFactory.Place(ResizeHandle, left + nominal + Gap, Pad, ResizeWidth, zoneH);

        // Keep any open dropdown attached under the (possibly re-wrapped) pill; closed via
        // SetMenu if its group's button has turned invisible since.
        if (_openMenu != null) SetMenu(_openMenu.GroupButton.Rect.gameObject.activeSelf ? _openMenu : null);
    }

    // --- The dropdown menus --------------------------------------------------

    /// <summary>One feature group that answers with a dropdown of its windows (see <see cref="ControlBar"/>).</summary>
    private sealed class Menu
    {
        public Entry Group;
        public UIFactory.ButtonRef GroupButton;
        public UnityEngine.RectTransform Card;
        public readonly List<(Entry Entry, UIFactory.ButtonRef Button)> Items = new();
    }

    // Only one menu is ever open; its button is what's highlighted (IsOpen), and opening another
    // or pressing outside closes it.
    private Menu _openMenu;

    /// <summary>The open dropdown's card, if one is open.</summary>
    public UnityEngine.RectTransform OpenMenu => _openMenu?.Card;

    /// <summary>Build a group's dropdown card (hidden until opened); each item closes the dropdown and toggles its window.</summary>
    private void BuildMenu(Menu menu)
    {
        menu.Card = UIFactory.CreateCard(menu.Group.Label + "Menu", Root, Theme.HudBg, Radius).Root;
        foreach (var item in menu.Group.Children)
        {
            var button = UIFactory.CreateButton(item.Label, menu.Card, item.Label, 13f, () =>
            {
                SetMenu(null);
                item.Toggle();
            }, 7f, true);
            menu.Items.Add((item, button));
        }
        menu.Card.gameObject.SetActive(false);
    }

    /// <summary>Close the open dropdown and open the given one (or none).</summary>
    private void SetMenu(Menu menu)
    {
        // Hides the previous card first, so at most one card is active at a time.
        if (_openMenu != null) _openMenu.Card.gameObject.SetActive(false);
        _openMenu = menu;
        if (menu == null) return;
        PlaceMenu(menu);
        // Drawn last so the card sits above the bar's buttons.
        menu.Card.SetAsLastSibling();
        menu.Card.gameObject.SetActive(true);
    }

    /// <summary>
    /// Lay out a dropdown's visible items and attach it below its group's button, or above it when
    /// it doesn't fit below and there's more room above; kept inside the screen horizontally.
    /// </summary>
    private void PlaceMenu(Menu menu)
    {
        var anchor = menu.GroupButton.Rect;
        // The card is at least as wide as its group button, and widened to fit the widest child
        // whether or not that child is currently visible.
        float width = Mathf.Max(anchor.sizeDelta.x, menu.Group.Children.Max(c => c.Width)) + Radius;
        float y = Pad;
        foreach (var (entry, button) in menu.Items)
        {
            bool visible = entry.IsVisible?.Invoke() ?? true;
            if (button.Rect.gameObject.activeSelf != visible) button.Rect.gameObject.SetActive(visible);
            if (!visible) continue;
            UIFactory.Place(button.Rect, Pad, y, width - Radius, ButtonHeight);
            y += ButtonHeight + Gap;
        }
        // An empty dropdown still gets a height of Pad + Pad.
        float height = Mathf.Max(y - Gap, Pad) + Pad;

        UnityEngine.Vector2 screen = _screen.rect.size;
        UnityEngine.Vector2 bar = Root.anchoredPosition;
        // Bar children are placed with positive y downward, so the button's top in bar space is
        // the negated anchored y.
        float buttonTop = -anchor.anchoredPosition.y;
        float spaceAbove = -bar.y + buttonTop - Gap;
        float spaceBelow = screen.y + bar.y - (buttonTop + ButtonHeight + Gap);
        // Opens above only when it overflows below and above has more room; otherwise it stays
        // below even if it overflows.
        float top = height > spaceBelow && spaceAbove > spaceBelow
            ? buttonTop - Gap - height
            : buttonTop + ButtonHeight + Gap;
        float x = anchor.anchoredPosition.x - Pad;
        // Clamped in screen space and converted back to bar space; Max(0, ...) keeps the range
        // valid when the card is wider than the screen.
        x = Mathf.Clamp(bar.x + x, 0f, Mathf.Max(0f, screen.x - width)) - bar.x;
        UIFactory.Place(menu.Card, x, top, width, height);
    }

    /// <summary>
    /// One toggle in the bar: Width/GetLabel/IsVisible feed Layout()'s sizing; IsFlashing (an alert)
    /// pulses the button's color; IsOpen highlights it while its window is visible.
    /// </summary>
    public sealed class Entry
    {
        public string Label;
        /// <summary>Toggles the window. Replaced by opening the dropdown when <see cref="Children"/> is set.</summary>
        public Action Toggle;
        public Func<bool> IsOpen;
        /// <summary>Whether the button and the dropdown's row for it show at all (defaults to always shown).</summary>
        public Func<bool> IsVisible;
        /// <summary>The button's current text (defaults to <see cref="Label"/>).</summary>
        public Func<string> GetLabel;
        public Func<bool> IsFlashing;
        public float Width = 88f;
        /// <summary>If set, <see cref="Toggle"/> opens this group's dropdown rather than the entry's own window.</summary>
        public List<Entry> Children;
    }

    /// <summary>
    /// Per-frame work: closes the open dropdown on a click outside it, re-lays out when a button's
    /// visibility changed, keeps the dropdown placed and restyles every shown button.
    /// </summary>
    public void Refresh()
    {
        // Dropdown click-outside-to-close (a click on the group's own button is handled by its onClick).
        if (_openMenu != null && Input.GetMouseButtonDown(0)
            && !Contains(_openMenu.Card, Input.mousePosition)
            && !Contains(_openMenu.GroupButton.Rect, Input.mousePosition))
            SetMenu(null);

        for (int i = 0; i < _buttons.Count; i++)
            if ((_buttons[i].Entry.IsVisible?.Invoke() ?? true) != _shown[i]) { Layout(); break; }
        if (_openMenu != null) PlaceMenu(_openMenu);

        // PingPong over 1 runs 0→1→0 in two units, hence the factor 2: 2.5 full pulses per second.
        float pulse = Mathf.PingPong(Time.realtimeSinceStartup * FlashSpeed * 2f, 1f);
        for (int i = 0; i < _buttons.Count; i++)
        {
            if (!_shown[i]) continue;
            // Hidden buttons are skipped, so their Entry callbacks are not run every frame.
            Restyle(_buttons[i].Entry, _buttons[i].Button, pulse);
        }
        if (_openMenu != null)
            foreach (var (entry, ui) in _openMenu.Items)
                if (ui.Rect.gameObject.activeSelf) Restyle(entry, ui, pulse);
    }

    /// <summary>Sync one button's text/highlight/alert color with its Entry's current state.</summary>
    private static void Restyle(Entry entry, UIFactory.ButtonRef button, float pulse)
    {
        if (entry.GetLabel != null)
        {
            string lbl = entry.GetLabel();
            if (button.Label.text != lbl) button.Label.text = lbl;
        }
        if (entry.IsFlashing?.Invoke() ?? false)
        {
            // Cached by neither "open" nor "closed" below - a key no state produces - so leaving
            // a flashing alert re-syncs the real open/closed colors rather than staying stuck.
            button.Style = "flash";
            button.SetColors(Color.Lerp(Theme.Accent, Theme.Due, pulse), Theme.AccentHover);
            return;
        }
        string style = entry.IsOpen() ? "open" : "closed";
        // Colors are only re-applied when the state changes, not on every frame.
        if (button.Style == style) return;
        button.Style = style;
        if (style == "open") button.SetColors(Theme.Accent, Theme.AccentHover);
        else button.SetColors(Theme.Button, Theme.ButtonHover);
    }

    /// <summary>
    /// Whether a screen point is over this rect and it's actually visible on screen (inactive
    /// rects count as outside).
    /// </summary>
    private static bool Contains(UnityEngine.RectTransform rect, UnityEngine.Vector2 screenPoint) =>
        rect.gameObject.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, null);
}
