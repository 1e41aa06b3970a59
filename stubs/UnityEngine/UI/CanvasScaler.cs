// Stand-in for UnityEngine.UI's CanvasScaler and GraphicRaycaster: the canvas scale factor from the screen size.
namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
        }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>Constant pixel size: scaleFactor. Scale with screen size: the log-space blend of the
        /// width and height ratios to the reference resolution, weighted by matchWidthOrHeight.</summary>
        internal float ScaleFactor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
                float logWidth = MathF.Log2(Screen.width / referenceResolution.x);
                float logHeight = MathF.Log2(Screen.height / referenceResolution.y);
                return MathF.Pow(2f, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
            }
        }

        internal override bool NeedsRectTransform => true;
    }

    public sealed class GraphicRaycaster : Behaviour
    {
        internal override bool NeedsRectTransform => true;
    }
}
