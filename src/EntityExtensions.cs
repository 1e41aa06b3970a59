using Unity.Entities;
using ProjectM;

namespace DragUI;

/// <summary>
/// Thin helpers over EntityManager so the feature code reads cleanly and never
/// throws on a stale/destroyed entity.
/// </summary>
internal static class EntityExtensions
{
    private static EntityManager EM => Core.EntityManager;

    public static bool Exists(this Entity entity)
    {
        // Checking IsReady before EM keeps this from dereferencing a null client world.
        return entity != Entity.Null && Core.IsReady && EM.Exists(entity);
    }

    public static bool Has<T>(this Entity entity)
    {
        // Unlike Exists, this does no readiness check and assumes a bound world.
        return EM.HasComponent<T>(entity);
    }

    /// <summary>Reads a component, returning default when it isn't present.</summary>
    public static T Read<T>(this Entity entity) where T : struct
    {
        // A missing component gives default(T), so callers cannot tell absent from zeroed without
        // calling Has.
        return EM.TryGetComponentData(entity, out T value) ? value : default;
    }

    public static void Write<T>(this Entity entity, T data) where T : struct
    {
        EM.SetComponentData(entity, data);
    }
}
