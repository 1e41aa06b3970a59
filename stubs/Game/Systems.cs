// Stand-in for the game's client systems (ProjectM, .Scripting, .UI, .Physics) that the plug-in patches or reads.
using System.Runtime.CompilerServices;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace ProjectM
{
    /// <summary>Holds the game data; GameDataInitialized is true once the world is set up.</summary>
    public class GameDataManager : SystemBase
    {
        public bool GameDataInitialized;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    /// <summary>Connects the client to the server; OnDestroy runs when the client leaves the world.</summary>
    public class ClientBootstrapSystem : SystemBase
    {
        public ProjectM.Network.HailMessage HailMessageStruct;
        public ProjectM.Network.ConnectData _LastConnectData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnDestroy() { }
    }

    public static class ConsoleShared
    {
        private static World _world;
        private static Entity _character;
        private static Entity _user;

        /// <summary>Records the local player's entities (what the game learns on connecting).</summary>
        internal static void SetLocal(World world, Entity character, Entity user)
        {
            _world = world;
            _character = character;
            _user = user;
        }

        public static bool TryGetLocalCharacterInCurrentWorld(out Entity character, World world)
            => TryGet(_character, world, out character);

        public static bool TryGetLocalUserInCurrentWorld(out Entity user, World world)
            => TryGet(_user, world, out user);

        private static bool TryGet(Entity local, World world, out Entity entity)
        {
            entity = world != null && world == _world && world.IsCreated && world.EntityManager.Exists(local) ? local : Entity.Null;
            return entity != Entity.Null;
        }
    }

    public interface IInputContext { }

    /// <summary>Keeps the registered input contexts.</summary>
    public class InputActionSystem : SystemBase
    {
        private readonly List<IInputContext> _contexts = new();

        public void AddInputContext(IInputContext context, World world, int priority)
        {
            if (!_contexts.Contains(context)) _contexts.Add(context);
        }

        public void RemoveInputContext(IInputContext context) => _contexts.Remove(context);

        public bool IsContextRegistered(IInputContext context) => _contexts.Contains(context);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    public class GameplayInputSystem : SystemBase
    {
        public InputActionSystem _InputActionSystem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    public class AbilityInputSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public Dictionary<PrefabGUID, Entity> _PrefabLookupMap = new();
    }
}

namespace ProjectM.Scripting
{
    public struct ServerTime
    {
        /// <summary>The server's clock, Unix seconds.</summary>
        public double Time;
    }

    public class ClientGameManager
    {
        public ServerTime ServerTime;
    }

    public class ClientScriptMapper : SystemBase
    {
        public ClientGameManager _ClientGameManager;
    }
}

namespace ProjectM.UI
{
    /// <summary>Turns the chat events from the server into chat lines.</summary>
    public class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;

        /// <summary>The input context that the chat box registers while it has the focus.</summary>
        public class ChatFocusedInputContext : IInputContext
        {
            public T Cast<T>() where T : class => (T)(object)this;
        }

        protected internal override void OnCreate()
            => _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<ProjectM.Network.ChatMessageServerEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var entities = _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                if (!EntityManager.TryGetComponentData(entity, out ProjectM.Network.ChatMessageServerEvent chat)) continue;
                Console.WriteLine($"chat: {chat.MessageText.Value}");
                EntityManager.DestroyEntity(entity);
            }
        }
    }

    /// <summary>Buffer element of a positions response: one V Blood unit and where it is (x/z).</summary>
    public struct VBloodPosition
    {
        public PrefabGUID UnitPrefabGuid;
        public float2 Position;
    }

    /// <summary>Marks the server's answer to GetVBloodPositionsEvent; the entity carries a VBloodPosition buffer.</summary>
    public struct GetVBloodPositionsResponseEvent { }

    /// <summary>Reads the server's V Blood positions response into Positions and consumes it.</summary>
    public class GetVBloodsPositionResponseSystem : SystemBase
    {
        public EntityQuery _ResponseEntityQuery;
        public Il2CppSystem.Collections.Generic.List<VBloodPosition> Positions = new();

        protected internal override void OnCreate()
            => _ResponseEntityQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<GetVBloodPositionsResponseEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var entities = _ResponseEntityQuery.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                Positions.Clear();
                if (EntityManager.HasBuffer<VBloodPosition>(entity))
                    foreach (var position in EntityManager.GetBuffer<VBloodPosition>(entity, true))
                        Positions.Add(position);
                EntityManager.DestroyEntity(entity);
            }
        }
    }
}

namespace ProjectM.Physics
{
    /// <summary>A game behaviour with no work of its own.</summary>
    public class IgnorePhysicsDebugSystem : UnityEngine.MonoBehaviour { }
}
