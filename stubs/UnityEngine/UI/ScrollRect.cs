// Stand-in for UnityEngine.UI's ScrollRect and Scrollbar: their settings, and the mouse wheel over a vertical, Clamped ScrollRect.
namespace UnityEngine.UI
{
    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2,
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        internal override bool NeedsRectTransform => true;

        /// <summary>The wheel (notches, positive up) on a vertical, Clamped rect, as the project's are: moves the
        /// content by scrollSensitivity a notch, kept within the content's height less the viewport's.</summary>
        internal void Scroll(float notches)
        {
            var range = Mathf.Max(0f, content.rect.height - viewport.rect.height);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x,
                Mathf.Clamp(content.anchoredPosition.y - notches * scrollSensitivity, 0f, range));
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }
}
