using System;
using System.Collections.Generic;
using System.Linq;
using DragUI.Data;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DragUI.Services;

/// <summary>
/// Works out the state of each V Blood from what the client can see: the server's position
/// list, V Blood ghost buffs, bosses dying in view, and kills announced in chat.
///
/// - The server's position list may or may not include dead V Bloods. The first listed boss we
///   see die settles that: if it leaves the list, a boss dropping off the list means it died.
/// - Ghost buffs carry the exact respawn time (DestroyTime, in server time).
/// - A boss dying in view uses the server's TimeOfDeath when it converts to a sane local time.
/// - Chat kills only give a rough death time.
/// </summary>
internal static class VBloodTracker
{
    // ScanUnits is what catches a boss dying in plain view, which is the moment its timer
    // should start.
    private const double ScanInterval = 0.5;
    private const double TrackPendingSeconds = 4;
    private const double AutoTrackRetrySeconds = 10;
    private const double MinDeadSecondsBeforeRespawn = 15;
    private const double DueGraceSeconds = 5;

    private static readonly Dictionary<int, VBloodStatus> _status =
        VBloodCatalog.All.ToDictionary(v => v.Guid.GuidHash, v => new VBloodStatus(v));

    private static readonly HashSet<int> _loggedGhosts = [];
    private static readonly HashSet<long> _handledDeaths = []; // server entities, seen dying
    private static readonly HashSet<long> _ghostTargets = [];  // alive bosses with a ghost buff

    private static double _nextPollAt;
    private static double _nextScanAt;
    private static double _nextAutoTrackAt;
    private static int _responsesSeen;
    private static bool _warnedNoResponse;
    private static double _firstRequestAt;
    private static double _pendingUntil;

    // Whether the server's list includes dead V Bloods. null until a listed boss gets seen
    // dying. See Calibrate.
    private static HashSet<int>? _lastListed;
    private static bool? _serverListsDead;
    private static int _calibrationGuid;
    private static double _calibrationAfter;

    private static World? _queryWorld;
    private static EntityQuery _ghostQuery;
    private static EntityQuery _trackQuery;
    private static EntityQuery _unitQuery;

    public static PrefabGUID TrackedUnit { get; private set; }
    public static PrefabGUID PendingTrack { get; private set; }
    public static double Now => UnityEngine.Time.realtimeSinceStartupAsDouble;
    public static bool HasPositionData => _responsesSeen > 0;

    public static VBloodStatus Get(VBloodInfo info) => _status[info.Guid.GuidHash];
    public static bool IsTracked(VBloodInfo info) => TrackedUnit.GuidHash == info.Guid.GuidHash;
    public static bool IsPendingTrack(VBloodInfo info) =>
        PendingTrack.GuidHash == info.Guid.GuidHash && Now < _pendingUntil;

    public static void Tick()
    {
        double now = Now;

        if (now >= _nextPollAt)
        {
            _nextPollAt = now + Settings.PollSeconds;
            if (GameEvents.RequestVBloodPositions() && _firstRequestAt == 0)
            {
                _firstRequestAt = now;
            }
        }

        // The warning fires once, 30s after the first successful request, if no response has come.
        if (!_warnedNoResponse && _firstRequestAt > 0 && _responsesSeen == 0 && now - _firstRequestAt > 30)
        {
            _warnedNoResponse = true;
            Core.Log.LogWarning("No V Blood position response from the server after 30s. " +
                "Bosses you kill or see will still get timers; others stay unknown.");
        }

        if (now >= _nextScanAt)
        {
            _nextScanAt = now + ScanInterval;
            EnsureQueries();
            Guard("tracking scan", ScanTrackingBuff);
            Guard("ghost scan", ScanGhosts);
            Guard("unit scan", ScanUnits);
            RefreshDueStates();
            TryAutoTrack(now);
        }
    }

