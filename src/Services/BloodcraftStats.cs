using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;

namespace DragUI.Services;

// Bloodcraft pushes its configuration and the player's progression to clients as system chat messages.
// Decoding them here keeps the stat sheet in step with the server.
internal static class BloodcraftStats
{
    public const int BonusBuffGuid = 1774716596;

    // Values from the config message (type 2).
    private static float _prestigeMult;
    private static float _synergyMult;
    private static int _maxLegacy, _maxExpertise;
    private static float[] _weaponCaps;                      // per WeaponStats index
    private static float[] _bloodCaps;                       // per BloodStats index

    // The player's position in the most recent progress push.
    private static int _class;                               // ClassId. 0 = none
    private static Track _legacy, _expertise;

    // Last field of the progress message; -1 when it is missing or not a number.
    private static int _shiftSpell = -1;

    // Synergy sets per server class id, as pushed in the config message.
    private static readonly Dictionary<int, (HashSet<int> weapon, HashSet<int> blood)> _synergies = new();

    /// <summary>
    /// Bonuses need both the config caps and a progress push; either alone is not enough.
    /// </summary>
    public static bool Known => _weaponCaps != null && _expertise != null;
    public static bool ProgressKnown => _expertise != null;

    // 0 when the player has chosen no class.
    public static int ClassId => _class;

    public static int ShiftSpell => _shiftSpell;
    public static bool SynergiesKnown => _weaponCaps != null && _expertise != null;
    public static float SynergyMultiplier => _synergyMult;
    public static bool ConfigKnown => _weaponCaps != null;

    // The synergy set for a class, keyed by server class id: (weapon stat codes, blood stat codes), each 1-based.
    // False until the class is known.
    public static bool TryGetSynergies(int classId, out IReadOnlyCollection<int> weapon, out IReadOnlyCollection<int> blood)
    {
        weapon = blood = Array.Empty<int>();
        if (!_synergies.TryGetValue(classId, out var e)) return false;
        // Null sets surface as empty collections so callers never test for null.
        weapon = (IReadOnlyCollection<int>)e.weapon ?? Array.Empty<int>();
        blood = (IReadOnlyCollection<int>)e.blood ?? Array.Empty<int>();
        return true;
    }

    // Server class id, 1-based in Bloodcraft's own enum order.
    public static bool HasSynergy(bool weapon, int code) =>
        _synergies.TryGetValue(_class, out var e) && (weapon ? e.weapon : e.blood)?.Contains(code) == true;

    // Bloodcraft's class enum, in its own order.
    public static readonly string[] ClassNames =
    {
        "BloodKnight", "DemonHunter", "VampireLord", "ShadowBlade", "ArcaneSorcerer", "DeathMage"
    };

    // Server class index is 1-based in ClassNames order; the name is split into words for display.
    public static string ClassLabel(int classId) =>
        classId >= 1 && classId <= ClassNames.Length ? Regex.Replace(ClassNames[classId - 1], "(?<=[a-z])(?=[A-Z])", " ") : "No class";

    // Message type 1 is progress, message type 2 is config; both arrive as system messages.
    public static void OnServerMessage(ServerChatMessageType type, string message)
    {
        // Cheap checks first, so ordinary chat never reaches the regex; every data message starts
        // with "[".
        if (type != ServerChatMessageType.System || message == null || message.Length < 4 || message[0] != '[') return;
        var match = _message.Match(message);
        if (!match.Success) return;
        try
        {
            string[] fields = match.Groups["body"].Value.Split(',');
            switch (match.Groups["type"].Value)
            {
                case "2": ParseConfig(fields); break;
                case "1": ParseProgress(fields); break;
            }
        }
        catch (Exception e)
        {
            // Parse failures are logged and swallowed so a malformed push never breaks chat
            // handling.
            Core.Diag("Bloodcraft data message not understood: " + e.Message);
        }
    }

