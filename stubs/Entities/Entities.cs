// Stand-in for Unity.Entities: entities, worlds, systems, component types, queries and buffers over a managed store.
using System.Collections;
using Unity.Collections;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>A tag the game puts on simulated entities.</summary>
    public struct Simulate { }

    public class World
    {
        private static long _nextPointer = 1;
        private readonly List<SystemBase> _systems = new();

        /// <summary>Every live entity of this world by index, each with its components by .NET type.</summary>
        internal readonly SortedDictionary<int, Dictionary<System.Type, object>> Store = new();
        internal int NextIndex = 1;

        public World(string name)
        {
            Name = name;
            Pointer = new IntPtr(_nextPointer++);
            IsCreated = true;
            EntityManager = new EntityManager(this);
        }

        public string Name { get; }
        public bool IsCreated { get; internal set; }
        public IntPtr Pointer { get; }
        public EntityManager EntityManager { get; }

        public T GetExistingSystemManaged<T>() where T : class
            => _systems.OfType<T>().FirstOrDefault();

        /// <summary>Creates a system in this world (what the game's bootstrap does).</summary>
        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            system.OnCreate();
            return system;
        }

        public override string ToString() => Name;
    }

    /// <summary>Base of the game's systems; each system declares its own OnUpdate/OnDestroy.</summary>
    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;

        protected internal virtual void OnCreate() { }
        /// <summary>
        /// Public with an empty body, so a system's update can be run by calling it directly;
        /// Unity's SystemBase declares OnUpdate protected and abstract and runs it through Update.
        /// </summary>
        public virtual void OnUpdate() { }
        public virtual void OnDestroy() { }
    }

    public struct ComponentType
    {
        /// <summary>
        /// Keeps only the .NET type and drops the access mode that Unity's ComponentType carries,
        /// so ReadOnly and read-write component types are the same here.
        /// </summary>
        private System.Type _type;

        public static ComponentType ReadOnly(Il2CppSystem.Type type) => new() { _type = type.Managed };
        public static ComponentType ReadOnly<T>() => new() { _type = typeof(T) };

        public System.Type GetManagedType() => _type;
        public override string ToString() => _type?.Name ?? "None";
    }

    /// <summary>A view on its world's component store.</summary>
    public class EntityManager
    {
        private readonly World _world;

        internal EntityManager(World world) => _world = world;

        private Dictionary<System.Type, object> Components(Entity entity)
            => entity.Index > 0 && _world.Store.TryGetValue(entity.Index, out var c) && entity.Version == 1
                ? c
                : throw new ArgumentException($"{entity} does not exist.");

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Indices only count up and every entity gets Version 1, so a destroyed index never
            // comes back, where Unity recycles indices with a raised version. Exists and
            // Components treat any version other than 1 as missing.
            var entity = new Entity { Index = _world.NextIndex++, Version = 1 };
            var components = new Dictionary<System.Type, object>();
            foreach (var type in types)
            {
                var t = type.GetManagedType();
                components[t] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            _world.Store[entity.Index] = components;
            return entity;
        }

        public void DestroyEntity(Entity entity)
        {
            if (Exists(entity)) _world.Store.Remove(entity.Index);
        }

        public bool Exists(Entity entity)
            => entity.Index > 0 && entity.Version == 1 && _world.Store.ContainsKey(entity.Index);

        public bool HasComponent<T>(Entity entity)
            => Exists(entity) && _world.Store[entity.Index].ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct
            => Components(entity).TryGetValue(typeof(T), out var value) && value is T data
                ? data
                : throw new ArgumentException($"{entity} has no {typeof(T).Name}.");

        public bool TryGetComponentData<T>(Entity entity, out T data) where T : struct
        {
            data = default;
            if (!Exists(entity) || !_world.Store[entity.Index].TryGetValue(typeof(T), out var value) || value is not T found)
                return false;
            data = found;
            return true;
        }

        public void SetComponentData<T>(Entity entity, T data) where T : struct
        {
            var components = Components(entity);
            if (!components.ContainsKey(typeof(T))) throw new ArgumentException($"{entity} has no {typeof(T).Name}.");
            components[typeof(T)] = data;
        }

        public bool AddComponentData<T>(Entity entity, T data) where T : struct
        {
            var components = Components(entity);
            bool added = !components.ContainsKey(typeof(T));
            components[typeof(T)] = data;
            return added;
        }

        public bool HasBuffer<T>(Entity entity) where T : struct
            => Exists(entity) && _world.Store[entity.Index].TryGetValue(typeof(T), out var value) && value is List<T>;

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var list = new List<T>();
            Components(entity)[typeof(T)] = list;
            return new DynamicBuffer<T>(list);
        }

        /// <summary>
        /// isReadOnly is ignored and the returned buffer writes straight into the stored list;
        /// Unity marks such a buffer read-only and rejects writes to it under its safety checks.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct
            => Components(entity).TryGetValue(typeof(T), out var value) && value is List<T> list
                ? new DynamicBuffer<T>(list)
                : throw new ArgumentException($"{entity} has no {typeof(T).Name} buffer.");

        public NativeArray<ComponentType> GetComponentTypes(Entity entity, Allocator allocator = Allocator.Temp)
            => new(Components(entity).Keys.Select(t => ComponentType.ReadOnly(new Il2CppSystem.Type(t))).ToArray(), allocator);

        public EntityQuery CreateEntityQuery(params ComponentType[] all)
            => new(_world, all.Select(c => c.GetManagedType()).ToArray());

        public EntityQuery CreateEntityQuery(ref EntityQueryBuilder builder)
            => CreateEntityQuery(builder.All.ToArray());
    }

    public struct EntityQueryBuilder : IDisposable
    {
        internal List<ComponentType> All;

        public EntityQueryBuilder(Allocator allocator) => All = new List<ComponentType>();

        public void AddAll(ComponentType type) => All.Add(type);
        public void Dispose() { }
    }

    /// <summary>The live entities of a world that have all of the given components.</summary>
    public struct EntityQuery : IDisposable
    {
        private readonly World _world;
        private readonly System.Type[] _all;

        internal EntityQuery(World world, System.Type[] all)
        {
            _world = world;
            _all = all;
        }

        private IEnumerable<Entity> Matching()
        {
            var all = _all;
            return _world.Store
                .Where(kv => all.All(kv.Value.ContainsKey))
                .Select(kv => new Entity { Index = kv.Key, Version = 1 });
        }

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Matching().ToArray(), allocator);
        public bool IsEmptyIgnoreFilter => !Matching().Any();
        public void Dispose() { }
    }

    /// <summary>A buffer of elements on an entity, over a managed list.</summary>
    public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
    {
        private readonly List<T> _items;

        internal DynamicBuffer(List<T> items) => _items = items;

        public int Length => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Add(T item)
        {
            _items.Add(item);
            return _items.Count - 1;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
