// Stand-in for UnityEngine's Canvas (a screen-space overlay canvas and its scale factor) and Camera (only named by signatures).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        /// <summary>Set by the object's CanvasScaler when it has one, as in Unity.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = gameObject.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ScaleFactor : _scaleFactor;
            }
            set => _scaleFactor = value;
        }

        internal override bool NeedsRectTransform => true;
    }

    public sealed class Camera : Behaviour
    {
    }
}
