using DragUI.Data;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace DragUI.Services;

internal static class DamageMeter
{
    public static Fight? Current { get; private set; }
    public static IReadOnlyList<Fight> History => _history;

    /// <summary>The fight on screen: the one in progress, else the last one there was.</summary>
    public static Fight? Latest => Current ?? (_history.Count > 0 ? _history[0] : null);

    /// <summary>Bumped on every change so the panel only redraws then.</summary>
    public static int Version { get; private set; }

    private const int MaxHistory = 10;
    private const double SeenForgetSeconds = 15.0;

    // The number types V Rising sends, by what they are.
    private static readonly int TypeDamage = 1185773513;
    private static readonly int TypeDamageDone = 781573820;
    private static readonly int TypeDamageDoneWeak = -403787477;
    private static readonly int TypeCrit = 71612833;

    private static readonly HashSet<int> _damageTypes = new() { TypeDamage, TypeDamageDone, TypeDamageDoneWeak, TypeCrit };

    private static EntityQuery _query;
    private static World? _queryWorld;
    private static readonly Dictionary<long, double> _seen = new();
    private static double _nextForgetAt;
    private static readonly List<Fight> _history = new();
    private static readonly HashSet<int> _loggedTypes = new();

    public static void Reset()
    {
        Current = null;
        _history.Clear();
        Version++;
    }

    public static void Tick()
    {
        double now = Time.realtimeSinceStartupAsDouble;

        // A fight ends once no counted hit has landed for DpsFightTimeoutSeconds; it is checked
        // before new numbers, so a hit after a long pause opens a new fight.
        if (Current != null && (now - Current.End) > Settings.DpsFightTimeoutSeconds)
            EndFight();

        // Weak hits are judged at most every JudgeEverySeconds while the fight has new ones.
        if (Current is { Dirty: true } && (now - _judgedAt) >= JudgeEverySeconds)
        {
            _judgedAt = now;
            JudgeWeakHits(Current, now);
        }

        Entity character = Core.LocalCharacter;
        if (character == Entity.Null) return;

        // Recent casts name the hits that carry no source object.
        CastTracker.Tick(character);

        // The query belongs to one world; it is rebuilt whenever the client world changes, as
        // after a reconnect.
        if (!ReferenceEquals(_queryWorld, Core.Client))
        {
            _query = Core.BuildQuery(new Il2CppSystem.Type[] { Il2CppInterop.Runtime.Il2CppType.Of<ScrollingCombatTextMessage>() });
            _queryWorld = Core.Client;
        }

        using NativeArray<Entity> entities = _query.ToEntityArray(Allocator.Temp);

        foreach (Entity entity in entities)
        {
            // Entity index and version packed into one key, so a slot reused by a later message
            // counts as new.
            long key = ((long)entity.Index << 32) | (uint)entity.Version;
            // A message stays on screen for several frames; without this each number would be
            // counted once per tick.
            if (_seen.ContainsKey(key)) continue;
            _seen[key] = now;

            // One bad message is logged and skipped so the rest of the frame is still counted.
            try { Count(entity.Read<ScrollingCombatTextMessage>(), character, now); }
            catch (Exception ex) { Core.Diag("DPS: skipped a damage number: " + ex.Message); }
        }

        if (now >= _nextForgetAt)
        {
            // The sweep runs at most every five seconds rather than every tick.
            _nextForgetAt = now + 5;
            // Keys are kept SeenForgetSeconds after first sight, far longer than a number lingers,
            // then dropped so the set does not grow.
            foreach (var key in _seen.Where(kv => (now - kv.Value) > SeenForgetSeconds).Select(kv => kv.Key).ToList())
                _seen.Remove(key);
        }
    }

