// Stand-in for UnityEngine's RectTransform and RectTransformUtility: rect and screen rectangle from anchors, pivot, anchoredPosition, sizeDelta and the parents.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>The rectangle in local space (the pivot is the origin).</summary>
        public Rect rect
        {
            get
            {
                var size = Layout(out _);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>A screen-space-overlay canvas at the root of its hierarchy covers the screen.</summary>
        private Canvas RootCanvas
        {
            get
            {
                if (_parent is not null) return null;
                var canvas = gameObject.GetComponent<Canvas>();
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas : null;
            }
        }

        /// <summary>Size of the rect, and where its pivot sits in the parent's local space.</summary>
        private Vector2 Layout(out Vector2 pivotInParent)
        {
            var canvas = RootCanvas;
            if (canvas != null)
            {
                float scale = canvas.scaleFactor;
                pivotInParent = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
            var area = _parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
            var low = area.min + Vector2.Scale(anchorMin, area.size);
            var high = area.min + Vector2.Scale(anchorMax, area.size);
            pivotInParent = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
            return high - low + sizeDelta;
        }

        internal override Vector2 ToParentSpace(Vector2 point)
        {
            Layout(out var pivotInParent);
            var canvas = RootCanvas;
            if (canvas != null) point *= canvas.scaleFactor;
            return pivotInParent + point;
        }

        internal override bool NeedsRectTransform => true;

        /// <summary>The rect in screen pixels.</summary>
        internal Rect ScreenRect
        {
            get
            {
                var local = rect;
                var min = ToScreen(local.min);
                var max = ToScreen(local.max);
                return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>True when the screen point lies in the rect's screen rectangle (overlay canvas: no camera).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect != null && rect.ScreenRect.Contains(screenPoint);
    }
}
