using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;
using DragUI.UI;

namespace DragUI.Patches;

// While any Drag UI input field holds focus, register the chat box's own input context so
// typed keys don't reach the game's hotkeys; remove it again once typing stops.
[HarmonyPatch]
static class TypingLock
{
    /// <summary>
    /// A 0.2 s grace keeps the lock on while focus moves between fields and briefly reports no
    /// field.
    /// </summary>
    const double ReleaseGraceSeconds = 0.2; // focus jumps between fields pass through null
    /// <summary>
    /// Priority passed to AddInputContext for the chat context.
    /// </summary>
    const int InputContextPriority = 100;

    static InputActionSystem? _inputActions;
    static World? _inputWorld;
    static ClientChatSystem.ChatFocusedInputContext? _contextObject;
    static IInputContext? _context;
    static bool _registered;
    static double _releaseAt;
    static double _retryAt;
    static bool _loggedOnce;

    public static bool Active { get; private set; }

    // Keep the first InputActionSystem the gameplay input system exposes.
    [HarmonyPatch(typeof(GameplayInputSystem), nameof(GameplayInputSystem.OnUpdate))]
    [HarmonyPrefix]
    static void CaptureInputActions(GameplayInputSystem __instance)
    {
        // Only the first non-null system is kept; teardown clears it so the next world can capture
        // again.
        if (_inputActions != null) return;
        try
        {
            var inputActions = __instance._InputActionSystem;
            if (inputActions == null) return;
            _inputActions = inputActions;
            // The world is stored so Tick can tell when the captured system's world no longer
            // exists.
            _inputWorld = inputActions.World;
        }
        catch (Exception ex)
        {
            Core.Diag($"Typing lock: couldn't find the input system yet: {ex.Message}");
        }
    }

    // Called once per frame while the mod window exists.
    public static void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;
        var typing = Settings.LockKeysWhileTyping && Core.InGame && UIManager.TypingInUI;
        // Each typing frame pushes the release time forward, so Active stays true until 0.2 s
        // after typing ends.
        if (typing) _releaseAt = now + ReleaseGraceSeconds;
        Active = typing || now < _releaseAt;
        // Nothing to do when the registration already matches the wanted state.
        if (Active == _registered) return;
        // Without a captured system, or during a back-off after a failure, the change waits for a
        // later frame.
        if (_inputActions == null || now < _retryAt) return;
        try
        {
            // The captured world is gone: drop everything and wait for a fresh system.
            if (_inputWorld == null || !_inputWorld.IsCreated) { OnWorldTeardown(); return; }

            if (Active)
            {
                Core.Diag("Typing lock: adding the input context...");
                // The context object is created once and reused, so the same instance is added and
                // later removed.
                _contextObject ??= new ClientChatSystem.ChatFocusedInputContext();
                _context ??= _contextObject.Cast<IInputContext>();
                // IsContextRegistered avoids adding the context a second time.
                if (!_inputActions.IsContextRegistered(_context))
                    _inputActions.AddInputContext(_context, _inputWorld, InputContextPriority);
                _registered = true;
                Core.Diag("Typing lock: on.");
                if (!_loggedOnce) Core.Log.LogInfo("Typing lock engaged (game keys are blocked while typing in the mod).");
                _loggedOnce = true;
            }
            else
            {
                Core.Diag("Typing lock: removing the input context...");
                if (_context != null && _inputActions.IsContextRegistered(_context))
                    _inputActions.RemoveInputContext(_context);
                _registered = false;
                Core.Diag("Typing lock: off.");
            }
        }
        catch (Exception ex)
        {
            // Not flipping _registered: a failed add leaves it false, a failed remove
            // leaves it true, and a later tick retries the real operation.
            Core.Diag($"Typing lock {(Active ? "add" : "remove")} failed, retrying: {ex.Message}");
            // After a failure, retries are spaced at least half a second apart.
            _retryAt = now + 0.5;
        }
    }

    // Called from the single teardown notifier (LifecyclePatches).
    public static void OnWorldTeardown()
    {
        // The context belongs to the old input system, so it is dropped along with it rather than
        // reused.
        _inputActions = null;
        _inputWorld = null;
        _contextObject = null;
        _context = null;
        _registered = false;
        // Zeroing the release and retry times lets the next world start unlocked and retry at
        // once.
        _releaseAt = 0;
        _retryAt = 0;
        Active = false;
    }
}
