/*
 * Runs before ClientChatSystem.OnUpdate and passes each received server chat message to the mod's
 * handlers in a fixed order. When a handler claims a message, its entity is destroyed and the loop
 * moves on, so later handlers never see it. Other handlers only observe and leave the message in
 * place. Most handlers are gated by Settings flags, but TeleportStore, ChatKillFeed and
 * AutoTeleport see messages with any settings.
 */
using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using DragUI.Services;

namespace DragUI.Patches;

[HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
static class ChatPatch
{
    /// <summary>
    /// Harmony runs this prefix ahead of other prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(ClientChatSystem __instance)
    {
        if (!Core.InGame) return;
        try
        {
            // The Temp allocation is released in the finally below, even if a handler throws.
            var entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var entity in entities)
                {
                    if (!entity.Has<ChatMessageServerEvent>()) continue;
                    var chatEvent = entity.Read<ChatMessageServerEvent>();
                    var message = chatEvent.MessageText.Value;
                    // Checked first and with no setting gate, so it wins any message the later
                    // handlers would also accept.
                    if (TeleportStore.OnServerMessage(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                    if (Settings.FamiliarsEnabled && FamiliarCatalog.OnServerMessage(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                    if (Settings.StatChoicesEnabled && StatChoices.OnServerMessageAll(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                    // Class replies are only claimed while one of the class features is on;
                    // otherwise the server's class messages stay visible.
                    if ((Settings.StatChoicesEnabled || Settings.ClassesEnabled) && ClassChoices.OnServerMessage(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                    // These observers see every message not claimed above, including ones
                    // PerkshopStats or ExperienceTracker claim next.
                    ChatKillFeed.OnServerMessage(chatEvent.MessageType, message, chatEvent.TimeUTC);
                    if (Settings.FamiliarsEnabled) FamiliarService.OnServerMessage(chatEvent.MessageType, message);
                    if (Settings.SheetEnabled || Settings.LoadoutsEnabled || Settings.StatChoicesEnabled || Settings.ClassesEnabled)
                        BloodcraftStats.OnServerMessage(chatEvent.MessageType, message);
                    AutoTeleport.OnServerMessage(chatEvent.MessageType, message);
                    if (Settings.SheetEnabled && PerkshopStats.OnServerMessage(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                    if (Settings.XpEnabled && ExperienceTracker.OnServerMessage(chatEvent.MessageType, message))
                    {
                        Core.EntityManager.DestroyEntity(entity);
                        continue;
                    }
                }
            }
            finally
            {
                entities.Dispose();
            }
        }
        catch (Exception ex)
        {
            // An exception abandons the rest of this batch, and the remaining entities are left
            // untouched.
            Core.Diag($"Chat read skipped: {ex.Message}");
        }
    }
}
