/*
 * Binds Core to the client world and clears per-world state when that world goes away. The bind
 * postfix runs on every GameDataManager update but returns early once Core is in game, before game
 * data is initialized, or when the world is already bound. Teardown calls each service's reset,
 * then Core.Reset last.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using Unity.Entities;
using DragUI.Services;
using DragUI.UI;

namespace DragUI.Patches;

// One file owns everything that observes the client world changing:
//   - Bind: GameDataManager.OnUpdate postfix binds Core to the world once game data is ready.
//   - Teardown: ClientBootstrapSystem.OnDestroy prefix resets Drag UI's per-world state
//     before the world is torn down, then resets Core.
[HarmonyPatch]
static class LifecyclePatches
{
    [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.OnUpdate))]
    [HarmonyPostfix]
    static void GameDataManagerOnUpdatePostfix(GameDataManager __instance)
    {
        try
        {
            // Cheap early exit on the common per-frame path once in game.
            if (Core.InGame || !__instance.GameDataInitialized) return;

            World world = __instance.World;
            // IsBoundTo stops a second Initialize for the same world.
            if (world == null || !world.IsCreated || Core.IsBoundTo(world)) return;

            // Clears tracker state before binding, so a newly bound world starts with an empty
            // tracker even without a teardown first.
            Services.VBloodTracker.OnWorldTeardown();
            Core.Initialize(world);
        }
        catch (Exception ex)
        {
            Core.Log.LogError($"Client world bind failed: {ex}");
        }
    }

    [HarmonyPatch(typeof(ClientBootstrapSystem), nameof(ClientBootstrapSystem.OnDestroy))]
    [HarmonyPrefix]
    static void ClientBootstrapSystemOnDestroyPrefix()
    {
        try
        {
            // Services are cleared before Core.Reset runs at the end.
            VBloodTracker.OnWorldTeardown();
            ChatKillFeed.OnWorldTeardown();
            ClickGuard.OnWorldTeardown();
            TypingLock.OnWorldTeardown();
            FamiliarService.OnWorldTeardown();
            FamiliarCatalog.OnWorldTeardown();
            BossAlarm.OnWorldTeardown();
            Notifications.OnWorldTeardown();
            AutoTeleport.OnWorldTeardown();
            TeleportStore.OnWorldTeardown();
            ExperienceTracker.OnWorldTeardown();
            DamageMeter.OnWorldTeardown();
            BloodcraftStats.OnWorldTeardown();
            PerkshopStats.OnWorldTeardown();
            CooldownTester.OnWorldTeardown();
            LoadoutService.OnWorldTeardown();
            LoadoutStore.OnWorldTeardown();
            StatChoices.OnWorldTeardown();
            ClassChoices.OnWorldTeardown();
            ServerData.OnWorldTeardown();
            Core.Reset();
        }
        catch (Exception ex)
        {
            // If one reset throws, the resets after it and Core.Reset are skipped.
            Core.Log.LogError($"Teardown reset failed: {ex}");
        }
    }
}
