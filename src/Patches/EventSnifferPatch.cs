using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using ProjectM.Network;
using DragUI.Services;

namespace DragUI.Patches;

// Developer tooling: only active with the Diagnostics config on. Logs every networked
// client event before the serializer sends it.
[HarmonyPatch(typeof(SerializeAndSendClientEventsSystem), nameof(SerializeAndSendClientEventsSystem.OnUpdate))]
static class EventSnifferPatch
{
    static void Prefix(SerializeAndSendClientEventsSystem __instance)
    {
        // Off by default in normal play, so the serializer sees no extra work.
        if (!Settings.Diagnostics || !Core.InGame) return;
        try
        {
            // The entities are read before the serializer runs and consumes them; the Temp array
            // is disposed in finally.
            var entities = __instance._Query.ToEntityArray(Allocator.Temp);
            try
            {
                // Only logs; entities are not changed or removed.
                foreach (var entity in entities) GameInspector.LogSentEvent(entity);
            }
            finally
            {
                entities.Dispose();
            }
        }
        catch (Exception ex)
        {
            Core.Diag($"Event sniffer skipped: {ex.Message}");
        }
    }
}