    private static void Count(ScrollingCombatTextMessage sct, Entity character, double now)
    {
        // Zero, negative, NaN and infinite values are dropped before they can poison the totals.
        if (sct.Value <= 0f || float.IsNaN(sct.Value) || float.IsInfinity(sct.Value)) return;

        Entity source = sct.Source.GetSyncedEntityOrNull();
        Entity target = sct.Target.GetSyncedEntityOrNull();

        // Numbers on yourself are not what you deal out.
        if (target == character) return;
        // Destructible objects and structures would flood the numbers with things that are not DPS.
        if (!IsCreature(target)) return;

        string who;
        if (source == character)
        {
            // Named by the object that dealt it; without one, by what was being cast just then.
            who = sct.SourceObjectType.GuidHash != 0
                ? Data.PrefabNames.Pretty(sct.SourceObjectType.GuidHash)
                : (CastTracker.Attribute(now) ?? OtherLine);
        }
        else if (IsMinionOrFamiliar(source, character))
        {
            who = FamiliarLine;
        }
        else return;

        int type = sct.Type.GuidHash;
        if (!_damageTypes.Contains(type))
        {
            // Numbers we chose not to count are worth knowing: an unknown type might be a damage line we are missing. Logged once each.
            if (_loggedTypes.Add(type))
                Core.Diag($"DPS: ignoring number type {type} from you ({sct.Value:0}, {who}).");
            return;
        }

        if (Current == null)
        {
            Current = new Fight { Start = now, StartedAt = DateTime.Now };
            Version++;
        }
        Fight fight = Current;

        bool crit = type == TypeCrit;
        bool weak = type == TypeDamageDoneWeak;

        fight.End = now;
        fight.Damage += sct.Value;
        fight.Hits++;
        if (crit) fight.Crits++;
        if (weak) fight.Weak++;
        fight.HitsByType[type] = fight.HitsByType.GetValueOrDefault(type) + 1;

        // A row is created on first use, keyed by its display name, so two sources with the same
        // pretty name share a row.
        if (!fight.Lines.TryGetValue(who, out Line? line)) fight.Lines[who] = line = new Line { Name = who };
        line.Damage += sct.Value;
        line.Hits++;
        if (crit) line.Crits++;
        if (weak) line.Weak++;

        // Ratios are only formed between hits on the same target, since armour and resistances
        // differ per target.
        int targetIndex = target.Index; // grouped by the target's index

        if (weak)
        {
            // Whether a weak hit was a crit is judged later (JudgeWeakHits): it is remembered, not assumed.
            fight.WeakHits.Add((sct.Value, line, targetIndex));
            Values(fight.WeakValues, targetIndex).Add(sct.Value);
            fight.Dirty = true;
        }
        else if (crit)
        {
            // The same ratio can come from either order: a crit against the normals seen before it, or a normal against the crits.
            if (Values(fight.CritValues, targetIndex).Add(sct.Value))
            {
                foreach (float normal in Values(fight.NormalValues, targetIndex))
                    LearnRatio(sct.Value / normal);
            }
        }
        else if (Values(fight.NormalValues, targetIndex).Add(sct.Value))
        {
            foreach (float critValue in Values(fight.CritValues, targetIndex))
                LearnRatio(critValue / sct.Value);
        }

        // One line in the debug log per hit of yours, with the casts and your entities around it, so the row it lands on can be checked.
        if (source == character) DpsProbe.OnHit(sct, character, target, TypeName(type), who);

        // Targets without a prefab still count toward the fight, just not toward MainTarget.
        if (target != Entity.Null && target.Has<PrefabGUID>())
        {
            int targetGuid = target.Read<PrefabGUID>().GuidHash;
            fight.DamageByTarget[targetGuid] = fight.DamageByTarget.GetValueOrDefault(targetGuid) + sct.Value;
        }
    }

    private static HashSet<float> Values(Dictionary<int, HashSet<float>> byTarget, int target)
    {
        if (!byTarget.TryGetValue(target, out HashSet<float>? set)) byTarget[target] = set = new();
        return set;
    }

    // The crit-to-normal ratios seen lately, in 1/200 bins, as a rolling tally so old ones are forgotten.
    private static readonly Queue<int> _ratios = new();
    private static readonly Dictionary<int, int> _ratioCounts = new();
    private const int MaxRatios = 300;        // a couple of fights' worth; bad buckets must be forgotten, not remembered
    private const int LearnedMinCount = 3;    // a ratio that shows up once could be anything

    private static void LearnRatio(double ratio)
    {
        // Ratios outside 1.1 to 5 are pairings of unrelated hits and are dropped before binning.
        if (!(ratio > 1.1 && ratio < 5)) return;                 // only ratios a crit can plausibly have
        // Bins are 0.005 wide: 1.503 rounds to bin 301, 1.497 to bin 299.
        int bin = (int)System.Math.Round(ratio * 200);

        _ratios.Enqueue(bin);
        _ratioCounts[bin] = _ratioCounts.GetValueOrDefault(bin) + 1;
        // Oldest ratios leave first; a bin's count is removed when it reaches zero so
        // LearnedMultipliers never sees empty bins.
        while (_ratios.Count > MaxRatios)
        {
            int dropped = _ratios.Dequeue();
            if (--_ratioCounts[dropped] <= 0) _ratioCounts.Remove(dropped);
        }
    }

