// Stand-in for Stunlock.Core and Stunlock.Network: prefab ids and entity references synced from the server.
using Unity.Entities;

namespace Stunlock.Core
{
    public readonly struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public PrefabGUID(int guidHash) => GuidHash = guidHash;

        public int GuidHash { get; }

        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.Equals(b);
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => !a.Equals(b);
        public override string ToString() => GuidHash.ToString();
    }
}

namespace Stunlock.Network
{
    /// <summary>A reference to a server entity; in the stand-in the client and server share one world.</summary>
    public struct NetworkedEntity
    {
        public Entity Entity;

        public NetworkedEntity(Entity entity) => Entity = entity;

        public bool TryGetSyncedEntity(out Entity entity)
        {
            entity = Entity;
            return entity != Entity.Null;
        }

        public Entity GetSyncedEntityOrNull() => Entity;
    }
}
