// Stand-in for Il2CppSystem.Collections.Generic.List: the game's list type, here a managed list.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : global::System.Collections.Generic.List<T>
    {
    }
}
