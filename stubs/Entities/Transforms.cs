// Stand-in for Unity.Transforms: an entity's place in the world.
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalToWorld
    {
        /// <summary>The entity's world position (the translation of its matrix).</summary>
        public float3 Position;
    }
}
