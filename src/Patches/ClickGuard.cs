using System;
using HarmonyLib;
using ProjectM;
using Unity.Entities;
using UnityEngine;
using DragUI.UI;

namespace DragUI.Patches;

// While the pointer is over any Drag UI element and a mouse button is active, skip the
// game's ability input processing for the frame and cancel any pending cast, so clicking
// the panel doesn't also cast the ability underneath.
//
// Phantom arm: after ArmPhantomGuard, every frame with the left button up cancels a pending
//   primary cast. The guard disarms once the left button is held off the UI or after
//   PhantomGuardSeconds.
[HarmonyPatch(typeof(AbilityInputSystem), nameof(AbilityInputSystem.OnUpdate))]
static class ClickGuard
{
    /// <summary>
    /// Three seconds after arming, the phantom guard gives up even if the left button was never
    /// pressed off the UI.
    /// </summary>
    const double PhantomGuardSeconds = 3d;
    /// <summary>
    /// Numeric cast to the game's enum; a pending cast with this input is treated as the primary
    /// attack.
    /// </summary>
    const ButtonInputAction PrimaryCastInput = (ButtonInputAction)100;

    static bool _phantomArmed;
    static double _phantomArmedAt;

    public static void ArmPhantomGuard()
    {
        _phantomArmed = true;
        _phantomArmedAt = Time.realtimeSinceStartupAsDouble;
    }

    // Called from the single world-teardown notifier (LifecyclePatches): disarm only.
    public static void OnWorldTeardown()
    {
        _phantomArmed = false;
    }

    static bool Prefix()
    {
        try
        {
            // Returning true lets the game's ability input run as normal.
            if (!Settings.BlockClicksOverUI || !Core.InGame) return true;
            var overUI = UIManager.PointerOverUI;
            var mouseButton = MouseButtonActive();

            if (overUI && mouseButton)
            {
                CancelCast(onlyPrimary: false);
                // Returning false skips the game's AbilityInputSystem update for this frame.
                return false;
            }
            if (_phantomArmed)
            {
                // && binds tighter than ||: disarm when the left button is held off the UI, or on
                // timeout regardless of buttons.
                if (Input.GetMouseButton(0) && !overUI
                    || Time.realtimeSinceStartupAsDouble - _phantomArmedAt > PhantomGuardSeconds)
                    _phantomArmed = false;
                else if (!Input.GetMouseButton(0))
                    CancelCast(onlyPrimary: true);
            }
        }
        catch (Exception ex) { Core.Diag($"Click guard skipped: {ex.Message}"); }
        // Any exception falls through here so game input is never blocked by a failure.
        return true;
    }

    // True while Unity reports a mouse button as active this frame (held or just released).
    static bool MouseButtonActive()
        => Input.GetMouseButton(0) || Input.GetMouseButtonUp(0)
        || Input.GetMouseButton(1) || Input.GetMouseButtonUp(1);

    // Interrupts the local character's cast: Interrupt + CastInput = None, and clears the
    // queued and prepared cast groups. With onlyPrimary, only a pending primary cast is cancelled.
    static void CancelCast(bool onlyPrimary)
    {
        var character = Core.LocalCharacter;
        if (character == Entity.Null || !character.Has<EntityAbilityInput>()) return;
        var state = character.Read<EntityAbilityInput>();
        if (onlyPrimary && state.CastInput != PrimaryCastInput) return;
        // Nothing pending and nothing queued means there is no cast to interrupt, so the write is
        // skipped.
        if (!onlyPrimary && state.CastInput == ButtonInputAction.None && state.QueuedCastGroup == Entity.Null)
            return;
        state.Interrupt = true;
        state.CastInput = ButtonInputAction.None;
        state.QueuedCastGroup = Entity.Null;
        state.PrepareCastGroup = Entity.Null;
        // The modified copy must be written back; Read returns a value, not a reference.
        character.Write(state);
    }
}
