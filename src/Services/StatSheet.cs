/*
 * Builds an itemized stat sheet for the local character by pairing the values the client reads
 * from its own components with the stat modifier entries found on its active buffs. Build first
 * reads one client value per table row, then walks the buffs. For the buffs of two known bonus
 * carriers it sums the Type 3/6 entries instead of listing them. It swaps those sums out of the
 * client value for the carriers' listed bonuses, and then adds a "Base / unlisted" part to cover
 * any remaining gap. FormatValue and FormatPart turn the rows and parts into text, and CritFactor
 * reads the crit chance and crit damage totals from the rows that Build returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using DragUI.Data;
using ProjectM;
using ProjectM.Shared;

namespace DragUI.Services;

/// <summary>
/// Combines the client's own totals with the server's per-source buff deltas to
/// build an itemized character sheet.
/// </summary>
internal static class StatSheet
{
    /// <summary>
    /// FormatValue uses this to pick the rendering: Percent multiplies by 100 and adds "%", Speed
    /// shows up to two decimals, and Flat shows up to one.
    /// </summary>
    public enum Format { Flat, Percent, Speed }

    /// <summary>One source's effect on a stat: its value and how it is applied.</summary>
    public sealed record Part(string Source, float Value, ModificationType Type);

    /// <summary>
    /// One displayed stat line, created by Build for each entry of the Stats table.
    /// </summary>
    public sealed class Row
    {
        public UnitStatType Stat;
        public string Name;
        public Format Format;
        /// <summary>The client's folded total, null when that component isn't present or the stat has no client reader.</summary>
        public float? ClientValue;
        /// <summary>ClientValue less the observed server Type-3/6 values plus the listed bonuses, or null when there is no client value.</summary>
        public float? Total;
        /// <summary>
        /// Build appends buff parts first and listed bonuses after them, and may insert the "Base /
        /// unlisted" part at index 0.
        /// </summary>
        public readonly List<Part> Parts = new();
    }

    /// <summary>The stat rows, in display order. Each delegate reads one component of the local character, or is null.</summary>
    private static readonly (UnitStatType Stat, string Name, Format Format, Func<Entity, float?> Client)[] Stats =
    {
        (UnitStatType.PhysicalPower,     "Physical Power",        Format.Flat,    c => Unit(c, u => u.PhysicalPower._Value)),
        (UnitStatType.SpellPower,        "Spell Power",           Format.Flat,    c => Unit(c, u => u.SpellPower._Value)),
        (UnitStatType.WeaponSkillPower,  "Weapon Skill Power",    Format.Percent, c => Vsa(c, v => v.WeaponSkillPower._Value)),
        (UnitStatType.PhysicalCriticalStrikeChance, "Physical Crit Chance", Format.Percent, c => Vsa(c, v => v.PhysicalCriticalStrikeChance._Value)),
        (UnitStatType.PhysicalCriticalStrikeDamage, "Physical Crit Damage", Format.Percent, c => Vsa(c, v => v.PhysicalCriticalStrikeDamage._Value)),
        (UnitStatType.SpellCriticalStrikeChance,    "Spell Crit Chance",    Format.Percent, c => Vsa(c, v => v.SpellCriticalStrikeChance._Value)),
        (UnitStatType.SpellCriticalStrikeDamage,    "Spell Crit Damage",    Format.Percent, c => Vsa(c, v => v.SpellCriticalStrikeDamage._Value)),
        (UnitStatType.PrimaryAttackSpeed,"Primary Attack Speed",  Format.Percent, c => Bar(c, b => b.PrimaryAttackSpeed._Value)),
        (UnitStatType.AbilityAttackSpeed,"Ability Attack Speed",  Format.Percent, c => Bar(c, b => b.AbilityAttackSpeed._Value)),
        (UnitStatType.WeaponCooldownRecoveryRate,"Weapon Cooldown Rate", Format.Percent, c => Bar(c, b => b.WeaponCooldownRecoveryRate._Value)),
        (UnitStatType.SpellCooldownRecoveryRate,"Spell Cooldown Rate",   Format.Percent, c => Bar(c, b => b.SpellCooldownRecoveryRate._Value)),
        (UnitStatType.UltimateCooldownRecoveryRate,"Ultimate Cooldown Rate",Format.Percent, c => Bar(c, b => b.UltimateCooldownRecoveryRate._Value)),
        (UnitStatType.CooldownRecoveryRate,"Cooldown Rate (all)", Format.Percent, c => Bar(c, b => b.CooldownRecoveryRate._Value)),
        (UnitStatType.PhysicalLifeLeech, "Physical Life Leech",   Format.Percent, c => Leech(c, l => l.PhysicalLifeLeechFactor._Value)),
        (UnitStatType.SpellLifeLeech,    "Spell Life Leech",      Format.Percent, c => Leech(c, l => l.SpellLifeLeechFactor._Value)),
        (UnitStatType.PrimaryLifeLeech,  "Primary Life Leech",    Format.Percent, c => Leech(c, l => l.PrimaryLeechFactor._Value)),
        (UnitStatType.MinionDamage,      "Minion Damage",         Format.Percent, null),
        (UnitStatType.DamageVsVBloods,   "Damage vs V Bloods",    Format.Percent, null),
        (UnitStatType.DamageVsUndeads,   "Damage vs Undead",      Format.Percent, null),
        (UnitStatType.DamageVsHumans,    "Damage vs Humans",      Format.Percent, null),
        (UnitStatType.DamageVsBeasts,    "Damage vs Beasts",      Format.Percent, null),
        (UnitStatType.DamageVsDemons,    "Damage vs Demons",      Format.Percent, null),
        (UnitStatType.DamageVsMechanical,"Damage vs Mechanical",  Format.Percent, null),
        (UnitStatType.DamageVsVampires,  "Damage vs Vampires",    Format.Percent, null),
        (UnitStatType.MaxHealth,         "Max Health",            Format.Flat,    c => c.Has<Health>() ? c.Read<Health>().MaxHealth._Value : (float?)null),
        (UnitStatType.PhysicalResistance,"Physical Resistance",   Format.Percent, c => Unit(c, u => u.PhysicalResistance._Value)),
        (UnitStatType.SpellResistance,   "Spell Resistance",      Format.Percent, c => Unit(c, u => u.SpellResistance._Value)),
        (UnitStatType.DamageReduction,   "Damage Reduction",      Format.Percent, c => Unit(c, u => u.DamageReduction._Value)),
        (UnitStatType.HealingReceived,   "Healing Received",      Format.Percent, c => Unit(c, u => u.HealingReceived._Value)),
        (UnitStatType.CorruptionDamageReduction,"Corruption Dmg Reduction", Format.Percent, c => Unit(c, u => u.CorruptionDamageReduction._Value)),
        (UnitStatType.MovementSpeed,     "Movement Speed",        Format.Speed,   c => c.Has<Movement>() ? c.Read<Movement>().Speed._Value : (float?)null),
        (UnitStatType.ReducedBloodDrain, "Reduced Blood Drain",   Format.Percent, c => Unit(c, u => u.ReducedBloodDrain._Value)),
        (UnitStatType.ResourceYield,     "Resource Yield",        Format.Percent, c => Vsa(c, v => v.ResourceYieldModifier._Value)),
    };

    /// <summary>
    /// Each of these readers returns null when the character lacks the component, so that stat's
    /// ClientValue stays null, its Total stays null, and Build skips it when reconciling.
    /// </summary>
    private static float? Unit(Entity c, Func<UnitStats, float> get) => c.Has<UnitStats>() ? get(c.Read<UnitStats>()) : (float?)null;
    private static float? Vsa(Entity c, Func<VampireSpecificAttributes, float> get) => c.Has<VampireSpecificAttributes>() ? get(c.Read<VampireSpecificAttributes>()) : (float?)null;
    private static float? Bar(Entity c, Func<AbilityBar_Shared, float> get) => c.Has<AbilityBar_Shared>() ? get(c.Read<AbilityBar_Shared>()) : (float?)null;
    private static float? Leech(Entity c, Func<LifeLeech, float> get) => c.Has<LifeLeech>() ? get(c.Read<LifeLeech>()) : (float?)null;

    /// <summary>
    /// Walks every active buff with a ModifyUnitStatBuff_DOTS buffer, lists its
    /// per-stat entries, then reconciles the client's folded value.
    /// </summary>
    public static List<Row> Build()
    {
        var c = Core.LocalCharacter;
        // With no local character the result is null rather than an empty list, so CritFactor
        // cannot take it unchecked.
        if (c == Entity.Null) return null;
        var em = Core.EntityManager;

        // Stats lists each stat once, so this map holds exactly one row per table entry, and
        // modifier entries for stats outside the table have no row to land in.
        var rows = new Dictionary<UnitStatType, Row>();
        foreach (var (stat, name, format, client) in Stats)
        {
            float? clientValue = null;
            // A throwing reader leaves the value null, just as a null delegate does, so one bad
            // component read cannot abort the whole sheet.
            try { clientValue = client?.Invoke(c); } catch { }
            rows[stat] = new Row { Stat = stat, Name = name, Format = format, ClientValue = clientValue };
        }

        // Bonus sources known from the server: their buffs' Type-3/6 entries are
        // observed per stat, and their listed bonuses go in as parts.
        var serverObs = new Dictionary<int, Dictionary<UnitStatType, float>>();
        var bonusRows = new List<(int FromBuff, UnitStatType Stat, float Add, string Source)>();
        if (BloodcraftStats.Known)
        {
            // Registering an observation map under the carrier's prefab hash sends that buff's
            // entries into the summing branch of the buff loop instead of into parts.
            serverObs[BloodcraftStats.BonusBuffGuid] = new Dictionary<UnitStatType, float>();
            bonusRows.AddRange(BloodcraftStats.CurrentBonuses()
                .Select(b => (BloodcraftStats.BonusBuffGuid, b.Stat, b.Value, b.Source)));
        }
        if (PerkshopStats.Status == PerkshopStats.State.Present)
        {
            serverObs[PerkshopStats.CarrierBuffGuid] = new Dictionary<UnitStatType, float>();
            bonusRows.AddRange(PerkshopStats.Perks
                .Select(p => (PerkshopStats.CarrierBuffGuid, p.Stat, p.Value, p.Source)));
        }
        // If there is no buff buffer, rows still get their client values and the listed bonuses,
        // but no buff parts.
        if (em.HasBuffer<BuffBuffer>(c))
        {
            var buffs = em.GetBuffer<BuffBuffer>(c, true);
            for (int i = 0; i < buffs.Length; i++)
            {
                var be = buffs[i].Entity;
                // Null or destroyed buff entities are skipped before any of their buffers are
                // read.
                if (be == Entity.Null || !em.Exists(be)) continue;
                if (!em.HasBuffer<ModifyUnitStatBuff_DOTS>(be)) continue;
                // The buff's prefab hash is used both to match the carrier maps and, through
                // PrefabNames.Pretty, as the part's label.
                var from = buffs[i].PrefabGuid.GuidHash;
                // Stacks are floored at 1, so a reported 0 still counts as a single application.
                int stacks = em.HasComponent<Buff>(be)
                    ? Math.Max(1, (int)em.GetComponentData<Buff>(be).Stacks) : 1;
                var mods = em.GetBuffer<ModifyUnitStatBuff_DOTS>(be, true);
                foreach (var m in mods)
                {
                    // Entries for stats the table does not list are ignored.
                    if (!rows.TryGetValue(m.StatType, out var row)) continue;
                    // NaN or infinite values are dropped so they cannot poison the sums below.
                    if (!float.IsFinite(m.Value)) continue;
                    // Example: Value 0.05, ValueByStacks 0.02 and 3 stacks give 0.05 + 0.02 × 2 =
                    // 0.09, while without IncreaseByStacks the result is just 0.05.
                    var increase = m.IncreaseByStacks ? m.Value + m.ValueByStacks * (stacks - 1) : m.Value;
                    // A carrier buff's entries are only summed per stat, and entries of other
                    // types from such a buff are neither summed nor listed. Any other buff adds a
                    // non-zero entry as a part, labelled with a suffix such as " x3" when it has
                    // more than one stack.
                    if (serverObs.TryGetValue(from, out var obs))
                    {
                        if (m.ModificationType is (ModificationType)3 or (ModificationType)6)
                            obs[m.StatType] = obs.GetValueOrDefault(m.StatType) + increase;
                    }
                    else if (increase != 0f)
                        row.Parts.Add(new Part($"{PrefabNames.Pretty(from)}{(stacks > 1 ? $" x{stacks}" : "")}", increase, m.ModificationType));
                }
            }
        }

        // Rows without a client value keep a null Total, which the two passes below skip.
        foreach (var r in rows.Values) r.Total = r.ClientValue;

        // Listed bonuses go in as their own parts.
        foreach (var (_, stat, add, source) in bonusRows)
            if (rows.TryGetValue(stat, out var bonusRow))
                bonusRow.Parts.Add(new Part(source, add, (ModificationType)3));

        // Replace the observed server values folded into the client total with the listed bonuses.
        foreach (var row in rows.Values)
        {
            if (row.ClientValue is not float clientValue) continue;
            // The observed sums from every carrier are added together for this stat, and a stat
            // with no observations contributes 0.
            float foldedSum = serverObs.Values.Sum(h => h.GetValueOrDefault(row.Stat));
            float bonusSum = bonusRows.Where(r => r.Stat == row.Stat).Sum(r => r.Add);
            // Example: client 0.30, observed carrier values 0.10 and listed bonuses 0.08 give 0.30
            // − 0.10 + 0.08 = 0.28.
            row.Total = clientValue - foldedSum + bonusSum;
        }

        // Reconcile: the gap = total − Σ additive parts, inserted as one line when every part is additive.
        foreach (var row in rows.Values)
        {
            if (row.Total is not float total) continue;
            // The listed bonuses were added as Type 3, so they count toward this sum.
            float partSum = row.Parts.Where(p => p.Type is (ModificationType)3 or (ModificationType)6).Sum(p => p.Value);
            float gap = total - partSum;
            // Any multiply, set, min or max part means a plain difference would not describe the
            // total, so no gap line is added. Example: a total of 0.28 with parts 0.08 and 0.15
            // gives a gap of 0.05, which goes first in the list, while gaps of 0.0005 or less are
            // treated as rounding.
            if (Math.Abs(gap) > 0.0005f && row.Parts.All(p => p.Type is (ModificationType)3 or (ModificationType)6))
                row.Parts.Insert(0, new Part("Base / unlisted", gap, (ModificationType)3));
        }

        // Rows come back in table order. A row is dropped when it has no parts and its Total is
        // null or zero, since GetValueOrDefault turns null into 0.
        return Stats.Select(s => rows[s.Stat]).Where(r => r.Total.GetValueOrDefault() != 0f || r.Parts.Count > 0).ToList();
    }

    /// <summary>
    /// Only positive values get a "+", negatives keep their own minus, and zero is unsigned. For
    /// example, Percent 0.1234 renders as "12.3%" and Flat 12.46 as "12.5".
    /// </summary>
    public static string FormatValue(Format format, float value, bool signed = false)
    {
        string s = signed && value > 0 ? "+" : "";
        return format switch
        {
            Format.Percent => $"{s}{value * 100f:0.#}%",
            Format.Speed   => $"{s}{value:0.##}",
            _              => $"{s}{value:0.#}",
        };
    }

    /// <summary>
    /// One tooltip line for a single source: a multiplier renders as "x1.05",
    /// the Set/Min/Max parts in their assigned/floor/cap forms, the rest signed.
    /// </summary>
    public static string FormatPart(Format format, Part part) => part.Type switch
    {
        ModificationType.Multiply    => $"x{part.Value:0.###}",
        (ModificationType)5          => $"x base {FormatValue(format, part.Value, signed: true)}",
        ModificationType.Set         => $"= {FormatValue(format, part.Value)}",
        ModificationType.Min         => $"min {FormatValue(format, part.Value)}",
        ModificationType.Max         => $"max {FormatValue(format, part.Value)}",
        _                            => FormatValue(format, part.Value, signed: true),
    };

    /// <summary>
    /// Expected-damage multiplier of critical strikes given their chance and
    /// damage rows: 1 + clamp(chance, 0, 1) × max(0, damage − 1).
    /// </summary>
    public static float CritFactor(List<Row> rows, UnitStatType chance, UnitStatType damage)
    {
        // A missing row or a null Total counts as 0, which makes the factor 1.
        float c = rows.FirstOrDefault(r => r.Stat == chance)?.Total ?? 0f;
        float d = rows.FirstOrDefault(r => r.Stat == damage)?.Total ?? 0f;
        // Example: chance 0.25 and damage 1.5 give 1 + 0.25 × 0.5 = 1.125. A chance above 1 is
        // clamped to 1, and damage below 1 adds nothing.
        return 1f + Math.Clamp(c, 0f, 1f) * Math.Max(0f, d - 1f);
    }
}
