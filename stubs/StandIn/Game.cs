// Stand-in for the game client and its server: sets up the client world, runs its systems, plays the server's side.
using System.Reflection;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace StandIn
{
    /// <summary>One client event that reached the server: its event type's name and the event component's value.</summary>
    public sealed record SentEvent(string EventType, object Event);

    /// <summary>The host's side of the game: the client world, its systems and the local player.</summary>
    public static class Game
    {
        private static double _serverStart;

        public static World World { get; private set; }
        public static Entity LocalCharacter { get; private set; }
        public static Entity LocalUser { get; private set; }

        /// <summary>Each network event that the send system consumed, oldest first.</summary>
        public static IReadOnlyList<SentEvent> Sent => Server.Sent;

        public static void ClearSent() => Server.Sent.Clear();

        public static void Start(string serverName, string sessionGuid, string characterName)
        {
            if (World != null) World.IsCreated = false;
            Server.Sent.Clear();
            _serverStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Engine.Clock;

            var world = new World("Client_World");
            World = world;
            world.CreateSystemManaged<GameDataManager>();
            world.CreateSystemManaged<ClientChatSystem>();
            world.CreateSystemManaged<GetVBloodsPositionResponseSystem>();
            world.CreateSystemManaged<SerializeAndSendClientEventsSystem>();
            var inputActions = world.CreateSystemManaged<InputActionSystem>();
            world.CreateSystemManaged<GameplayInputSystem>()._InputActionSystem = inputActions;
            world.CreateSystemManaged<AbilityInputSystem>();
            world.CreateSystemManaged<PrefabCollectionSystem>();
            world.CreateSystemManaged<ClientScriptMapper>()._ClientGameManager =
                new ClientGameManager { ServerTime = new ServerTime { Time = _serverStart + Engine.Clock } };
            var bootstrap = world.CreateSystemManaged<ClientBootstrapSystem>();
            bootstrap.HailMessageStruct = new HailMessage { Name = serverName ?? string.Empty, SessionGuid = sessionGuid ?? string.Empty };
            bootstrap._LastConnectData = new ConnectData { ConnectAddress = "127.0.0.1:9876" };

            var em = world.EntityManager;
            LocalUser = em.CreateEntity();
            em.AddComponentData(LocalUser, new User { CharacterName = characterName ?? string.Empty });
            em.AddComponentData(LocalUser, new NetworkId { Index = 1 });

            LocalCharacter = em.CreateEntity();
            em.AddComponentData(LocalCharacter, new PrefabGUID(38526109));
            em.AddComponentData(LocalCharacter, new LocalToWorld { Position = new float3(0, 0, 0) });
            em.AddComponentData(LocalCharacter, new Health { Value = 500, MaxHealth = new ModifiableFloat { _Value = 500 } });
            em.AddComponentData(LocalCharacter, new UnitStats { PhysicalPower = new ModifiableFloat { _Value = 10 }, SpellPower = new ModifiableFloat { _Value = 10 } });
            em.AddComponentData(LocalCharacter, new VampireSpecificAttributes
            {
                PhysicalCriticalStrikeDamage = new ModifiableFloat { _Value = 1.5f },
                SpellCriticalStrikeDamage = new ModifiableFloat { _Value = 1.5f },
            });
            em.AddComponentData(LocalCharacter, new AbilityBar_Shared());
            em.AddComponentData(LocalCharacter, new LifeLeech());
            em.AddComponentData(LocalCharacter, new Movement { Speed = new ModifiableFloat { _Value = 5 } });
            em.AddComponentData(LocalCharacter, new Equipment());
            em.AddComponentData(LocalCharacter, new Blood());
            em.AddComponentData(LocalCharacter, new EntityAbilityInput());
            em.AddBuffer<BuffBuffer>(LocalCharacter);
            em.AddBuffer<AbilityGroupSlotBuffer>(LocalCharacter);
            em.AddBuffer<ActivePassivesBuffer>(LocalCharacter);
            em.AddBuffer<InventoryInstanceElement>(LocalCharacter);
            ConsoleShared.SetLocal(world, LocalCharacter, LocalUser);

            world.GetExistingSystemManaged<GameDataManager>().GameDataInitialized = true;
        }

        /// <summary>One frame of the game's systems; now is the simulated clock in seconds.</summary>
        public static void UpdateSystems(double now)
        {
            var world = World;
            if (world == null || !world.IsCreated) return;
            var mapper = world.GetExistingSystemManaged<ClientScriptMapper>();
            if (mapper._ClientGameManager != null)
                mapper._ClientGameManager.ServerTime = new ServerTime { Time = _serverStart + now };

            world.GetExistingSystemManaged<GameDataManager>().OnUpdate();
            world.GetExistingSystemManaged<ClientChatSystem>().OnUpdate();
            world.GetExistingSystemManaged<GetVBloodsPositionResponseSystem>().OnUpdate();
            world.GetExistingSystemManaged<SerializeAndSendClientEventsSystem>().OnUpdate();
            world.GetExistingSystemManaged<GameplayInputSystem>().OnUpdate();
            world.GetExistingSystemManaged<InputActionSystem>().OnUpdate();
            world.GetExistingSystemManaged<AbilityInputSystem>().OnUpdate();
        }

        /// <summary>A chat line from the server (a System line unless told otherwise).</summary>
        public static void ServerSays(string text, ServerChatMessageType type = ServerChatMessageType.System)
        {
            var em = World.EntityManager;
            var entity = em.CreateEntity();
            em.AddComponentData(entity, new ChatMessageServerEvent
            {
                MessageText = new FixedString512Bytes(text),
                MessageType = type,
                TimeUTC = (long)World.GetExistingSystemManaged<ClientScriptMapper>()._ClientGameManager.ServerTime.Time,
            });
        }

        /// <summary>A living V Blood unit at the given position.</summary>
        public static Entity SpawnVBlood(int prefabGuid, float3 position)
        {
            var em = World.EntityManager;
            var entity = em.CreateEntity();
            em.AddComponentData(entity, new VBloodConsumeSource());
            em.AddComponentData(entity, new PrefabGUID(prefabGuid));
            em.AddComponentData(entity, new LocalToWorld { Position = position });
            em.AddComponentData(entity, new Health { Value = 1000, MaxHealth = new ModifiableFloat { _Value = 1000 } });
            return entity;
        }

        /// <summary>Leaves the world: the bootstrap's OnDestroy runs, then the world is gone.</summary>
        public static void Leave()
        {
            var world = World;
            if (world == null || !world.IsCreated) return;
            world.GetExistingSystemManaged<ClientBootstrapSystem>().OnDestroy();
            world.IsCreated = false;
        }
    }

    /// <summary>The server's side: receives client events and answers the V Blood positions request. It answers no chat command.</summary>
    internal static class Server
    {
        private static readonly HashSet<Type> Carriers = new() { typeof(FromCharacter), typeof(NetworkEventType), typeof(SendNetworkEventTag) };

        internal static readonly List<SentEvent> Sent = new();

        internal static void Receive(World world, Entity entity)
        {
            var em = world.EntityManager;
            using var types = em.GetComponentTypes(entity, Allocator.Temp);
            var eventType = types.Select(t => t.GetManagedType()).FirstOrDefault(t => !Carriers.Contains(t));
            object value = eventType == null ? null : Read(em, entity, eventType);
            string name = eventType?.Name ?? "(no event)";

            string fields = value switch
            {
                null => string.Empty,
                ChatMessageEvent chat => chat.MessageText.Value,
                _ => string.Join(", ", value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Select(f => $"{f.Name} {f.GetValue(value)}")),
            };
            Console.WriteLine(fields.Length == 0 ? $"sent: {name}" : $"sent: {name} {fields}");
            Sent.Add(new SentEvent(name, value));

            if (value is GetVBloodPositionsEvent) AnswerPositions(world);
        }

        private static object Read(EntityManager em, Entity entity, Type type)
            => typeof(EntityManager).GetMethod(nameof(EntityManager.GetComponentData))!.MakeGenericMethod(type).Invoke(em, new object[] { entity });

        /// <summary>Lists the living V Blood units of the world in a response entity.</summary>
        private static void AnswerPositions(World world)
        {
            var em = world.EntityManager;
            var query = em.CreateEntityQuery(ComponentType.ReadOnly<VBloodConsumeSource>(), ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<LocalToWorld>());
            var response = em.CreateEntity(ComponentType.ReadOnly<GetVBloodPositionsResponseEvent>());
            var positions = em.AddBuffer<VBloodPosition>(response);
            using var units = query.ToEntityArray(Allocator.Temp);
            foreach (var unit in units)
            {
                if (em.TryGetComponentData(unit, out Health health) && (health.IsDead || health.Value <= 0)) continue;
                var p = em.GetComponentData<LocalToWorld>(unit).Position;
                positions.Add(new VBloodPosition { UnitPrefabGuid = em.GetComponentData<PrefabGUID>(unit), Position = new float2(p.x, p.z) });
            }
        }
    }
}