    /// <summary>
    /// The ratios that have been seen often enough to be a real crit, and are the strongest bin of their
    /// neighbourhood. The neighbourhood matters: a real value is smeared over several adjacent bins by rounding,
    /// while a coincidental pairing lands on one.
    /// </summary>
    private static IEnumerable<double> LearnedMultipliers() =>
        _ratioCounts.Keys
            .Select(bin => (bin, near: _ratioCounts.GetValueOrDefault(bin - 1) + _ratioCounts[bin] + _ratioCounts.GetValueOrDefault(bin + 1)))
            .Where(b => b.near >= LearnedMinCount && _ratioCounts[b.bin] >= _ratioCounts.GetValueOrDefault(b.bin - 1) && _ratioCounts[b.bin] >= _ratioCounts.GetValueOrDefault(b.bin + 1))
            .OrderByDescending(b => b.near)
            .Take(2)
            .Select(b => b.bin / 200.0);

    private static readonly List<double> _sheetMultipliers = new();
    private static double _sheetAt = double.NegativeInfinity;
    private const double SheetEverySeconds = 15.0;    // the gear does not move between fights

    /// <summary>
    /// The crit damage multiplier(s) your gear gives, read from the stat sheet, at most once every SheetEverySeconds.
    /// </summary>
    private static IReadOnlyList<double> SheetMultipliers(double now)
    {
        // Returns the cached list between reads; a failed read leaves it empty until the next
        // interval.
        if ((now - _sheetAt) < SheetEverySeconds) return _sheetMultipliers;
        _sheetAt = now;
        _sheetMultipliers.Clear();
        try
        {
            List<StatSheet.Row>? rows = StatSheet.Build();
            if (rows != null)
                foreach (var stat in new[] { UnitStatType.PhysicalCriticalStrikeDamage, UnitStatType.SpellCriticalStrikeDamage })
                {
                    float multiplier = rows.FirstOrDefault(r => r.Stat == stat)?.Total ?? 0f;
                    // A multiplier of 1.05 or less is taken as no crit bonus; near-equal physical
                    // and spell values are kept once.
                    if (multiplier > 1.05f && !_sheetMultipliers.Any(m => Math.Abs(m - multiplier) < 0.001))
                        _sheetMultipliers.Add(multiplier);
                }
        }
        catch (Exception ex) { Core.Diag("DPS: couldn't read crit damage from the sheet: " + ex.Message); }

        return _sheetMultipliers;
    }

    private static List<double> Multipliers(double now)
    {
        var list = new List<double>(LearnedMultipliers());
        foreach (double multiplier in SheetMultipliers(now))
            if (!list.Any(m => Math.Abs(m / multiplier - 1.0) < 0.008)) list.Add(multiplier);
        return list;
    }

    /// <summary>How often, at most, the weak hits of a running fight are judged again.</summary>
    private const double JudgeEverySeconds = 0.5;
    private static double _judgedAt;

    /// <summary>
    /// Every judgement restarts from the unjudged counts, so a multiplier learned later can take back a weak hit
    /// that was called a crit.
    /// </summary>
    private static void JudgeWeakHits(Fight fight, double now)
    {
        // Cleared first, so a weak hit arriving during judgement marks the fight dirty again.
        fight.Dirty = false;
        List<double> multipliers = Multipliers(now);
        bool judging = multipliers.Count > 0;

        foreach (Line line in fight.Lines.Values)
        {
            // Judged crits are taken back out of Crits before recounting, so repeated judgements
            // never add up.
            line.Crits -= line.WeakCrits;
            line.WeakCrits = 0;
            line.WeakJudged = judging;
        }

        fight.Crits -= fight.WeakCrits;
        fight.WeakCrits = 0;

        // With no multiplier known, weak hits stay unjudged and WeakJudged is false on every row.
        if (!judging) return;

        foreach (var (value, line, target) in fight.WeakHits)
        {
            HashSet<float> others = fight.WeakValues[target];
            // A weak hit counts as a crit when it is within 0.4% of some weak value on the same
            // target times a multiplier: 151.2 against 100.8 with 1.5.
            if (!multipliers.Any(m => others.Any(normal => Math.Abs(value / (normal * m) - 1.0) < RatioTolerance))) continue;

            line.WeakCrits++;
            line.Crits++;
            fight.WeakCrits++;
            fight.Crits++;
        }
    }

    private const double RatioTolerance = 0.004;

    private static bool IsCreature(Entity target)
    {
        if (target == Entity.Null || !target.Exists() || !target.Has<PrefabGUID>()) return false;

        int guid = target.Read<PrefabGUID>().GuidHash;
        return VBloodCatalog.TryGet(guid, out _) || (PrefabNames.TryGet(guid, out string? name) && name!.StartsWith("CHAR_", StringComparison.Ordinal));
    }

    private static bool IsMinionOrFamiliar(Entity source, Entity character)
    {
        if (source == Entity.Null || !source.Exists()) return false;

        if (source.Has<EntityOwner>() && source.Read<EntityOwner>().Owner == character) return true;
        if (source.Has<Follower>() && source.Read<Follower>().Followed._Value == character) return true;

        return false;
    }

