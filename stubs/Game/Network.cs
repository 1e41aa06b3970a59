// Stand-in for ProjectM.Network: users, chat and client network events, their ids, and the system that sends them.
using System.Runtime.CompilerServices;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Network
{
    public struct User
    {
        public FixedString64Bytes CharacterName;
    }

    public struct NetworkId
    {
        public int Index;
    }

    /// <summary>Who sends a client event.</summary>
    public struct FromCharacter
    {
        public Entity Character;
        public Entity User;
    }

    public struct NetworkEventType
    {
        public int EventId;
        public bool IsAdminEvent;
        public bool IsDebugEvent;
    }

    /// <summary>Marks an entity as a client event waiting to be sent.</summary>
    public struct SendNetworkEventTag { }

    public enum ChatMessageType { Local, Team, Global, Whisper, Region, System }

    public enum ServerChatMessageType { Local, Team, Global, Whisper, Region, Lore, System }

    public struct ChatMessageEvent
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }

    /// <summary>A chat line from the server, as the client receives it.</summary>
    public struct ChatMessageServerEvent
    {
        public FixedString512Bytes MessageText;
        public ServerChatMessageType MessageType;
        /// <summary>Unix seconds at which the server sent it.</summary>
        public long TimeUTC;
    }

    public struct GetVBloodPositionsEvent { }
    public struct StartTrackVBloodUnitEventV2 { public PrefabGUID HuntTarget; }
    public struct StopTrackVBloodUnitEvent { }

    public struct EquipItemEvent
    {
        public int SlotIndex;
        public bool IsCosmetic;
    }

    public struct ActivateVBloodAbilityEvent
    {
        public PrefabGUID AbilityGUID;
        public bool PrimarySlot;
    }

    public struct EquipSpellSchoolPassive
    {
        public PrefabGUID Passive;
        public int Slot;
    }

    public struct UnEquipSpellSchoolPassive { public int Slot; }

    /// <summary>The id of each client event (ids of the stand-in's own choosing).</summary>
    public static class NetworkEvents
    {
        public static int EventId_ChatMessageEvent => 1;
        public static int EventId_GetVBloodPositionsEvent => 2;
        public static int EventId_StartTrackVBloodUnitEventV2 => 3;
        public static int EventId_StopTrackVBloodUnitEvent => 4;
        public static int EventId_EquipItemEvent => 5;
        public static int EventId_ActivateVBloodAbilityEvent => 6;
        public static int EventId_EquipSpellSchoolPassive => 7;
        public static int EventId_UnEquipSpellSchoolPassive => 8;
    }

    /// <summary>The server's hail on connecting: its name and session id.</summary>
    public struct HailMessage
    {
        public FixedString64Bytes Name;
        public FixedString64Bytes SessionGuid;
    }

    public struct ConnectData
    {
        public FixedString64Bytes ConnectAddress;
    }

    /// <summary>Sends each client event entity to the server and destroys it.</summary>
    public class SerializeAndSendClientEventsSystem : SystemBase
    {
        public EntityQuery _Query;

        protected internal override void OnCreate()
            => _Query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var entities = _Query.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                if (!EntityManager.Exists(entity)) continue;
                StandIn.Server.Receive(World, entity);
                EntityManager.DestroyEntity(entity);
            }
        }
    }
}
