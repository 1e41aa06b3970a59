/*
 * Shows the local character's stats as a scrolling list, one line per stat and one per part behind
 * it, drawn with a fixed pool of text objects built once in the constructor. Refresh rebuilds at
 * most every half second: it calls StatSheet.Build, writes a two-line summary (the state of the
 * BloodcraftStats and PerkshopStats data, plus physical and spell power scaled by a crit factor),
 * then fills pool lines in row order. OnShown may start a PerkshopStats.Sync and clears the
 * throttle so the first Refresh always rebuilds. Lines left unused are blanked, and the scroll
 * content is sized to the lines in use.
 */
using System.Collections.Generic;
using System.Linq;
using DragUI.Services;
using ProjectM;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

// Every stat of the local character with the pieces behind it. The summary on top
// gives the average hit power, crits included.
internal sealed class CharacterPanel : Window
{
    private const float PanelWidth = 560f;
    private const float LineHeight = 20f;
    /// <summary>
    /// Lines are built once and reused; a stat and each of its parts take one line each, and
    /// anything past 220 lines is not shown.
    /// </summary>
    private const int PoolSize = 220;

    private const float SummaryHeight = 58f;
    /// <summary>
    /// The list starts just below the divider drawn at y=105; the summary above it spans y=47 to
    /// 99.
    /// </summary>
    private const float ListTop = 109f;
    private const float FooterHeight = 34f;

    public override Vector2 SavedPosition
    {
        get => Settings.CharacterPanelPosition;
        set => Settings.CharacterPanelPosition = value;
    }

    /// <summary>
    /// One entry per display line: name on the left, value on the right, and a small note column.
    /// Set never changes the note's color, so it keeps the dim color it was created with.
    /// </summary>
    private readonly (TextMeshProUGUI Left, TextMeshProUGUI Right, TextMeshProUGUI Note)[] _pool = new (TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI)[PoolSize];
    private readonly TextMeshProUGUI _summary;
    private readonly UIFactory.ScrollRef _scroll;
    /// <summary>
    /// Real-time timestamp before which Refresh skips rebuilding; setting it to 0 makes the next
    /// Refresh rebuild at once.
    /// </summary>
    private double _nextBuildAt;

    public CharacterPanel(Transform parent)
        : base("Character", parent, "Character", "every stat and where it comes from", PanelWidth, 640f)
    {
        _summary = UIFactory.CreateText("Summary", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.Left);
        _summary.enableWordWrapping = true;
        // The summary stops 150 units short of the right edge to leave room for the refresh button
        // placed at Width - 130.
        UIFactory.Place(_summary.rectTransform, 14f, 47f, Width - 150f, SummaryHeight - 6f);

        var refresh = UIFactory.CreateButton("RefreshPerks", Root, "Refresh perks", 12f, () =>
        {
            PerkshopStats.Sync();
            // Clears the throttle so the next Refresh rebuilds rather than waiting out the half
            // second.
            _nextBuildAt = 0;
        }, 12f);
        UIFactory.Place(refresh.Rect, Width - 130, ContentTop, 118f, 24f);

        UIFactory.CreateDivider(Root, 12f, 105f, Width - 24f);

        _scroll = UIFactory.CreateScrollView("Stats", Root, 8f);
        UIFactory.Fill(_scroll.Scroll.GetComponent<RectTransform>(), 5f, ListTop, 8f, FooterHeight);
        for (var i = 0; i < PoolSize; i++)
        {
            var left = UIFactory.CreateText($"L{i}", _scroll.Content, string.Empty, 13f, Theme.Text, TextAlignmentOptions.Left);
            var right = UIFactory.CreateText($"R{i}", _scroll.Content, string.Empty, 13f, Theme.Text, TextAlignmentOptions.Right);
            var note = UIFactory.CreateText($"N{i}", _scroll.Content, string.Empty, 11f, Theme.TextDim, TextAlignmentOptions.Right);
            UIFactory.Place(left.rectTransform, 10f, i * LineHeight, 330f, LineHeight);
            UIFactory.Place(right.rectTransform, 340f, i * LineHeight, 90f, LineHeight);
            UIFactory.Place(note.rectTransform, 432f, i * LineHeight, 92f, LineHeight);
            _pool[i] = (left, right, note);
        }

        var footer = UIFactory.CreateText("Footer", Root,
            "Values are what your client knows, with Bloodcraft's expertise/legacy bonuses (from the data it sends Eclipse) and PerkShop stat perks (.perk status) added. "
            + "Changes a server makes without telling the client don't show here - the DPS meter measures the real result.",
            11f, Theme.TextDim, TextAlignmentOptions.Left);
        footer.enableWordWrapping = true;
        // The footer takes the bottom 34 units, the same height kept free below the scroll view by
        // Fill.
        UIFactory.Place(footer.rectTransform, 14f, Height - FooterHeight, Width - 28f, FooterHeight - 4f);
    }

    protected override void OnShown()
    {
        // Syncs when the perk state is still Unknown, or when it is Present and the last sync was
        // over 180 seconds of real time ago; an Absent state is not checked again here.
        if (PerkshopStats.Status == PerkshopStats.State.Unknown
            || (PerkshopStats.Status == PerkshopStats.State.Present && Time.realtimeSinceStartupAsDouble - PerkshopStats.LastSyncAt > 180))
        {
            PerkshopStats.Sync();
        }
        // Reset before calling Refresh so the throttle cannot skip the build when the panel opens.
        _nextBuildAt = 0;
        Refresh();
    }