    private static void EndFight()
    {
        Fight fight = Current!;
        Current = null;
        Version++;

        // A fight with no damage is dropped, not kept in history.
        if (fight.Damage <= 0) return;

        // Weak hits not yet judged are judged now, with what was learned.
        if (fight.Dirty) JudgeWeakHits(fight, Time.realtimeSinceStartupAsDouble);

        // The per-hit working sets are only needed while the fight is on.
        fight.WeakHits.Clear();
        fight.WeakValues.Clear();
        fight.NormalValues.Clear();
        fight.CritValues.Clear();

        _history.Insert(0, fight);
        // Newest first; the oldest is removed past MaxHistory.
        if (_history.Count > MaxHistory) _history.RemoveAt(_history.Count - 1);

        string breakdown = string.Join(", ", fight.HitsByType.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value} {TypeName(kv.Key)}"));

        Core.Log.LogInfo(
            $"DPS: fight vs {fight.MainTarget}: {fight.Damage:0} damage in {fight.Seconds:0.0}s = {fight.Dps:0} DPS " +
            $"({fight.Hits} hits, {fight.Crits} crits; {breakdown}" +
            (fight.Weak > 0 ? $"; {fight.WeakCrits} of the weak judged crits, multipliers {string.Join("/", Multipliers(Time.realtimeSinceStartupAsDouble).Select(m => m.ToString("0.###")))}" : string.Empty) + ").");
    }

    private static string TypeName(int type)
    {
        if (type == TypeCrit) return "crit";
        if (type == TypeDamageDoneWeak) return "weak";
        if (type == TypeDamageDone) return "done";
        if (type == TypeDamage) return "damage";
        return type.ToString();
    }

    public const string FamiliarLine = "Familiar / minions";
    public const string OtherLine = "Other (DoTs, procs)";

    public static void OnWorldTeardown()
    {
        // A running fight is ended first so it reaches history before the world's state is
        // cleared.
        if (Current != null) EndFight();
        _query = default;
        _queryWorld = null;
        _seen.Clear();
        DpsProbe.OnWorldTeardown();
        CastTracker.OnWorldTeardown();
        _ratios.Clear();
        _ratioCounts.Clear();
        _sheetAt = double.NegativeInfinity;
    }

    public sealed class Line
    {
        public string Name;
        public double Damage;
        public int Hits;
        public int Crits;
        public int Weak;
        public int WeakCrits;               // weak hits judged crits; already included in Crits
        public bool WeakJudged;             // whether a multiplier was known when the weak hits were last judged

        /// <summary>
        /// Without a judgement, weak hits are left out of both sides, so the percentage covers only
        /// hits whose crit state is known; null when there are none.
        /// </summary>
        public double? CritPercent => WeakJudged || Weak == 0 ? (Hits == 0 ? null : 100.0 * Crits / Hits)
            : (Hits - Weak) <= 0 ? null : 100.0 * (Crits - WeakCrits) / (Hits - Weak);

        /// <summary>True when weak hits were judged against a multiplier, so part of the crit count is inferred.</summary>
        public bool CritEstimated => Weak > 0 && WeakJudged;
    }

    public sealed class Fight
    {
        public double Start;
        public double End;
        public DateTime StartedAt;
        public double Damage;
        public int Hits;
        public int Crits;
        public int Weak;
        public int WeakCrits;
        internal bool Dirty;           // a judgement is due: a weak hit arrived since the last one
        /// <summary>
        /// Floored at one second so a single hit or a short burst does not divide by near zero.
        /// </summary>
        public double Seconds => Math.Max(1, End - Start);
        public double Dps => Damage / Seconds;   // a single hit counts as the second it landed in
        /// <summary>
        /// Named by the target prefab that took the most damage in the fight.
        /// </summary>
        public string MainTarget => DamageByTarget.Count == 0 ? "-" : PrefabNames.Pretty(DamageByTarget.MaxBy(kv => kv.Value).Key);

        public readonly Dictionary<int, int> HitsByType = new();
        public readonly Dictionary<string, Line> Lines = new();
        public readonly Dictionary<int, double> DamageByTarget = new();

        // Working sets for judging crits, grouped by target index; cleared when the fight ends.
        internal readonly List<(float Value, Line Line, int Target)> WeakHits = new(); // the weak hits, with their line and target
        internal readonly Dictionary<int, HashSet<float>> WeakValues = new();      // weak hits, by target: what a weak hit is judged against
        internal readonly Dictionary<int, HashSet<float>> NormalValues = new();    // non-crit hits, by target: what a crit's value is divided through by to find the ratio
        internal readonly Dictionary<int, HashSet<float>> CritValues = new();      // crit hits, by target: divided by each new non-crit to find the ratio
    }

}
