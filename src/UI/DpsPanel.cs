using System.Linq;
using DragUI.Services;
using TMPro;
using UnityEngine;

namespace DragUI.UI;

/// <summary>
/// The DPS meter window: the fight in progress (else the last one) with a line per ability,
/// the earlier fights, and Reset.
/// </summary>
internal sealed class DpsPanel : Window
{
    public override Vector2 SavedPosition { get => Settings.DpsPanelPosition; set => Settings.DpsPanelPosition = value; }

    private const float PanelWidth = 560f;
    private const float RowHeight = 22f;
    private const int Rows = 10;
    private const int HistoryRows = 5;
    private const float HeaderY = 103f;
    private const float RowsTop = HeaderY + 24f;
    /// <summary>
    /// Worked numbers: RowsTop = 103 + 24 = 127 and HistoryTop = 127 + 10 × 22 + 12 = 359, so the
    /// height passed to the base is 359 + 20 + 5 × 22 + 12 = 501.
    /// </summary>
    private const float HistoryTop = RowsTop + Rows * RowHeight + 12f;

    // Ability, damage, share, hits, crits.
    private static readonly float[] ColX = { 14f, 250f, 330f, 400f, 460f };
    /// <summary>
    /// Columns must line up with the headers passed to CreateTable. The last one ends at 460 + 86 =
    /// 546, which leaves the same 14 px margin on the right as on the left of the 560 px panel.
    /// </summary>
    private static readonly float[] ColW = { 230f, 76f, 66f, 56f, 86f };

    private readonly TextMeshProUGUI _summary, _empty;
    private readonly TextMeshProUGUI[][] _cells = new TextMeshProUGUI[Rows][];
    private readonly TextMeshProUGUI[] _history = new TextMeshProUGUI[HistoryRows];
    /// <summary>
    /// Starts at -1 so the first Refresh after creation draws.
    /// </summary>
    private int _drawnVersion = -1;

    public DpsPanel(Transform parent) : base("DpsMeter", parent, "DPS meter", "your damage, per fight", PanelWidth,
        HistoryTop + 20f + HistoryRows * RowHeight + 12f)
    {
        _summary = UIFactory.CreateText("Summary", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        _summary.enableWordWrapping = true;
        // Width - 130 ends the summary at 14 + 430 = 444, clear of the Reset button at 560 - 100 =
        // 460.
        UIFactory.Place(_summary.rectTransform, 14f, 47f, Width - 130f, 48f);
        UIFactory.Place(UIFactory.CreateButton("Reset", Root, "Reset", 12f, DamageMeter.Reset, 12f, true).Rect,
            Width - 100f, ContentTop, 88f, RowHeight);

        CreateTable(new[] { "Ability", "Damage", "Share", "Hits", "Crit" },
            ColX, ColW, HeaderY, RowsTop, RowHeight, _cells);

        var earlier = UIFactory.CreateText("Earlier", Root, "EARLIER FIGHTS", 10f, Theme.TextDim);
        earlier.characterSpacing = 1.5f;
        UIFactory.Place(earlier.rectTransform, 14f, HistoryTop, Width - 28f, 20f);
        for (int r = 0; r < HistoryRows; r++)
        {
            _history[r] = UIFactory.CreateText($"H{r}", Root, string.Empty, 12f, Theme.TextDim);
            UIFactory.Place(_history[r].rectTransform, 14f, HistoryTop + 20f + r * RowHeight, Width - 28f, RowHeight);
        }

        _empty = UIFactory.CreateText("Empty", Root, "Hit something - the fight shows up here.", 12f, Theme.TextDim,
            TextAlignmentOptions.MidlineLeft);
        UIFactory.Place(_empty.rectTransform, 14f, RowsTop, Width - 28f, RowHeight);
    }

    protected override void OnShown()
    {
        // Refresh returns early while hidden, so a panel that has just been shown forgets what it
        // drew and redraws at once.
        _drawnVersion = -1;
        Refresh();
    }

    public override void Refresh()
    {
        if (!Visible) return;
        // Version moves only when a fight starts or ends, so a running fight is redrawn every time.
        if (DamageMeter.Version == _drawnVersion && DamageMeter.Current == null) return;
        _drawnVersion = DamageMeter.Version;

        var fight = DamageMeter.Latest;
        _empty.gameObject.SetActive(fight == null);
        Set(_summary, fight == null ? "No fight yet."
            : $"{(DamageMeter.Current != null ? "Fighting" : "Last fight")}: vs <b>{fight.MainTarget}</b> · {fight.Seconds:0}s · " +
              $"{ExperienceTracker.Format(fight.Damage)} damage · <b>{ExperienceTracker.Format(fight.Dps)} DPS</b>\n" +
              $"{fight.Hits} hits, {fight.Crits} crits");

        // Lines are sorted by damage, highest first. Only the first 10 get a row, and rows past
        // the end of the list are blanked.
        var lines = fight?.Lines.Values.OrderByDescending(l => l.Damage).ToList() ?? [];
        for (int r = 0; r < Rows; r++)
        {
            var cells = _cells[r];
            if (r >= lines.Count) { foreach (var cell in cells) Set(cell, string.Empty); continue; }

            var line = lines[r];
            Set(cells[0], line.Name);
            Set(cells[1], ExperienceTracker.Format(line.Damage));
            // Share of the fight's damage: 250 of 1000 gives "25%". A fight with no damage shows
            // "-" instead of dividing by zero.
            Set(cells[2], fight!.Damage > 0 ? $"{100 * line.Damage / fight.Damage:0}%" : "-");
            Set(cells[3], line.Hits.ToString());
            // No crit figure shows "-", and an estimated one is prefixed with "~".
            Set(cells[4], line.CritPercent is { } crit ? $"{(line.CritEstimated ? "~" : "")}{crit:0}%" : "-");
        }

        // The earlier fights leave out the one shown above.
        var earlier = DamageMeter.History.Where(f => f != fight).ToList();
        for (int r = 0; r < HistoryRows; r++)
        {
            Set(_history[r], r >= earlier.Count ? string.Empty
                : $"{earlier[r].StartedAt:HH:mm}  vs {earlier[r].MainTarget} · {earlier[r].Seconds:0}s · " +
                  $"{ExperienceTracker.Format(earlier[r].Damage)} damage · {ExperienceTracker.Format(earlier[r].Dps)} DPS");
        }
    }

    private static void Set(TextMeshProUGUI label, string text)
    {
        if (label.text != text) label.text = text;
    }
}
