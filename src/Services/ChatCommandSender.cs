using System;
using Il2CppInterop.Runtime;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace DragUI.Services;

/// <summary>
/// Server chat commands from the client, sent by creating the chat message
/// network event entity directly with the local character and user as sender.
/// </summary>
internal static class ChatCommandSender
{
    /// <summary>The components of the chat event entity the client creates.</summary>
    private static ComponentType[] _components;
    /// <summary>
    /// Built once on first use and reused for every command, so the type array is not reallocated
    /// per send.
    /// </summary>
    private static ComponentType[] Components => _components ??=
    [
        ComponentType.ReadOnly(Il2CppType.Of<FromCharacter>()),
        ComponentType.ReadOnly(Il2CppType.Of<NetworkEventType>()),
        ComponentType.ReadOnly(Il2CppType.Of<SendNetworkEventTag>()),
        ComponentType.ReadOnly(Il2CppType.Of<ChatMessageEvent>()),
    ];

    private static readonly NetworkEventType _eventType = new()
    {
        IsAdminEvent = false,
        EventId = NetworkEvents.EventId_ChatMessageEvent,
        IsDebugEvent = false,
    };

    /// <summary>
    /// Sends a chat command as a System chat message event addressed to the
    /// local user. Returns false when not in game or when sending fails.
    /// </summary>
    public static bool TrySend(string command)
    {
        if (string.IsNullOrWhiteSpace(command) || !Core.InGame) return false;

        var character = Core.LocalCharacter;
        var user = Core.LocalUser;
        // The receiver is read from the user's NetworkId below, so a user without one cannot be
        // addressed and is refused here.
        if (character == Entity.Null || user == Entity.Null
            || !user.Has<NetworkId>())
            return false;

        try
        {
            var entityManager = Core.EntityManager;
            // The entity is created with all four components at once; the writes below only fill
            // them in.
            var entity = entityManager.CreateEntity(Components);

            entity.Write(new FromCharacter { Character = character, User = user });
            entity.Write(_eventType);
            // FixedString512Bytes caps the text at its byte capacity, so a very long command
            // cannot be carried whole.
            entity.Write(new ChatMessageEvent
            {
                MessageText = new FixedString512Bytes(command),
                MessageType = ChatMessageType.System,
                ReceiverEntity = user.Read<NetworkId>(),
            });

            Core.Diag($"Sent command: {command}");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while creating or filling the entity is logged and reported as false
            // rather than thrown to the caller.
            Core.Log.LogWarning($"Couldn't send '{command}': {ex.Message}");
            return false;
        }
    }
}
