using System;
using HarmonyLib;
using ProjectM.UI;

namespace DragUI.Patches;

// Prefix captures whether a V Blood positions response is present; postfix runs after the
// game's own processing so the resolved Positions list is fresh.
[HarmonyPatch(typeof(GetVBloodsPositionResponseSystem), nameof(GetVBloodsPositionResponseSystem.OnUpdate))]
static class PositionResponsePatch
{
    static void Prefix(GetVBloodsPositionResponseSystem __instance, out bool __state)
    {
        // Defaults to false so the postfix does nothing when the prefix throws or the player is
        // not in game.
        __state = false;
        try
        {
            // Checked before the game's update, which consumes the response entities.
            if (Core.InGame)
                __state = !__instance._ResponseEntityQuery.IsEmptyIgnoreFilter;
        }
        catch (Exception ex)
        {
            Core.Diag($"Position response prefix skipped: {ex.Message}");
        }
    }

    static void Postfix(GetVBloodsPositionResponseSystem __instance, bool __state)
    {
        // Without a response this frame the Positions list is stale, so it is not forwarded.
        if (!__state) return;
        try
        {
            Services.VBloodTracker.OnPositionsResponse(__instance.Positions);
        }
        catch (Exception ex)
        {
            Core.Log.LogError($"Handling V Blood positions failed: {ex}");
        }
    }
}
