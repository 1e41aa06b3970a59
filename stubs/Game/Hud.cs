// Stand-in for ProjectM.HUD: src imports the namespace but uses none of its types, so it holds only this marker.
namespace ProjectM.HUD
{
    internal static class HudNamespace { }
}
