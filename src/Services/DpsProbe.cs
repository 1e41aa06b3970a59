/*
 * Logs detail for your own damage numbers while diagnostics are on: the value, the target, the
 * source object, the row it was counted on, the latest casts, and your entities near the hit. The
 * owned-entity query is built on first use and rebuilt whenever the client world changes.
 * OnWorldTeardown drops it so it is built again later. A failure while listing entities is written
 * into the message and does not lose the rest of the line.
 */
using DragUI.Data;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DragUI.Services;

/// <summary>
/// Logs, while diagnostics are on, what was around when one of your damage numbers arrived: the recent casts and
/// your own entities near it, so the row a number was counted on can be checked in the debug log.
/// Stops after MaxHitLogs hits, so normal play costs nothing.
/// </summary>
internal static class DpsProbe
{
    private const int MaxHitLogs = 80;
    private const float NearMeters = 10f;
    private const int MaxListed = 6;

    private static int _hitLogs;
    private static EntityQuery _owned;
    private static World? _ownedWorld;

    /// <summary>
    /// Nothing here resets _hitLogs, not even OnWorldTeardown, so once MaxHitLogs hits are logged
    /// the probe stays off until the process restarts.
    /// </summary>
    private static bool Active => Settings.Diagnostics && _hitLogs < MaxHitLogs;

    public static void OnHit(ScrollingCombatTextMessage sct, Entity character, Entity target, string type, string line)
    {
        if (!Active) return;
        // The counter is bumped before the message is built, so the first logged hit reads #1.
        _hitLogs++;
        double now = Time.realtimeSinceStartupAsDouble;

        var sb = new StringBuilder();
        sb.Append($"DPS probe hit #{_hitLogs}: {type} {sct.Value:0.#} on {PrefabNames.Pretty(target.Has<PrefabGUID>() ? target.Read<PrefabGUID>().GuidHash : 0)}");
        sb.Append($", source object {sct.SourceObjectType.GuidHash} -> row '{line}'.");

        sb.Append("\n    casts: ");
        IReadOnlyList<CastTracker.Cast> casts = CastTracker.Casts;
        // Reverse().Take(3) lists the last three entries of Casts, last first. Ages are in
        // milliseconds, so a cast 0.25s before now prints 250ms.
        sb.Append(casts.Count == 0 ? "none seen" : string.Join(", ", casts.Reverse().Take(3).Select(c => $"{c.Name} {(now - c.At) * 1000:0}ms ago (cast {c.CastTime:0.##}s)")));

        try
        {
            // The reference check rebuilds the query after the client world changes, the same way
            // DamageMeter handles its own query.
            if (!ReferenceEquals(_ownedWorld, Core.Client))
            {
                _owned = Core.BuildQuery(new Il2CppSystem.Type[]
                {
                    Il2CppInterop.Runtime.Il2CppType.Of<EntityOwner>(),
                    Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>(),
                });
                _ownedWorld = Core.Client;
            }

            // Your own entities near the number, nearest first; a buff is listed only when it sits on the target.
            float3 at = sct.Position;
            var near = new List<(float Distance, string Text)>();

            using NativeArray<Entity> all = _owned.ToEntityArray(Allocator.Temp);
            foreach (Entity entity in all)
            {
                // Skips the character itself and any entity whose owner is someone else.
                if (entity == character || entity.Read<EntityOwner>().Owner != character) continue;

                string name = Name(entity.Read<PrefabGUID>().GuidHash);

                if (entity.Has<Buff>())
                {
                    // Buffs get distance -1 so they sort ahead of every real distance. Buffs on
                    // other targets are dropped without a distance check.
                    if (entity.Read<Buff>().Target == target) near.Add((-1f, $"buff on target {name}"));
                    continue;
                }

                if (!entity.Has<LocalToWorld>()) continue;
                float distance = math.distance(entity.Read<LocalToWorld>().Position, at);
                if (distance > NearMeters) continue;

                // Projectile is tested before HitColliderCast, so an entity that has both is
                // labelled a projectile.
                string kind = entity.Has<Projectile>() ? "projectile" : entity.Has<HitColliderCast>() ? "collider" : "entity";
                near.Add((distance, $"{kind} {name} {distance:0.0}m"));
            }

            sb.Append("\n    yours near the hit: ");
            sb.Append(near.Count == 0 ? "none" : string.Join(", ", near.OrderBy(n => n.Distance).Take(MaxListed).Select(n => n.Text)));
            // Only the nearest MaxListed entries are written; the rest are reported as a count,
            // for example 9 near gives "(+3 more)".
            if (near.Count > MaxListed) sb.Append($" (+{near.Count - MaxListed} more)");
        }
        catch (Exception ex) { sb.Append($"\n    (couldn't list owned entities: {ex.Message})"); }

        Core.Diag(sb.ToString());
    }

    /// <summary>
    /// GUID 0 prints "-", and a GUID with no known name prints as its number.
    /// </summary>
    private static string Name(int guid) => guid == 0 ? "-" : (PrefabNames.TryGet(guid, out string? n) ? n! : guid.ToString());

    public static void OnWorldTeardown()
    {
        // Once a client world exists, the cleared world makes the reference check fail on the next
        // logged hit, so the query is built again.
        _owned = default;
        _ownedWorld = null;
    }
}
