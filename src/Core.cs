using System;
using Unity.Entities;
using ProjectM;
using ProjectM.Scripting;

namespace DragUI;

/// <summary>
/// Central access point for the current client world and its systems.
/// These are resolved lazily and simply re-resolved after they go stale
/// (e.g. ESC to the menu and back).
/// </summary>
internal static class Core
{
    /// <summary>
    /// Bound client world; null until Initialize runs, and Reset clears it along with every cache
    /// derived from it.
    /// </summary>
    private static World _client;
    private static ClientScriptMapper _clientScriptMapper;
    /// <summary>
    /// Keeps the server-time warning to one log line per bound world; Reset clears it so a new
    /// world can warn again.
    /// </summary>
    private static bool _warnedBadServerTime;

    public static BepInEx.Logging.ManualLogSource Log => Plugin.LogInstance;

    /// <summary>True once the client world exists (i.e. we're past the main menu). Not InGame — use that for gameplay-only work.</summary>
    public static bool IsReady => _client != null && _client.IsCreated;

    public static World Client => _client;

    public static EntityManager EntityManager
    {
        get
        {
            return _client.EntityManager;
        }
    }

    /// <summary>The client's script mapper system, which holds the ClientGameManager and its ServerTime.</summary>
    public static ClientScriptMapper ClientScriptMapper
    {
        get
        {
            if (_clientScriptMapper == null)
            {
                // Cached after the first lookup; Reset drops it so a new world never reuses a
                // system from the old one.
                _clientScriptMapper = _client.GetExistingSystemManaged<ClientScriptMapper>();
            }
            return _clientScriptMapper;
        }
    }

    /// <summary>Reads ClientScriptMapper.ClientGameManager.ServerTime.Time — the replicated server clock, Unix-epoch seconds.</summary>
    public static bool TryGetServerTime(out double serverTime)
    {
        // Zeroed first so a failed read never hands the caller a leftover value.
        serverTime = 0;
        try
        {
            serverTime = ClientScriptMapper._ClientGameManager.ServerTime.Time;
        }
        catch (Exception ex)
        {
            // Throws if the game manager hasn't loaded yet (or IL2CPP drift) — caller falls back.
            if (!_warnedBadServerTime)
            {
                Log.LogWarning($"Couldn't read server time: {ex.Message}");
            }
            // Set on both failure paths so repeated polling before the game manager loads logs a
            // single warning.
            _warnedBadServerTime = true;
            return false;
        }
        // NaN, infinity, zero and negatives all count as not ready, so the caller waits instead of
        // anchoring on a bogus clock.
        if (!double.IsFinite(serverTime) || serverTime <= 0)
        {
            if (!_warnedBadServerTime)
            {
                Log.LogWarning($"Server time not usable yet ({serverTime}); exact timers wait for it.");
            }
            _warnedBadServerTime = true;
            return false;
        }
        return true;
    }

    /// <summary>Converts a server-clock timestamp to local Time.realtimeSinceStartup. Returns false when either clock isn't usable yet.</summary>
    public static bool TryServerToLocal(double serverTimestamp, out double local)
    {
        local = 0;
        // Require a usable sample now (it may not be at boot): the mapping is "server offset + local elapsed",
        // so a fixed offset anchored on a *stale* sample would land every arrival early by however long the
        // server clock has since run. Waiting for a sample keeps every timer exact regardless of when it starts.
        if (!double.IsFinite(serverTimestamp) || serverTimestamp <= 0 || !TryGetServerTime(out var now))
        {
            return false;
        }
        // Example: server now 1000, timestamp 1030, local Now 50 gives local 80, thirty seconds
        // ahead on the local clock.
        local = Services.VBloodTracker.Now + (serverTimestamp - now);
        // A huge timestamp can still push the sum to infinity, so the result is checked again.
        return double.IsFinite(local);
    }

    // --- Local player ---------------------------------------------------

    private static Entity _localCharacter = Entity.Null;
    private static Entity _localUser = Entity.Null;

    public static Entity LocalCharacter
    {
        get
        {
            if (!IsReady)
            {
                return Entity.Null;
            }
            // A destroyed or never-found character triggers a new lookup, so a respawn or world
            // change is picked up without an explicit reset.
            if (!_localCharacter.Exists())
            {
                // On failure the out parameter has already overwritten the cache, so the next call
                // retries the lookup.
                if (!ConsoleShared.TryGetLocalCharacterInCurrentWorld(out _localCharacter, _client))
                {
                    return Entity.Null;
                }
            }
            return _localCharacter;
        }
    }

    public static Entity LocalUser
    {
        get
        {
            if (!IsReady)
            {
                return Entity.Null;
            }
            if (!_localUser.Exists())
            {
                // Same stale-entity refresh as the character: a failed lookup returns Null and
                // retries on the next access.
                if (!ConsoleShared.TryGetLocalUserInCurrentWorld(out _localUser, _client))
                {
                    return Entity.Null;
                }
            }
            return _localUser;
        }
    }

    /// <summary>
    /// Reading LocalCharacter also refreshes the cached character as a side effect.
    /// </summary>
    public static bool InGame => IsReady && LocalCharacter != Entity.Null;

    /// <summary>True when this client world is the one we bound to.</summary>
    public static bool IsBoundTo(World world)
    {
        // Compares native world pointers rather than managed wrappers, since two wrappers can
        // refer to the same world.
        return _client != null && world != null && _client.Pointer == world.Pointer;
    }

    /// <summary>Bind to a client world once it's ready (main thread only).</summary>
    public static void Initialize(World world)
    {
        // Rebinding to the same world keeps the caches; any other world clears them first so no
        // entity or system from the old world survives.
        if (IsBoundTo(world))
        {
            return;
        }
        Reset();
        _client = world;
        Log.LogInfo($"Client world bound ({world.Name}).");
    }

    /// <summary>Drop cached state (on world change).</summary>
    public static void Reset()
    {
        _client = null;
        _clientScriptMapper = null;
        _warnedBadServerTime = false;
        _localCharacter = Entity.Null;
        _localUser = Entity.Null;
    }

    /// <summary>The local character's x/z position (Y is up in VRising).</summary>
    public static bool TryGetLocalPosition(out Unity.Mathematics.float2 position)
    {
        position = default;
        var character = LocalCharacter;
        // Has is checked before Read, because Read would silently return a zero matrix and place
        // the player at the origin.
        if (character == Entity.Null || !character.Has<Unity.Transforms.LocalToWorld>())
        {
            return false;
        }
        var p = character.Read<Unity.Transforms.LocalToWorld>().Position;
        // Y is dropped; callers work in the horizontal x/z plane.
        position = new Unity.Mathematics.float2(p.x, p.z);
        return true;
    }

    /// <summary>
    /// Builds a query with the given components all readonly. The caller owns the
    /// query and must dispose it.
    /// </summary>
    public static EntityQuery BuildQuery(params Il2CppSystem.Type[] all)
    {
        var builder = new EntityQueryBuilder(Unity.Collections.Allocator.Temp);
        foreach (var t in all)
        {
            builder.AddAll(ComponentType.ReadOnly(t));
        }
        var query = EntityManager.CreateEntityQuery(ref builder);
        // The builder is only needed until the query exists, so its Temp allocation is freed here;
        // the query itself stays alive.
        builder.Dispose();
        return query;
    }

    /// <summary>Debug log, gated on the Diagnostics config.</summary>
    public static void Diag(string message)
    {
        if (Settings.Diagnostics)
        {
            Log.LogInfo($"[diag] {message}");
        }
    }
}
