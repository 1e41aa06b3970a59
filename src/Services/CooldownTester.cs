/*
 * Measures how long each ability group of the local character really stays on cooldown in server
 * time. Tick runs on every call: it reads entities with AbilityCooldownState, keeps the latest end
 * time per group in _frame, and then updates one Ability record per group. A forward jump of the
 * end time starts a measurement, later moves of the end mark it Adjusted, and reaching the end
 * stores a sample. Prefab base cooldowns are cached in _baseCooldowns, and the entity query is
 * rebuilt whenever Core.Client changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using DragUI.Data;

namespace DragUI.Services;

/// <summary>
/// HUD ability cooldowns, read locally and changed nowhere.
///
/// Each of the local character's ability groups is timed against server time from the moment its
/// cooldown end moves forward until it is reached, and the measured time is kept next to the
/// cooldown the game reported and the base cooldown (AbilityCooldownData) of the ability's prefab.
/// </summary>
internal static class CooldownTester
{
    /// <summary>
    /// NewAbility looks for each token as "_Token_" inside names that start with "AB_Vampire_".
    /// </summary>
    private static readonly string[] WeaponTokens = new[]
    { "Sword", "Axe", "Mace", "Spear", "Crossbow", "GreatSword", "Slashers", "Pistols", "Reaper", "Longbow",
      "Whip", "TwinBlades", "Daggers", "Claws", "Unarmed" };
    private static readonly string[] SpellSchools = new[]
    { "AB_Blood_", "AB_Chaos_", "AB_Frost_", "AB_Illusion_", "AB_Storm_", "AB_Unholy_" };

    public enum Kind { Weapon, Spell, Other }

    /// <summary>
    /// LastSeenEnd is the previous frame's end time, StartServer and EndServer bound the running
    /// measurement, and LastCastReal is real time used for ordering.
    /// </summary>
    public sealed class Ability
    {
        public int GroupGuid;
        public string Name = "";
        public Kind Kind;
        public float BaseCooldown;
        public double LastSeenEnd;
        public bool Running;
        public double StartServer;
        public double EndServer;
        public float GameCooldown;
        public bool Adjusted;
        public double LastCastReal;
        public readonly List<float> Samples = new();
        public int Casts;
        /// <summary>
        /// Both stay null until a measurement has finished.
        /// </summary>
        public float? LastMeasured => Samples.Count > 0 ? Samples[^1] : null;
        public float? AverageMeasured => Samples.Count > 0 ? Samples.Average() : null;
    }

    private static readonly Dictionary<int, Ability> _abilities = new();
    /// <summary>
    /// Groups never cast keep LastCastReal at 0 and sort last.
    /// </summary>
    public static IEnumerable<Ability> Abilities
        => _abilities.Values.OrderByDescending(a => a.LastCastReal);

    private const int MaxSamples = 10;
    /// <summary>
    /// Keyed by prefab or group hash; a cached 0 is not returned, so that guid is looked up again.
    /// </summary>
    private static readonly Dictionary<int, float> _baseCooldowns = new();

    /// <summary>The recovery rates the client is currently reporting (weapon, spell, ultimate, all).</summary>
    public static (float Weapon, float Spell, float Ultimate, float All) ClientRates()
    {
        // Returns all zeros when there is no character or it has no ability bar.
        var entity = Core.LocalCharacter;
        if (entity == Entity.Null || !entity.Has<AbilityBar_Shared>()) return default;
        var bar = entity.Read<AbilityBar_Shared>();
        return (bar.WeaponCooldownRecoveryRate._Value, bar.SpellCooldownRecoveryRate._Value,
                bar.UltimateCooldownRecoveryRate._Value, bar.CooldownRecoveryRate._Value);
    }

    /// <summary>
    /// Clears the measurements but keeps the base cooldown cache.
    /// </summary>
    public static void Reset() => _abilities.Clear();

    private static EntityQuery _query;
    private static World? _queryWorld;

    public static void Tick()
    {
        var character = Core.LocalCharacter;
        if (character == Entity.Null || !Core.TryGetServerTime(out double now)) return;

        var client = Core.Client;
        // A query belongs to one world, so a new client world needs a new query.
        if (client != _queryWorld)
        {
            _query = Core.BuildQuery(Il2CppType.Of<AbilityCooldownState>());
            _queryWorld = client;
        }

        _frame.Clear();
        var entities = _query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                // Entities that do not resolve to a group of the local character are skipped.
                if (!TryGetGroup(entity, character, out int group)) continue;
                var cooldown = entity.Read<AbilityCooldownState>();
                int prefab = entity.Has<PrefabGUID>() ? entity.Read<PrefabGUID>().GuidHash : 0;
                // Several entities can map to one group, and the one ending latest wins.
                if (!_frame.TryGetValue(group, out var best) || cooldown.CooldownEndTime > best.end)
                    _frame[group] = (cooldown.CooldownEndTime, cooldown.CurrentCooldown, prefab);
            }
        }
        finally { entities.Dispose(); }

        double realNow = Time.realtimeSinceStartupAsDouble;
        foreach (var (group, (end, gameCooldown, prefab)) in _frame)
        {
            if (!_abilities.TryGetValue(group, out var state))
            {
                // On first sight there is no start time, so this only sets the baseline and does
                // not begin timing.
                _abilities[group] = state = NewAbility(group, prefab);
                state.LastSeenEnd = end;
                continue;
            }

            // Example: LastSeenEnd 100.0, end 108.0, now 100.2: the end moved forward and lies
            // ahead, so timing starts, with GameCooldown taken from CurrentCooldown or else 7.8.
            bool stretched = end > state.LastSeenEnd + 0.01;
            if (stretched && end > now + 0.05)
            {
                if (!state.Running)
                {
                    state.Running = true;
                    state.StartServer = now;
                    state.EndServer = end;
                    state.GameCooldown = gameCooldown > 0 ? gameCooldown : (float)(end - now);
                    state.Adjusted = false;
                    state.Casts += 1;
                    state.LastCastReal = realNow;
                    // Retried at each cast because an earlier lookup may have found no value.
                    if (state.BaseCooldown <= 0) state.BaseCooldown = BaseCooldown(prefab, group);
                }
                else
                {
                    // A further forward move while running keeps the start and only moves the end.
                    state.EndServer = end;
                    state.Adjusted = true;
                }
            }
            else if (state.Running && end < state.EndServer - 0.05)
            {
                // An end pulled earlier by more than 0.05 s shortens the running measurement.
                state.EndServer = end;
                state.Adjusted = true;
            }
            state.LastSeenEnd = end;

            // The sample is EndServer minus StartServer, not now minus start, so a late frame does
            // not lengthen it; with the example above it is 7.8 s.
            if (state.Running && now >= state.EndServer)
            {
                state.Running = false;
                float measured = (float)(state.EndServer - state.StartServer);
                if (measured > 0.05f)
                {
                    state.Samples.Add(measured);
                    // Keeps only the newest MaxSamples values, dropping the oldest first.
                    if (state.Samples.Count > MaxSamples) state.Samples.RemoveAt(0);
                    Core.Diag($"Cooldown {state.Name}: {measured:0.00}s (game said {state.GameCooldown:0.00}s, base {state.BaseCooldown:0.00}s).");
                }
            }
        }
    }

    /// <summary>
    /// Gives 0 when not running or when server time cannot be read.
    /// </summary>
    public static double Remaining(Ability ability)
    {
        return ability.Running && Core.TryGetServerTime(out double now) ? Math.Max(0, ability.EndServer - now) : 0;
    }

    /// <summary>
    /// The entity may itself be the group, or an ability whose GroupEntity leads to one; a group
    /// hash of 0 is rejected.
    /// </summary>
    private static bool TryGetGroup(Entity entity, Entity character, out int group)
    {
        group = 0;
        var groupEntity = entity;
        if (!groupEntity.Has<AbilityGroupState>())
        {
            if (!entity.Has<AbilityState>()) return false;
            var ability = entity.Read<AbilityState>();
            groupEntity = ability.GroupEntity.GetSyncedEntityOrNull();
            if (groupEntity == Entity.Null || !groupEntity.Exists() || !groupEntity.Has<AbilityGroupState>()) return false;
        }
        var state = groupEntity.Read<AbilityGroupState>();
        if (state.Character.GetSyncedEntityOrNull() != character) return false;
        group = state.GroupId.GuidHash;
        return group != 0;
    }

    private static Ability NewAbility(int group, int prefab)
    {
        PrefabNames.TryGet(group, out string? raw);
        raw ??= string.Empty;
        Kind kind;
        // "_Primary" is tested first, so a primary attack counts as Other even inside a spell
        // school or weapon name.
        if (raw.Contains("_Primary", StringComparison.Ordinal)) kind = Kind.Other;
        else if (SpellSchools.Any(s => raw.StartsWith(s, StringComparison.Ordinal))) kind = Kind.Spell;
        else if (raw.StartsWith("AB_Vampire_", StringComparison.Ordinal) && WeaponTokens.Any(w => raw.Contains("_" + w + "_", StringComparison.Ordinal))) kind = Kind.Weapon;
        else kind = Kind.Other;
        return new Ability { GroupGuid = group, Name = PrefabNames.Pretty(group), Kind = kind, BaseCooldown = BaseCooldown(prefab, group) };
    }

    /// <summary>
    /// The prefab is tried before the group; a lookup that throws is logged and the next guid is
    /// tried.
    /// </summary>
    private static float BaseCooldown(int prefab, int group)
    {
        foreach (int guid in new[] { prefab, group })
        {
            if (guid == 0) continue;
            if (_baseCooldowns.TryGetValue(guid, out float cached) && cached > 0) return cached;
            try
            {
                var lookup = Core.Client.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
                if (lookup.TryGetValue(new PrefabGUID(guid), out Entity prefabEntity) && prefabEntity.Has<AbilityCooldownData>())
                {
                    float value = prefabEntity.Read<AbilityCooldownData>().Cooldown._Value;
                    _baseCooldowns[guid] = value;
                    if (value > 0) return value;
                }
            }
            catch (Exception e) { Core.Diag($"Cooldown tester: no base cooldown for {guid}: {e.Message}"); }
        }
        return 0f;
    }

    /// <summary>
    /// Also clears _frame and the query, so the next Tick rebuilds the query for the new world.
    /// </summary>
    public static void OnWorldTeardown()
    {
        _abilities.Clear();
        _frame.Clear();
        _query = default;
        _queryWorld = null;
    }

    /// <summary>
    /// Scratch table refilled on each Tick: group hash to latest end time, reported cooldown and
    /// prefab.
    /// </summary>
    private static readonly Dictionary<int, (double end, float cooldown, int prefab)> _frame = new();
}