    /// <summary>An exception in one scan should not disable the whole tracker.</summary>
    private static void Guard(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Core.Log.LogError($"V Blood {what} failed: {ex}");
        }
    }

    private static void MarkDead(VBloodStatus status, double diedAt, bool diedAtExact, string source)
    {
        status.DiedAt = diedAt;
        status.DiedAtExact = diedAtExact;

        // An exact respawn from a ghost is kept, and only an estimate is replaced when there is no
        // exact one.
        if (!status.RespawnExact)
        {
            status.RespawnAt = diedAt + RespawnMemory.EstimateSeconds(status.Info, out var estSource);
            status.EstimateSource = estSource;
        }

        // If the estimated respawn is already past, the boss goes straight to Due.
        status.State = status.RespawnAt > Now ? HuntState.Respawning : HuntState.Due;
        Core.Log.LogInfo($"{status.Info.Name} died ({source}); respawn " +
            $"{(status.RespawnExact ? "exactly" : "estimated")} " +
            $"in {Math.Max(0, status.RespawnAt - Now):0}s.");
    }

    private static void MarkAlive(VBloodStatus status, string source)
    {
        if (status.IsDead)
        {
            Core.Log.LogInfo($"{status.Info.Name} is up again ({source}).");
        }
        status.State = HuntState.Alive;
        status.ClearDeath();
    }

    /// <summary>
    /// Runs with the scans, not every frame.
    /// </summary>
    private static void RefreshDueStates()
    {
        double now = Now;
        foreach (var status in _status.Values)
        {
            // A Due boss whose RespawnAt has moved into the future goes back to Respawning in the
            // else branch.
            if (status.State == HuntState.Respawning && now >= status.RespawnAt)
            {
                status.State = HuntState.Due;
            }
            else if (status.State == HuntState.Due && status.RespawnAt > now)
            {
                // A later ghost has pushed the real respawn back out.
                status.State = HuntState.Respawning;
            }

            // Past the respawn window a due boss falls back to Alive, unless the server's list
            // is known to hold only living V Bloods: then the list decides.
            if (status.State == HuntState.Due && _serverListsDead != false &&
                now - status.RespawnAt >= DueGraceSeconds)
            {
                MarkAlive(status, "respawn timer ended");
            }
        }
    }

    public static void ToggleTrack(VBloodInfo info)
    {
        if (IsTracked(info))
        {
            if (GameEvents.StopTracking())
            {
                Core.Diag($"Stop tracking {info.Name}.");
                PendingTrack = default;
            }
        }
        else if (GameEvents.StartTracking(info.Guid))
        {
            Core.Diag($"Track request sent for {info.Name} ({info.Guid.GuidHash}).");
            PendingTrack = info.Guid;
            _pendingUntil = Now + TrackPendingSeconds;
        }
    }

    private static void ScanTrackingBuff()
    {
        var local = Core.LocalCharacter;
        PrefabGUID tracked = default;

        using var buffs = _trackQuery.ToEntityArray(Allocator.Temp);
        foreach (var buffEntity in buffs)
        {
            if (buffEntity.Read<Buff>().Target != local)
            {
                continue;
            }

            tracked = buffEntity.Read<Script_BloodAltar_TrackVBloodUnit_Shared>().TrackedUnit;
            break;
        }

        if (tracked.GuidHash != TrackedUnit.GuidHash)
        {
            Core.Diag(VBloodCatalog.TryGet(tracked, out var info) ? $"Now tracking {info.Name}." :
                tracked.GuidHash == 0 ? "No longer tracking anything." :
                $"Tracking unknown unit {tracked.GuidHash}.");
            TrackedUnit = tracked;
        }

        // The pending request ends once the buff shows the requested unit, so the UI stops showing
        // it as pending.
        if (tracked.GuidHash != 0 && tracked.GuidHash == PendingTrack.GuidHash)
        {
            PendingTrack = default;
        }
    }

    private static void TryAutoTrack(double now)
    {
        // Auto-tracking waits while a request is pending, and after each attempt it waits
        // AutoTrackRetrySeconds (10s). This keeps a failed or rejected request from being resent
        // on every scan.
        if (!Settings.AutoTrackNext || TrackedUnit.GuidHash != 0 ||
            now < _pendingUntil || now < _nextAutoTrackAt)
        {
            return;
        }

        if (!Core.TryGetLocalPosition(out var pos))
        {
            return;
        }

        // Nearest hunted boss we believe is alive and have a position for.
        VBloodStatus? nearest = null;
        float nearestDist = float.MaxValue;
        foreach (var info in HuntStore.Hunted)
        {
            var status = Get(info);
            if (status.State != HuntState.Alive || !status.HasPosition)
            {
                continue;
            }

            float dist = math.distance(pos, status.Position);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = status;
            }
        }

        if (nearest == null)
        {
            return;
        }

        // The retry time is set before the request, so a failed StartTracking still waits 10s
        // before trying again.
        _nextAutoTrackAt = now + AutoTrackRetrySeconds;
        Core.Diag($"Auto-tracking {nearest.Info.Name} ({nearestDist:0}m).");
        ToggleTrack(nearest.Info);
    }

    /// <summary>
    /// V Bloods in range: units with VBloodConsumeSource and Health. This is how we notice a
    /// death in view and how we get positions of bosses the server list does not have.
    /// </summary>
    private static void ScanUnits()
    {
        double now = Now;

        using var units = _unitQuery.ToEntityArray(Allocator.Temp);
        foreach (var unitEntity in units)
        {
            if (!VBloodCatalog.TryGet(unitEntity.Read<PrefabGUID>(), out var info))
            {
                continue;
            }
            var status = Get(info);
            var health = unitEntity.Read<Health>();
            long key = EntityKey(unitEntity);

            if (health.IsDead || health.Value <= 0)
            {
                // Entity index plus version identifies one corpse, so a dead unit seen on every
                // scan is handled only once.
                if (!_handledDeaths.Add(key))
                {
                    continue;
                }

                // The server's death stamp counts only if it converts and lands no more than 1s in
                // the future. Otherwise the local scan time stands in as the death time.
                bool serverStamp = Core.TryServerToLocal(health.TimeOfDeath, out double stamped)
                    && stamped <= now + 1;
                double diedAt = serverStamp ? stamped : now;

                // A death already recorded within a few seconds of this one is the same kill.
                if (status.IsDead && status.DiedAt >= diedAt - 5)
                {
                    continue;
                }

                MarkDead(status, diedAt, serverStamp, "seen dying nearby");
                // Only deaths under 10s old notify ExperienceTracker, so an old corpse walked past
                // later is not counted as a fresh kill.
                if (now - diedAt < 10)
                {
                    ExperienceTracker.OnVBloodKilledNearby();
                }

                StartCalibration(status, now);
                continue;
            }

            // A unit carrying a ghost buff is a respawn placeholder, so it is not taken as proof
            // that the boss is alive.
            if (_ghostTargets.Contains(key))
            {
                continue;
            }

            // A living boss in view is proof of life, unless an exact respawn still lies ahead
            // or it died only moments ago.
            if (unitEntity.Has<LocalToWorld>())
            {
                var pos = unitEntity.Read<LocalToWorld>().Position;
                status.Position = new float2(pos.x, pos.z);
                status.HasPosition = true;
            }

            // Counts as proof of life only if the boss is not already Alive and either has no
            // recorded death, or has neither an exact respawn still ahead nor a death under
            // MinDeadSecondsBeforeRespawn (15s) ago. The 15s window keeps a corpse that still
            // reads as a living unit for a moment from undoing the kill.
            if (status.State != HuntState.Alive &&
                (!status.IsDead ||
                 (!(status.RespawnExact && status.RespawnAt > now) &&
                  !(status.DiedAt > 0 && now - status.DiedAt < MinDeadSecondsBeforeRespawn))))
            {
                MarkAlive(status, "seen nearby");
            }
        }
    }

    /// <summary>
    /// Index goes in the high 32 bits and version in the low bits. The uint cast stops sign
    /// extension from overwriting the index bits.
    /// </summary>
    private static long EntityKey(Entity entity) =>
        (long)entity.Index << 32 | (uint)entity.Version;

    private static void ScanGhosts()
    {
        _ghostTargets.Clear();

        // DestroyTime is in server time, so compare it with the server clock.
        if (!Core.TryGetServerTime(out double now))
        {
            return;
        }

        using var ghosts = _ghostQuery.ToEntityArray(Allocator.Temp);
        foreach (var ghostEntity in ghosts)
        {
            var ghost = ghostEntity.Read<VbloodGhostBuff_Shared>();
            double destroyTime = ghost.DestroyTime;
            Entity target = ghostEntity.Read<Buff>().Target;
            if (target != Entity.Null)
            {
                _ghostTargets.Add(EntityKey(target));
            }

            int prefab = target.Exists() && target.Has<PrefabGUID>()
                ? target.Read<PrefabGUID>().GuidHash : 0;

            // Ghost buffs on units outside the catalog are not V Blood respawns.
            if (prefab != 0 && !VBloodCatalog.IsKnown(prefab))
            {
                continue;
            }

            double remaining = destroyTime - now;
            // Rejects NaN or infinite times and anything over an hour overdue or more than four
            // hours out. A DestroyTime read against the wrong clock would otherwise set an absurd
            // timer.
            bool valid = double.IsFinite(remaining) && remaining > -60 && remaining < 4 * 3600;
            var status = valid ? MatchGhost(ghostEntity, target, out var how) : null;

            // The first Add logs each ghost entity once. For unmatched or bad-time ghosts the
            // second Add keys on -1 - prefab, which cannot clash with entity indices of zero or
            // more, so each unmatched target prefab is logged only once across all its ghosts.
            if (_loggedGhosts.Add(ghostEntity.Index) && (status != null || _loggedGhosts.Add(-1 - prefab)))
            {
                Core.Log.LogInfo($"V Blood ghost seen: target prefab {prefab}, " +
                    $"respawn in {remaining:0}s (DestroyTime {destroyTime:0.0}, server time {now:0.0}) -> " +
                    $"{(status != null ? status.Info.Name : valid ? "unmatched" : "ignored, bad time")}.");
            }

            if (status == null)
            {
                continue;
            }

            // Turns the server-time remainder into local time. With 90s remaining and local Now at
            // 1000, respawnAt is 1090.
            double respawnAt = Now + remaining;
            // A ghost is seen on every scan. Within 2s of the exact time already held, it is the
            // same ghost, so it is skipped rather than rewriting the timer and logging each half
            // second.
            if (status.RespawnExact && Math.Abs(status.RespawnAt - respawnAt) < 2)
            {
                continue;
            }

            // With an exact death time, the ghost gives the exact respawn cycle.
            if (status.DiedAt > 0 && status.DiedAtExact)
            {
                // Only an exact death time gives a true cycle length. A chat or list-drop death
                // time would record a skewed duration.
                RespawnMemory.RecordExact(status.Info, respawnAt - status.DiedAt);
            }

            status.RespawnAt = respawnAt;
            status.RespawnExact = true;
            if (!status.IsDead)
            {
                MarkDead(status, status.DiedAt > 0 ? status.DiedAt : Now, status.DiedAtExact, "ghost");
            }
            else
            {
                status.State = respawnAt > Now ? HuntState.Respawning : HuntState.Due;
            }
        }
    }

    private static VBloodStatus? MatchGhost(Entity buffEntity, Entity target, out string how)
    {
        how = "prefab";
        if (target.Exists() && target.Has<PrefabGUID>() &&
            VBloodCatalog.TryGet(target.Read<PrefabGUID>(), out var fromTarget))
        {
            return Get(fromTarget);
        }

        // Prefer the target's own position, fall back to the buff entity's.
        how = "position";
        // A target that is gone or has no transform falls back to the buff entity's own position.
        Entity located = target.Exists() && target.Has<LocalToWorld>() ? target : buffEntity;
        if (!located.Has<LocalToWorld>())
        {
            return null;
        }

        var pos = located.Read<LocalToWorld>().Position;
        var at = new float2(pos.x, pos.z);
        VBloodStatus? best = null;
        // Only a boss with a known position within 60 units can match. The nearest one wins.
        float bestDist = GhostMatchRadius;
        foreach (var status in _status.Values)
        {
            if (!status.HasPosition)
            {
                continue;
            }

            float dist = math.distance(at, status.Position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = status;
            }
        }

        return best;
    }

    private const float GhostMatchRadius = 60;

    /// <summary>
    /// A V Blood kill from visible chat. The message age only gives a rough death time.
    /// </summary>
    public static void OnChatKill(VBloodInfo info, double ageSeconds, string message)
    {
        if (!Core.InGame)
        {
            return;
        }

        var status = Get(info);
        double diedAt = Now - Math.Max(0, ageSeconds);

        // A chat kill within 60s of a death already held is the same kill. Chat age is too rough
        // to refine a better stamp.
        if (status.IsDead && status.DiedAt > 0 && Math.Abs(status.DiedAt - diedAt) < 60)
        {
            Core.Diag($"Chat kill for {info.Name} matches a death we already have: \"{message}\"");
            return;
        }

        // Clearing first drops any exact respawn, so MarkDead recomputes the respawn from the
        // estimate for this new death.
        status.ClearDeath();
        MarkDead(status, diedAt, false, $"chat: \"{message}\"");
    }

    public static void OnPositionsResponse(Il2CppSystem.Collections.Generic.List<VBloodPosition> positions)
    {
        if (positions == null || !Core.InGame)
        {
            return;
        }

        double now = Now;
        var listed = new Dictionary<int, float2>(positions.Count);
        for (int i = 0; i < positions.Count; i++)
        {
            var p = positions[i];
            listed[p.UnitPrefabGuid.GuidHash] = p.Position;
        }

        // The previous list is captured before LogListChanges replaces _lastListed, because the
        // drop-off check below needs the earlier snapshot.
        var previousListed = _lastListed;
        _responsesSeen++;
        LogListChanges(listed);
        Calibrate(listed, now);

        foreach (var status in _status.Values)
        {
            if (listed.TryGetValue(status.Info.Guid.GuidHash, out var pos))
            {
                status.HasPosition = true;
                status.Position = pos;

                // A listed boss is up if we knew nothing about it, or if it is due and the
                // server's list is known to hold only living V Bloods.
                if (status.State is HuntState.Unknown or HuntState.NotDetected ||
                    (status.State == HuntState.Due && _serverListsDead == false))
                {
                    MarkAlive(status, "listed by server");
                }
            }
            else if (status.State == HuntState.Unknown)
            {
                status.State = HuntState.NotDetected;
            }
            else if (status.State == HuntState.Alive && _serverListsDead != true &&
                previousListed != null && previousListed.Contains(status.Info.Guid.GuidHash))
            {
                // It disappeared from the list between two looks.
                MarkDead(status, now, false, "dropped off the server list");
            }
        }
    }

    /// <summary>
    /// A listed boss seen dying settles whether the server's list removes dead bosses. The
    /// first response two seconds after the kill is checked for it.
    /// </summary>
    private static void StartCalibration(VBloodStatus status, double now)
    {
        if (_serverListsDead != null || _calibrationGuid != 0)
        {
            return;
        }

        // Only a boss present in the last list can show whether dying removes it.
        if (_lastListed == null || !_lastListed.Contains(status.Info.Guid.GuidHash))
        {
            return; // not one the server lists, cannot tell anything from it
        }

        _calibrationGuid = status.Info.Guid.GuidHash;
        // The 2s delay gives the server time to update its list, so an earlier response cannot
        // settle the question wrongly.
        _calibrationAfter = now + 2.0;
    }

    private static void Calibrate(Dictionary<int, float2> listed, double now)
    {
        if (_calibrationGuid == 0 || now < _calibrationAfter)
        {
            return;
        }

        // Still listed after a seen death means the list includes dead bosses. The result is
        // settled once and stays fixed until world teardown.
        _serverListsDead = listed.ContainsKey(_calibrationGuid);
        string name = VBloodCatalog.TryGet(_calibrationGuid, out var info) ? info.Name : _calibrationGuid.ToString();
        Core.Log.LogInfo(_serverListsDead == true
            ? $"Calibration: the server still lists {name} after it died, so its list includes dead V Bloods. " +
              "Timers will come from deaths seen nearby and from ghosts."
            : $"Calibration: {name} left the server list after it died, so the list only has living V Bloods. " +
              "Bosses killed anywhere will get timers.");
        _calibrationGuid = 0;
    }

    private static void LogListChanges(Dictionary<int, float2> listed)
    {
        static string Name(int guid) => VBloodCatalog.TryGet(guid, out var v) ? v.Name : guid.ToString();

        var current = new HashSet<int>(listed.Keys);
        if (_lastListed == null)
        {
            // First response after login: log which bosses are missing.
            var missing = VBloodCatalog.All.Where(v => !current.Contains(v.Guid.GuidHash)).Select(v => v.Name);
            Core.Log.LogInfo($"V Blood position response: {listed.Count} listed. Not listed: {string.Join(", ", missing)}.");
        }
        else
        {
            var appeared = current.Except(_lastListed).Select(Name).ToList();
            var vanished = _lastListed.Except(current).Select(Name).ToList();
            if (appeared.Count > 0)
            {
                Core.Log.LogInfo($"Server list: now listed {string.Join(", ", appeared)}.");
            }

            if (vanished.Count > 0)
            {
                Core.Log.LogInfo($"Server list: no longer listed {string.Join(", ", vanished)}.");
            }
        }

        _lastListed = current;

        if (Settings.Diagnostics)
        {
            foreach (var (guid, pos) in listed)
            {
                Core.Diag($"  listed {Name(guid)} at ({pos.x:0},{pos.y:0})");
            }
        }
    }

    private static void EnsureQueries()
    {
        // Queries belong to a World, so they are rebuilt when the client world changes.
        if (Core.Client == _queryWorld)
        {
            return;
        }

        var em = Core.EntityManager;
        _ghostQuery = BuildQuery(em, Il2CppType.Of<Buff>(), Il2CppType.Of<VbloodGhostBuff_Shared>());
        _trackQuery = BuildQuery(em, Il2CppType.Of<Buff>(), Il2CppType.Of<Script_BloodAltar_TrackVBloodUnit_Shared>());
        _unitQuery = BuildQuery(em, Il2CppType.Of<VBloodConsumeSource>(), Il2CppType.Of<Health>(),
            Il2CppType.Of<PrefabGUID>());
        _queryWorld = Core.Client;
    }

    private static EntityQuery BuildQuery(EntityManager em, params Il2CppSystem.Type[] all)
        => Core.BuildQuery(all);

    /// <summary>
    /// Clears all per-world state, including calibration, because a new world may be a different
    /// server with a different list behavior.
    /// </summary>
    public static void OnWorldTeardown()
    {
        _queryWorld = null;
        _ghostQuery = _trackQuery = _unitQuery = default;
        foreach (var status in _status.Values)
        {
            status.State = HuntState.Unknown;
            status.HasPosition = false;
            status.ClearDeath();
        }
        _loggedGhosts.Clear();
        _handledDeaths.Clear();
        _ghostTargets.Clear();

        _lastListed = null;
        _calibrationGuid = 0;
        _serverListsDead = null;
        TrackedUnit = default;
        PendingTrack = default;
        _pendingUntil = 0;
        _nextPollAt = _nextScanAt = _nextAutoTrackAt = 0;
        _responsesSeen = 0;
        _warnedNoResponse = false;
        _firstRequestAt = 0;
    }
}