    private static void ParseConfig(string[] f)
    {
        int i = 0;
        // Field order is fixed: prestige multiplier, synergy multiplier, one skipped field, max
        // legacy, max expertise, then four skipped fields; caps therefore start at field 9.
        float prestigeMult = F(f[i++]), synergyMult = F(f[i++]); i++;
        int maxLegacy = I(f[i++]), maxExpertise = I(f[i++]); i += 4;
        // Twelve weapon caps, then twelve blood caps, then synergy rows of three fields: class id, weapon codes, blood codes.
        float[] weaponCaps = f.Skip(i).Take(12).Select(F).ToArray();
        float[] bloodCaps = f.Skip(i + 12).Take(12).Select(F).ToArray();
        // A short message leaves the previous config in place rather than storing partial caps.
        if (weaponCaps.Length != 12 || bloodCaps.Length != 12) return;

        // Synergy rows are rebuilt from scratch on every config push, so a class dropped by the
        // server loses its set.
        _synergies.Clear();
        string[] rows = f.Skip(i + 24).ToArray();
        // A trailing row with fewer than three fields is ignored.
        for (int r = 0; r + 2 < rows.Length; r += 3)
            _synergies[I(rows[r])] = (Codes(rows[r + 1]).ToHashSet(), Codes(rows[r + 2]).ToHashSet());

        (_prestigeMult, _synergyMult, _maxLegacy, _maxExpertise, _weaponCaps, _bloodCaps) =
            (prestigeMult, synergyMult, maxLegacy, maxExpertise, weaponCaps, bloodCaps);
        Core.Diag($"Bloodcraft config: prestige x{prestigeMult}, synergy x{synergyMult}, max legacy {maxLegacy}, max expertise {maxExpertise}.");
    }

