using System.Linq;
using DragUI.Services;
using TMPro;
using UnityEngine;

namespace DragUI.UI;

/// <summary>
/// The cooldown panel (the cooldown tester's tool window): every skill the player's been using -
/// its base cooldown, what the game applied, how long it actually took until it was ready again,
/// and the bonus that measurement implies, compared against the client's own cooldown stats.
/// </summary>
internal sealed class CooldownPanel : Window
{
    public override Vector2 SavedPosition { get => Settings.CooldownPanelPosition; set => Settings.CooldownPanelPosition = value; }

    private const float PanelWidth = 720f;
    private const float RowHeight = 24f;
    private const int Rows = 12;
    /// <summary>
    /// Rows start below the summary strip, which spans 47 to 95.
    /// </summary>
    private const float HeaderY = 103f;
    private const float RowsTop = HeaderY + 24f;    // header row (20) + the divider under it
    /// <summary>
    /// The footer is placed from the window's bottom up, so it lives on whatever height the base
    /// Window applies.
    /// </summary>
    private const float FooterHeight = 46f;         // gap (4) + the footer text's own 42 px height

    // Ability, type, base, game, last, avg (n), remaining, as rate, as reduct.
    private static readonly float[] ColX = { 14f, 186f, 238f, 296f, 354f, 414f, 494f, 556f, 636f };
    /// <summary>
    /// Each column's X plus its W ends at or before the next column's X; the last column ends at
    /// 706, 14 px inside PanelWidth.
    /// </summary>
    private static readonly float[] ColW = { 168f, 50f, 54f, 54f, 56f, 76f, 58f, 76f, 70f };

    private readonly TextMeshProUGUI _summary, _empty;
    private readonly TextMeshProUGUI[][] _cells = new TextMeshProUGUI[Rows][];

    public CooldownPanel(Transform parent) : base("Cooldowns", parent, "Cooldown tester", "use a skill, see its real cooldown", PanelWidth,
        469f)
    {
        // The top strip: the client's stats summary plus a Reset button.
        _summary = UIFactory.CreateText("Summary", Root, string.Empty, 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        _summary.enableWordWrapping = true;
        UIFactory.Place(_summary.rectTransform, 14f, 47f, Width - 130f, 48f);
        UIFactory.Place(UIFactory.CreateButton("Reset", Root, "Reset", 12f, Services.CooldownTester.Reset, 12f, true).Rect,
            Width - 100f, ContentTop, 88f, RowHeight);

        // The header row, then `Rows` fixed rows, filled by Refresh(); empty cells show when fewer skills have been used.
        CreateTable(new[] { "Ability", "Type", "Base", "Game", "Last", "Avg (n)", "Left", "As rate", "As reduct." },
            ColX, ColW, HeaderY, RowsTop, RowHeight, _cells);

        _empty = UIFactory.CreateText("Empty", Root, "Use a weapon skill or spell - it shows up here, " +
            "and its cooldown is timed until it's ready again.", 12f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        UIFactory.Place(_empty.rectTransform, 14f, RowsTop, Width - 28f, RowHeight);

        var footer = UIFactory.CreateText("Footer", Root,
            "Base = the skill's unmodified cooldown. Game = what the game applied. Last/Avg = " +
            "measured until ready. As rate / As reduct. = the bonus that measurement implies if the " +
            "stat works as base ÷ (1 + bonus) or base × (1 − bonus). Green = more than your client's stat " +
            "shows (bonuses beyond the cap, applied by the server).", 11f, Theme.TextDim, TextAlignmentOptions.MidlineLeft);
        footer.enableWordWrapping = true;
        UIFactory.Place(footer.rectTransform, 14f, Height - FooterHeight, Width - 28f, FooterHeight - 4f);
    }

    public override void Refresh()
    {
        // A hidden panel skips the rebuild, so no text work happens while it is closed.
        if (!Visible) return;

        var rates = CooldownTester.ClientRates();
        _summary.text = $"Your client's cooldown stats:  weapon <b>{rates.Weapon * 100f:0.#}%</b> · spell <b>{rates.Spell * 100f:0.#}%</b> · " +
            $"ultimate {rates.Ultimate * 100f:0.#}% · all {rates.All * 100f:0.#}%\n" +
            "Compare a skill's implied bonus with its stat: the closer column is how the stat works.";

        var abilities = CooldownTester.Abilities.ToList();
        _empty.gameObject.SetActive(abilities.Count == 0);
        for (int r = 0; r < Rows; r++)
        {
            var cells = _cells[r];
            // Rows past the ability count are blanked, and abilities beyond Rows are not shown.
            if (r >= abilities.Count) { foreach (var cell in cells) cell.text = string.Empty; continue; }

            var a = abilities[r];
            // The client's stat that applies to this ability's kind (none for other kinds).
            float stat = a.Kind switch { CooldownTester.Kind.Weapon => rates.Weapon, CooldownTester.Kind.Spell => rates.Spell, _ => float.NaN };
            float? avg = a.AverageMeasured;
            double left = CooldownTester.Remaining(a);
            cells[0].text = a.Name;
            cells[1].text = a.Kind.ToString().ToLowerInvariant();
            cells[2].text = Seconds(a.BaseCooldown);
            cells[3].text = Seconds(a.GameCooldown);
            // A trailing asterisk is shown when the ability's Adjusted flag is set.
            cells[4].text = a.LastMeasured is { } last ? Seconds(last) + (a.Adjusted ? "*" : "") : "-";
            cells[5].text = avg is { } av ? $"{Seconds(av)} ({a.Samples.Count})" : "-";
            cells[6].text = a.Running ? $"{left:0.0}s" : "ready";
            cells[6].color = a.Running ? Theme.Respawning : Theme.Alive;

            // Positive = implied reduction, negative = implied extra cooldown.
            if (avg is { } m && m > 0f && a.BaseCooldown > 0f)
            {
                // E.g. base 10 s measured at 8 s gives 10/8 - 1 = 25%.
                float implied = a.BaseCooldown / m - 1f;     // as an inverse-scaling multiplier
                // The same 10 s measured at 8 s gives 1 - 8/10 = 20%, so the two columns differ
                // for one measurement.
                float reduct = 1f - m / a.BaseCooldown;      // as a direct (multiplicative) reduction
                cells[7].text = $"{implied * 100f:0.#}%";
                cells[8].text = $"{reduct * 100f:0.#}%";
                cells[7].color = Highlight(implied, stat);
                cells[8].color = Highlight(reduct, stat);
                continue;
            }
            cells[7].text = cells[8].text = "-";
            cells[7].color = cells[8].color = Theme.TextDim;
        }
    }

    private static Color Highlight(float implied, float stat) =>
        !float.IsNaN(stat) && implied > stat + 0.02f ? Theme.Alive : Theme.Text;

    /// <summary>
    /// Zero or negative durations show "-" rather than "0.00s".
    /// </summary>
    private static string Seconds(float s) => s > 0f ? $"{s:0.00}s" : "-";
}
