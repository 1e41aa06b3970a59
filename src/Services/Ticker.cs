using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using DragUI.Patches;
using ProjectM.Physics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DragUI.Services;

/// <summary>
/// The mod's clock, run from a Unity coroutine on a hidden, persistent host object so it
/// ticks every frame.
///
/// Each tick runs, in this order:
/// 1. server data and the trackers, only while in a world - so the panels read values
///    for this frame;
/// 2. the panels;
/// 3. the typing lock.
/// </summary>
internal static class Ticker
{
    static GameObject _host;
    static MonoBehaviour _behaviour;

    public static void Start()
    {
        // Starting twice would otherwise create a second host and tick everything twice each
        // frame.
        if (_host != null) return;

        _host = new GameObject("DragUI.Ticker");
        Object.DontDestroyOnLoad(_host);
        // Hidden and kept across scene loads, so a scene change can't end the coroutine.
        _host.hideFlags = HideFlags.HideAndDontSave;

        _behaviour = _host.AddComponent<IgnorePhysicsDebugSystem>();
        _behaviour.StartCoroutine(Loop().WrapToIl2Cpp());
    }

    /// <summary>Destroys the host, which stops the coroutine.</summary>
    public static void Stop()
    {
        if (_host != null) Object.Destroy(_host);
        _host = null;
        _behaviour = null;
    }

    static IEnumerator Loop()
    {
        while (true)
        {
            Tick();
            yield return null;
        }
    }

    static void Tick()
    {
        // Each stage has its own try, so a throwing tracker still lets the panels and the typing
        // lock run this frame; inside this block, though, one throw skips the trackers after it.
        try
        {
            // Gated on being in a world: the trackers read ECS components from the local
            // user's entity, which doesn't exist between worlds.
            if (Core.InGame)
            {
                // Server data and trackers first, so the panels read values for this frame.
                ServerData.Tick();
                VBloodTracker.Tick();
                BossAlarm.Tick();
                AutoTeleport.Tick();
                // The teleport ticker comes before the panels, so a listing finished this frame
                // shows up right away.
                TeleportStore.Tick();
                if (Settings.XpEnabled) ExperienceTracker.Tick();
                if (Settings.DpsEnabled) DamageMeter.Tick();
                if (Settings.SheetEnabled) PerkshopStats.Tick();
                if (Settings.LoadoutsEnabled) LoadoutService.Tick();
                if (Settings.StatChoicesEnabled) StatChoices.TickAll();
                if (Settings.StatChoicesEnabled || Settings.ClassesEnabled) ClassChoices.Tick();
                if (Settings.FamiliarsEnabled) FamiliarCatalog.Tick();
            }
        }
        catch (System.Exception ex)
        {
            Core.Log.LogError($"Tracker tick failed: {ex}");
        }

        // Panels next, outside the in-game gate so they keep working between worlds.
        try { DragUI.UI.UIManager.Tick(); }
        catch (System.Exception ex) { Core.Log.LogError($"UI tick failed: {ex}"); }

        // The typing lock, on the same tick as the panels.
        try { DragUI.Patches.TypingLock.Tick(); }
        catch (System.Exception ex) { Core.Log.LogError($"Typing lock tick failed: {ex}"); }
    }
}
