// Stand-in for UnityEngine.UI's Graphic, Image and RectMask2D: colour, raycast target, sprite settings and hit-test clipping (nothing is drawn).
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;

        internal override bool NeedsRectTransform => true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    /// <summary>Clips its children to its rect; here it also limits hit testing to that rect.</summary>
    public sealed class RectMask2D : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }
}
