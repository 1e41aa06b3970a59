// Stand-in for UnityEngine's object model (declarations shared by the engine and the game's parts).
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
}