    public override void Refresh()
    {
        // A hidden panel does no work.
        if (!Visible)
        {
            return;
        }
        var now = Time.realtimeSinceStartupAsDouble;
        if (now < _nextBuildAt)
        {
            return;
        }
        // The next build is allowed half a second from now, whether or not this one succeeds.
        _nextBuildAt = now + 0.5;

        List<StatSheet.Row> rows;
        try
        {
            // A failure shows a short message in the summary and logs the exception; the list
            // keeps the lines from the last good build.
            rows = StatSheet.Build();
        }
        catch (System.Exception e)
        {
            _summary.text = "Couldn't read your stats (see the log).";
            Core.Log.LogError($"Character sheet failed: {e}");
            return;
        }
        // A null result leaves the panel as it was; the throttle has already moved on, so another
        // try comes after half a second.
        if (rows == null)
        {
            return;
        }

        // A stat missing from the rows counts as 0, so its hit power shows as 0.
        var physicalPower = rows.FirstOrDefault(r => r.Stat == UnitStatType.PhysicalPower)?.Total ?? 0f;
        var spellPower = rows.FirstOrDefault(r => r.Stat == UnitStatType.SpellPower)?.Total ?? 0f;
        // CritFactor scales power for crits; for example physical power 100 with a factor of 1.25
        // shows as "physical 125 (x1.25)".
        var physFactor = StatSheet.CritFactor(rows, UnitStatType.PhysicalCriticalStrikeChance, UnitStatType.PhysicalCriticalStrikeDamage);
        var spellFactor = StatSheet.CritFactor(rows, UnitStatType.SpellCriticalStrikeChance, UnitStatType.SpellCriticalStrikeDamage);

        var bloodNote = BloodcraftStats.Known ? "<color=#78D478>Bloodcraft bonuses: included</color>" : "<color=#EBBA52>Bloodcraft bonuses: waiting for its data (needs Eclipse; arrives every few seconds)</color>";
        // Any state other than Present or Absent shows as still checking.
        var perkNote = PerkshopStats.Status switch
        {
            PerkshopStats.State.Present => $"<color=#78D478>PerkShop: {PerkshopStats.Perks.Count} stat perk(s) included</color>",
            PerkshopStats.State.Absent => "PerkShop: not on this server",
            _ => "<color=#EBBA52>PerkShop: checking...</color>",
        };
        _summary.text = $"{bloodNote} · {perkNote}\n"
            + $"Average hit power incl. crits ≈ physical {physicalPower * physFactor:0.#} (x{physFactor:0.##}) · spell {spellPower * spellFactor:0.#} (x{spellFactor:0.##})";

        var line = 0;
        foreach (var row in rows)
        {
            if (line >= PoolSize)
            {
                break;
            }
            // The row's Total is used when present; otherwise, with parts, only parts of type Add
            // or (ModificationType)6 are summed and other types are left out, e.g. Add 10 and Add
            // 5 give 15; with neither, the value shows as "-".
            var sum = row.Total ?? (row.Parts.Count > 0
                ? row.Parts.Where(p => p.Type is ModificationType.Add or (ModificationType)6).Sum(p => p.Value)
                : (float?)null);
            // The note shows the game's own value when it differs from Total by more than 0.0005,
            // stays blank when they match or Total is missing, and reads "sum of parts" when the
            // client has no value.
            var check = row.ClientValue.HasValue && row.Total.HasValue && System.Math.Abs(row.ClientValue.Value - row.Total.Value) > 0.0005f
                ? "game: " + StatSheet.FormatValue(row.Format, row.ClientValue.Value, false)
                : row.ClientValue.HasValue ? string.Empty : "sum of parts";

            Set(line++,
                "<b>" + row.Name + "</b>",
                sum.HasValue ? StatSheet.FormatValue(row.Format, sum.Value, false) : "-",
                check,
                Theme.Text);
            // Parts are indented under their stat; both loops check the pool size, so a stat's
            // parts can be cut off partway.
            foreach (var part in row.Parts)
            {
                if (line >= PoolSize)
                {
                    break;
                }
                // Sources starting with "Bloodcraft" use the accent hover color, "Base / unlisted"
                // uses the Unknown color, and all others are dim.
                var color = part.Source.StartsWith("Bloodcraft") ? Theme.AccentHover
                    : part.Source == "Base / unlisted" ? Theme.Unknown : Theme.TextDim;
                Set(line++, "     " + part.Source, StatSheet.FormatPart(row.Format, part), string.Empty, color);
            }
        }
        // Blanks lines left over from an earlier, longer build.
        for (var i = line; i < PoolSize; i++)
        {
            Set(i, string.Empty, string.Empty, string.Empty, Theme.Text);
        }
        // Content height follows the lines used, e.g. 30 lines give 30 * 20 + 4 = 604.
        _scroll.Content.sizeDelta = new Vector2(0f, line * LineHeight + 4f);
    }

    private void Set(int i, string left, string right, string note, Color color)
    {
        var parts = _pool[i];
        // Text is assigned only when it differs, to avoid re-setting unchanged labels; the left
        // and right colors are always set.
        if (parts.Left.text != left)
        {
            parts.Left.text = left;
        }
        if (parts.Right.text != right)
        {
            parts.Right.text = right;
        }
        if (parts.Note.text != note)
        {
            parts.Note.text = note;
        }
        parts.Left.color = color;
        parts.Right.color = color;
    }
}
