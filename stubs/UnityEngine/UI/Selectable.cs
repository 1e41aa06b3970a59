// Stand-in for UnityEngine.UI's Selectable, Button, Navigation and ColorBlock.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        /// <summary>
        /// Unity's enum also has Horizontal, Vertical and Explicit; this stub has only these two.
        /// </summary>
        public enum Mode
        {
            None = 0,
            Automatic = 3,
        }

        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Unity also has SpriteSwap and Animation; this stub has only these two.
        /// </summary>
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
        }

        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new()
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        internal override bool NeedsRectTransform => true;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }
}
