using System;
using System.Collections.Generic;
using DragUI.Data;
using DragUI.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

// The small card of your hunted V Bloods, with each one's current state. It sits over the game,
// so it can be dragged anywhere (the header is the drag handle), tucked away, and switched off.
internal sealed class HuntTrackerHud
{
    private const float Width = 400f;
    private const float Pad = 6f;
    private const float HeaderHeight = 28f;
    private const float RowHeight = 26f;
    private const float Radius = 10f;

    // The width of the track button: enough for its longest label, "Tracked" and "Track" alike.
    private const float TrackWidth = 60f;

    private readonly UIFactory.ButtonRef _headerButton;
    private readonly UIFactory.ButtonRef _collapseButton;
    private readonly RectTransform _body;
    private readonly TextMeshProUGUI _emptyText;
    private readonly List<Row> _rows = [];

    public RectTransform Root { get; }
    public RectTransform Header => _headerButton.Rect;
    public bool Visible => Root.gameObject.activeSelf;

    public HuntTrackerHud(Transform parent)
    {
        Root = UIFactory.CreateCard("HuntTracker", parent, Theme.HudBg, Radius).Root;

        // The whole header is the drag handle, and doubles as the title; because we're stealing the
        // click events for the window, plain clicks on it are forwarded here so it still collapses.
        _headerButton = UIFactory.CreateButton("ListButton", Root, "V Blood Hunt", 15f, OnHeaderClicked, 7f, true);
        // The header spans from the left pad to just before the gear button at 332, leaving a
        // small gap between them.
        UIFactory.Place(_headerButton.Rect, Pad, Pad, 320f, HeaderHeight);
        _headerButton.SetColors(Theme.Accent, Theme.AccentHover);
        _headerButton.Label.fontStyle = FontStyles.Bold;
        _headerButton.Label.characterSpacing = 1.5f;

        // The gear button opens the V Blood picker; its empty label leaves room for the drawn gear
        // icon.
        var settingsButton = UIFactory.CreateButton("Choose", Root, string.Empty, 16f, UIManager.ToggleList, 7f, true);
        UIFactory.Place(settingsButton.Rect, 332f, Pad, HeaderHeight, HeaderHeight);
        settingsButton.SetColors(Theme.TitleBg, Theme.AccentHover);
        DrawGear(settingsButton.Rect, 14f);

        _collapseButton = UIFactory.CreateButton("Collapse", Root, "-", 16f, ToggleCollapsed, 7f, true);
        UIFactory.Place(_collapseButton.Rect, 366f, Pad, HeaderHeight, HeaderHeight);
        _collapseButton.SetColors(Theme.TitleBg, Theme.AccentHover);

        _body = UIFactory.CreateRect("Rows", Root);
        _emptyText = UIFactory.CreateText("Empty", _body, "No V Bloods selected. Click the gear to pick some.", 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        UIFactory.Place(_emptyText.rectTransform, Pad + 6f, 0f, Width - ((Pad + 6f) * 2f), RowHeight);

        // Layout and content come first, then the saved position and visibility, so a card
        // restored hidden still has its rows ready when shown.
        Rebuild();
        Root.anchoredPosition = Settings.HudPosition;
        Root.gameObject.SetActive(Settings.HudVisible);
    }

    public void SetVisible(bool visible)
    {
        Settings.HudVisible = visible;
        Root.gameObject.SetActive(visible);
        // Refresh returns early while hidden, so statuses are brought up to date at the moment the
        // card is shown again.
        if (visible) Refresh();
    }

    // A gear: eight teeth ringed round the hub, cut out of one dot with the centre dot.
    private static void DrawGear(Transform parent, float centre)
    {
        const int teeth = 8;
        const float ring = 6f;

        for (var i = 0; i < teeth; i++)
        {
            // Dividing by teeth/2 spaces the teeth evenly: with 8 teeth each step is PI/4, i.e. 45
            // degrees.
            var angle = i * Mathf.PI / (teeth / 2f);
            // The 2-pixel offset centres each 4-pixel tooth dot on its point on the ring.
            var x = centre + (Mathf.Cos(angle) * ring) - 2f;
            var y = centre + (Mathf.Sin(angle) * ring) - 2f;
            UIFactory.CreateDot(parent, x, y, 4f, Theme.Text);
        }

        // The 11-pixel hub covers the inner ends of the teeth; the 4-pixel dot in the button's own
        // colour then punches the hole.
        UIFactory.CreateDot(parent, centre - 5.5f, centre - 5.5f, 11f, Theme.Text);
        UIFactory.CreateDot(parent, centre - 2f, centre - 2f, 4f, Theme.TitleBg);
    }

    private void OnHeaderClicked()
    {
        // A drag release also raises the header's click, so that click is swallowed here instead
        // of collapsing the card.
        if (UIManager.ConsumeDragClick()) return; // that was the end of a drag, not a click
        ToggleCollapsed();
    }

    private void ToggleCollapsed()
    {
        Settings.HudCollapsed = !Settings.HudCollapsed;
        Layout();
        Refresh();
    }

    // ---- Contents ------------------------------------------------------------

    // Recreate the rows from scratch; cheap, and rare (the hunted set doesn't change on a schedule).
    public void Rebuild()
    {
        // Old row objects must be destroyed as well as dropped from the list, or they would stay
        // visible under the body.
        foreach (var row in _rows) UnityEngine.Object.Destroy(row.Rect.gameObject);
        _rows.Clear();

        foreach (var info in HuntStore.Hunted) _rows.Add(CreateRow(info));

        Layout();
        Refresh();
    }

    private Row CreateRow(VBloodInfo info)
    {
        var rect = UIFactory.CreateRect(info.PrefabName, _body);

        var row = new Row
        {
            Info = info,
            Rect = rect,
            Divider = UIFactory.CreateDivider(rect, 10f, 0f, Width - 20f)
        };

        // Name, status, then the track button at the trailing edge.
        row.Dot = UIFactory.CreateDot(rect, Pad * 2f, (RowHeight - 8f) / 2f, 8f, Theme.Unknown);

        row.Name = UIFactory.CreateText("Name", rect, info.Name, 13f, Theme.Text, TextAlignmentOptions.MidlineLeft);
        // The name starts one row-height in, clear of the dot, and stays 4 pixels short of the
        // status column.
        UIFactory.Place(row.Name.rectTransform, RowHeight, 0f, 146f, RowHeight);

        var statusLeft = RowHeight + 150f;
        // The status runs from its left edge up to 8 pixels before the track button: (400 - 6 - 60
        // - 8) - 176 = 150 wide.
        var statusWidth = ((Width - Pad) - TrackWidth - 8f) - statusLeft;
        row.Status = UIFactory.CreateText("Status", rect, "...", 13f, Theme.Unknown, TextAlignmentOptions.MidlineRight);
        UIFactory.Place(row.Status.rectTransform, statusLeft, 0f, statusWidth, RowHeight);

        row.Track = UIFactory.CreateButton("Track", rect, "Track", 12f, () => VBloodTracker.ToggleTrack(info), Radius, true);
        UIFactory.Place(row.Track.Rect, (Width - Pad) - TrackWidth, 3f, TrackWidth, RowHeight - 6f);

        return row;
    }

    // Size the card to its contents, showing rows only when expanded.
    private void Layout()
    {
        var collapsed = Settings.HudCollapsed;
        _collapseButton.Label.text = collapsed ? "+" : "-";
        _body.gameObject.SetActive(!collapsed);

        // At least one row of height is kept so the empty-list message has room.
        var count = Math.Max(1, _rows.Count);
        _emptyText.gameObject.SetActive(_rows.Count == 0);

        for (var i = 0; i < _rows.Count; i++)
        {
            UIFactory.Place(_rows[i].Rect, 0f, i * RowHeight, Width, RowHeight);

            var divider = _rows[i].Divider;
            // The first row has no divider above it; only the rows between take one.
            divider.gameObject.SetActive(i > 0);
        }

        var bodyTop = Pad + HeaderHeight + 6f;
        var bodyHeight = count * RowHeight;
        UIFactory.Place(_body, 0f, bodyTop, Width, bodyHeight);

        // Collapsed, the card is just the padded header: 6 * 2 + 28 = 40 high.
        var height = collapsed ? Pad * 2f + HeaderHeight : bodyTop + bodyHeight + Pad;
        // Anchoring and pivoting at the top-left makes the card grow and shrink downwards, keeping
        // the header where it was dragged.
        Root.anchorMin = Root.anchorMax = new Vector2(0f, 1f);
        Root.pivot = new Vector2(0f, 1f);
        Root.sizeDelta = new Vector2(Width, height);
    }

    // ---- Refresh -------------------------------------------------------------

    // Update every row's status while the HUD is up.
    public void Refresh()
    {
        if (!Visible) return;

        _headerButton.Label.text = HuntStore.Count > 0 ? $"V Blood Hunt ({HuntStore.Count})" : "V Blood Hunt";

        // The count in the title stays current even while collapsed; the row statuses are skipped
        // because they can't be seen.
        if (Settings.HudCollapsed) return;

        foreach (var row in _rows)
        {
            try
            {
                var (text, colour) = StatusFormat.Describe(VBloodTracker.Get(row.Info), true);
                row.Status.text = text;
                row.Status.color = colour;
                row.Dot.color = colour;
                row.Name.color = VBloodTracker.IsTracked(row.Info) ? Theme.AccentHover : Theme.Text;
                TrackButtonStyle.Apply(row.Track, row.Info);
            }
            catch (Exception ex)
            {
                // One bad row must not stop the rest; each V Blood's fault is logged only once.
                RowErrors.Report(row.Info, ex);
            }
        }
    }

    private sealed class Row
    {
        public VBloodInfo Info;
        public RectTransform Rect;
        public Image Dot;
        public Image Divider;
        public TextMeshProUGUI Name;
        public TextMeshProUGUI Status;
        public UIFactory.ButtonRef Track;
    }
}