    private static void ParseProgress(string[] f)
    {
        // Progress fields are positional: class at 3, legacy at 5 to 8, expertise at 10 to 13. A
        // short message throws and is reported by the caller, leaving earlier state partly
        // updated.
        _class = I(f[3]);
        _legacy = new Track { Level = I(f[5]), Prestige = I(f[6]), Type = I(f[7]), Chosen = Codes(f[8]).ToArray() };
        _expertise = new Track { Level = I(f[10]), Prestige = I(f[11]), Type = I(f[12]), Chosen = Codes(f[13]).ToArray() };
        // The last field is read leniently, unlike the others, so a missing or odd value only
        // resets the spell to -1.
        _shiftSpell = int.TryParse(f[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : -1;
        // Set last so consumers see a new stamp only after every track has been replaced.
        ProgressAt = Time.realtimeSinceStartupAsDouble;
    }

    // Every chosen weapon expertise and blood legacy stat as a bonus line.
    public static List<Bonus> CurrentBonuses()
    {
        var b = new List<Bonus>();
        if (!Known) return b;
        string Prestige(Track t) => t.Prestige > 0 ? $" P{t.Prestige}" : string.Empty;
        // An index past the name table shows as "type N" instead of throwing.
        string Name(string[] names, int index) => index >= 0 && index < names.Length ? names[index] : $"type {index}";

        // Each line is cap * (synergy multiplier where the stat is a synergy of the player's class)
        // * (1 + prestige multiplier * prestige) * level / max level.
        _synergies.TryGetValue(_class, out var set);
        string weapon = Name(WeaponTypes, _expertise.Type);
        foreach (int index in _expertise.Chosen)
            if (index >= 1 && index <= 12)
            {
                // Example: cap 10, synergy x1.5, prestige multiplier 0.1 at prestige 2, level 50
                // of 100 gives 10 * 1.5 * 1.2 * 0.5 = 9.
                float value = _weaponCaps[index - 1] * (set.weapon?.Contains(index) == true ? _synergyMult : 1)
                    * (1 + _prestigeMult * _expertise.Prestige) * _expertise.Level / Math.Max(1, _maxExpertise);
                b.Add(new Bonus(WeaponStats[index - 1], value, $"Bloodcraft {weapon} expertise {_expertise.Level}/{_maxExpertise}{Prestige(_expertise)}"));
            }

        string blood = Name(BloodTypes, _legacy.Type);
        foreach (int index in _legacy.Chosen)
            if (index >= 1 && index <= 12)
            {
                float value = _bloodCaps[index - 1] * (set.blood?.Contains(index) == true ? _synergyMult : 1)
                    * (1 + _prestigeMult * _legacy.Prestige) * _legacy.Level / Math.Max(1, _maxLegacy);
                b.Add(new Bonus(BloodStats[index - 1], value, $"Bloodcraft {blood} legacy {_legacy.Level}/{_maxLegacy}{Prestige(_legacy)}"));
            }

        return b;
    }

    /// <summary>
    /// Chosen holds 1-based stat codes into WeaponStats or BloodStats.
    /// </summary>
    private sealed class Track { public int Level, Prestige, Type; public int[] Chosen = Array.Empty<int>(); }

    // Bloodcraft's weapon and blood stats, in the order of codes 1..12.
    private static readonly UnitStatType[] WeaponStats =
        { UnitStatType.MaxHealth, UnitStatType.MovementSpeed, UnitStatType.PrimaryAttackSpeed,
          UnitStatType.PhysicalLifeLeech, UnitStatType.SpellLifeLeech, UnitStatType.PrimaryLifeLeech,
          UnitStatType.PhysicalPower, UnitStatType.SpellPower, UnitStatType.PhysicalCriticalStrikeChance,
          UnitStatType.PhysicalCriticalStrikeDamage, UnitStatType.SpellCriticalStrikeChance, UnitStatType.SpellCriticalStrikeDamage };

    private static readonly UnitStatType[] BloodStats =
        { UnitStatType.HealingReceived, UnitStatType.DamageReduction, UnitStatType.PhysicalResistance,
          UnitStatType.SpellResistance, UnitStatType.ResourceYield, UnitStatType.ReducedBloodDrain,
          UnitStatType.SpellCooldownRecoveryRate, UnitStatType.WeaponCooldownRecoveryRate, UnitStatType.UltimateCooldownRecoveryRate,
          UnitStatType.MinionDamage, UnitStatType.AbilityAttackSpeed, UnitStatType.CorruptionDamageReduction };

    // Display names of the weapon types, by the expertise track's type index.
    private static readonly string[] WeaponTypes =
    {
        "Sword", "Axe", "Mace", "Spear", "Crossbow", "Great Sword", "Slashers", "Pistols",
        "Reaper", "Longbow", "Whip", "Unarmed", "Fishing Pole", "Twin Blades", "Daggers", "Claws"
    };

    private static readonly string[] BloodTypes =
        { "Worker", "Warrior", "Scholar", "Rogue", "Mutant", "V Blood", "Frailed", "Gate Boss",
          "Draculin", "Immortal", "Creature", "Brute", "Corruption" };

    /// <summary>
    /// The optional trailing ";mac..." segment is cut off before the body is split, so the last
    /// field parsed is the one before it; Singleline lets the body span line breaks.
    /// </summary>
    private static readonly Regex _message = new Regex(@"^\[(?<type>\d+)\]:(?<body>.*?)(?:;mac[^;]*)?$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public sealed record Bonus(UnitStatType Stat, float Value, string Source);
    // Changes whenever a progress push lands, so consumers can re-read CurrentBonuses().
    public static double ProgressAt { get; private set; } = double.NegativeInfinity;

    /// <summary>
    /// Codes are packed as two-digit pairs, so "0107" yields 1 and 7; an odd last character is
    /// dropped.
    /// </summary>
    private static IEnumerable<int> Codes(string s) => Enumerable.Range(0, s.Length / 2).Select(i => I(s.Substring(i * 2, 2)));
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

    // Cross-world pastes would otherwise show another server's player.
    public static void OnWorldTeardown()
    {
        (_bloodCaps, _weaponCaps, _expertise, _legacy, _class, _shiftSpell) = (null, null, null, null, 0, -1);
        _synergies.Clear();
        // Reset so consumers treat the next progress push as new.
        ProgressAt = double.NegativeInfinity;
    }
}
