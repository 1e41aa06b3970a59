// Stand-in for Il2CppInterop's runtime type handles: an Il2CppSystem.Type here is the .NET type.
namespace Il2CppSystem
{
    public class Type
    {
        public Type(System.Type managed) => Managed = managed;

        /// <summary>The .NET type that this handle names.</summary>
        public System.Type Managed { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}
