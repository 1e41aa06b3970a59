// Stand-in for BepInEx.Unity.IL2CPP's utilities: WrapToIl2Cpp hands the enumerator back (there is no IL2CPP side here).
using System.Collections;

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static IEnumerator WrapToIl2Cpp(this IEnumerator self) => self;
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>src/UI/UIFactory.cs imports this namespace but calls nothing from it.</summary>
    public static class MonoBehaviourExtensions
    {
    }
}
