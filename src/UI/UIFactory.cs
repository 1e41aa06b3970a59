using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DragUI.UI;

// Low-level helpers for building rounded uGUI widgets under an IL2CPP canvas. Every
// widget here is assembled from stock uGUI/TMP components (RectTransform, Image, Text)
// with their color blocks and behaviours replaced.
internal static class UIFactory
{
    private static TMP_FontAsset _font;

    // TMP's default font asset, or the first loaded one as a fallback.
    private static TMP_FontAsset Font
    {
        get
        {
            // The font is resolved once and cached; a null result is not cached, so the lookup
            // repeats on each access until a font exists.
            if (_font != null) return _font;
            _font = TMP_Settings.defaultFontAsset;
            if (_font == null)
            {
                // FindObjectsOfTypeAll also returns assets that are loaded but not in a scene, so
                // this works before any TMP text has been shown. The first entry has no particular
                // order.
                var fonts = Resources.FindObjectsOfTypeAll(Il2CppType.Of<TMP_FontAsset>());
                if (fonts.Length > 0) _font = fonts[0].Cast<TMP_FontAsset>();
            }
            return _font;
        }
    }

    // Bare RectTransform child in layer 5 (UI) with a transform that matches the parent.
    public static RectTransform CreateRect(string name, Transform parent)
    {
        // Layer 5 is Unity's built-in UI layer.
        var go = new GameObject(name) { layer = 5 };
        var rect = go.AddComponent<RectTransform>();
        // worldPositionStays false keeps the local values, so the new rect takes the parent's
        // space rather than preserving its world position.
        rect.SetParent(parent, false);
        return rect;
    }

    // Pin the rect's top-left corner at (x, -y) from the parent's top-left, with a fixed
    // size (anchors top-left, pivot top-left) - the "position" half of the absolute layout.
    public static RectTransform Place(this RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // y is negated because anchoredPosition grows upward while the layout measures downward
        // from the top edge.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    // True when this frame has a mouse press and the cursor is outside `rect`.
    public static bool ClickedOutside(RectTransform rect) =>
        (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
        && (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, null));

    // Stretch the rect to its parent, optionally inset by the given per-side amounts.
    public static RectTransform Fill(this RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        // offsetMax is the top-right corner, so positive insets there must be negated to move
        // inward.
        rect.offsetMax = new Vector2(-right, -top);
        return rect;
    }

    // Solid-colored quad (an Image with no sprite). Callers add their own sprite/border.
    public static Image CreatePanel(string name, Transform parent, Color color, bool raycast = true)
    {
        var image = CreateRect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    // Swap this image onto the rounded-rect fill sprite, sliced at the given corner radius.
    public static Image Rounded(this Image image, float radius)
    {
        image.sprite = RoundedSprites.Fill;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = RoundedSprites.MultiplierFor(radius);
        return image;
    }

    // A rounded outline of `radius` as a non-raycast child of `target`, stretched to fill it.
    public static Image AddOutline(RectTransform target, float radius, Color color)
    {
        var outline = CreatePanel("Outline", target, color, raycast: false);
        outline.sprite = RoundedSprites.Outline;
        outline.type = Image.Type.Sliced;
        outline.pixelsPerUnitMultiplier = RoundedSprites.MultiplierFor(radius);
        outline.rectTransform.Fill();
        return outline;
    }

    // A soft drop-shadow as a non-raycast child of `target`, spilling out past it and
    // shifted down by `offsetY`.
    public static Image AddShadow(RectTransform target, float offsetY = 4f)
    {
        var shadow = CreatePanel("Shadow", target, Theme.Shadow, raycast: false);
        shadow.sprite = RoundedSprites.Shadow;
        shadow.type = Image.Type.Sliced;
        shadow.pixelsPerUnitMultiplier = 1f;
        // Fixed spill distance, independent of the target's radius; the shadow sprite is sliced at
        // multiplier 1, so this should match the softness baked into that sprite.
        const float blur = RoundedSprites.ShadowSpread;
        // Negative insets grow the shadow past the target by blur on every side; adding offsetY to
        // the top inset and subtracting it from the bottom shifts the whole shadow down. With the
        // default 4, the top edge sits 20 above the target and the bottom edge 28 below it.
        shadow.rectTransform.Fill(-blur, -blur + offsetY, -blur, -blur - offsetY);
        return shadow;
    }

    // The card's root rect (for positioning/layout) and its background image (for color swaps).
    public sealed class CardRef
    {
        public RectTransform Root;
        public Image Background;
    }

    // Rounded card: drop shadow, rounded background and outline.
    public static CardRef CreateCard(string name, Transform parent, Color background, float radius)
    {
        var root = CreateRect(name, parent);
        AddShadow(root);
        var outer = CreatePanel("Background", root, background).Rounded(radius);
        outer.rectTransform.Fill();
        AddOutline(root, radius, Theme.CardOutline);
        return new CardRef { Root = root, Background = outer };
    }

    // A 1px horizontal divider line.
    public static Image CreateDivider(Transform parent, float x, float y, float width)
    {
        // Place returns the RectTransform, so the Image is fetched back from the same GameObject.
        return Place(CreatePanel("Divider", parent, Theme.Divider, raycast: false).rectTransform, x, y, width, 1f).GetComponent<Image>();
    }

    // Small rounded filled dot.
    public static Image CreateDot(Transform parent, float x, float y, float size, Color color)
    {
        // A radius of half the size turns the sliced rounded rect into a circle.
        var image = CreatePanel("Dot", parent, color, raycast: false).Rounded(size / 2f);
        Place(image.rectTransform, x, y, size, size);
        return image;
    }

    public static TextMeshProUGUI CreateText(string name, Transform parent, string text, float size, Color color,
        TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
    {
        var label = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (Font != null) label.font = Font;
        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.alignment = alignment;
        // Labels stay on one line and cut off with an ellipsis instead of growing; callers size
        // them explicitly.
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        return label;
    }

    public sealed class ButtonRef
    {
        public Button Button;
        public Image Background;
        public TextMeshProUGUI Label;
        public string Style;

        public RectTransform Rect => Button.GetComponent<RectTransform>();

        public void SetColors(Color normal, Color hover)
        {
            var colors = Button.colors;
            colors.normalColor = normal;
            colors.highlightedColor = hover;
            // Selected uses the normal color so a clicked button does not stay highlighted after
            // the pointer leaves.
            colors.selectedColor = normal;
            colors.pressedColor = Theme.ButtonPressed;
            // Tint colors multiply the white background, so these values become the on-screen
            // colors exactly.
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            Button.colors = colors;
        }
    }

    // Flat button with a rounded background and an optional outline.
    public static ButtonRef CreateButton(string name, Transform parent, string label, float fontSize, Action onClick,
        float radius = 6f, bool outline = true)
    {
        var rect = CreateRect(name, parent);
        var background = rect.gameObject.AddComponent<Image>();
        // The button's color block tints this graphic, and white keeps the tint unchanged.
        background.color = Color.white; // color drives the tint (SetColors below)
        // With a radius of zero the background stays a plain square, and no outline is added
        // because the outline sprite needs a radius.
        if (radius > 0f) background.Rounded(radius);
        if (outline && radius > 0f) AddOutline(rect, radius, Theme.ButtonOutline);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        var nav = button.navigation;
        // Navigation off stops keyboard or gamepad input from moving selection across the overlay
        // and into game controls.
        nav.mode = Navigation.Mode.None;
        button.navigation = nav;
        var text = CreateText("Label", rect, label, fontSize, Theme.Text, TextAlignmentOptions.Center);
        text.rectTransform.Fill(left: 4f, right: 4f);
        var wrapper = new ButtonRef { Button = button, Background = background, Label = text };
        wrapper.SetColors(Theme.Button, Theme.ButtonHover);
        button.onClick.AddListener((UnityEngine.Events.UnityAction)(() =>
        {
            // Exceptions are logged here so one failing handler cannot break the rest of Unity's
            // event dispatch.
            try { onClick(); }
            catch (Exception ex) { Core.Log.LogError($"Button '{name}' failed: {ex}"); }
        }));
        return wrapper;
    }

    // A rounded toggle box with a filled mark shown inside it when checked. Returns both
    // the clickable button wrapper and the mark image so callers can flip it with Set.
    public sealed class CheckboxRef
    {
        public ButtonRef Box;
        public Image Mark;
        public void Set(bool on) => Mark.gameObject.SetActive(on);
    }

    public static CheckboxRef CreateCheckbox(string name, Transform parent, Action onClick)
    {
        // The outline is turned off here and then added again with the checkbox's own color.
        var button = CreateButton(name, parent, string.Empty, 12f, onClick, radius: 5f, outline: false);
        button.SetColors(new Color(0.11f, 0.10f, 0.11f, 1f), new Color(0.22f, 0.19f, 0.21f, 1f));
        AddOutline(button.Rect, 5f, Theme.CheckboxOutline);
        var mark = CreatePanel("Mark", button.Rect, Theme.AccentHover, raycast: false).Rounded(3f);
        // The 5 inset leaves a ring of box color visible around the mark.
        mark.rectTransform.Fill(left: 5f, top: 5f, right: 5f, bottom: 5f);
        return new CheckboxRef { Box = button, Mark = mark };
    }

    // Single-line TMP_InputField with a rounded background and outline, a clipped text
    // viewport and an italic placeholder. The outline changes color while the field is
    // selected; submits are queued and run by RunPendingSubmits.
    public static TMP_InputField CreateInputField(string name, Transform parent, string placeholder, float fontSize,
        Action<string> onSubmit, int characterLimit = 0)
    {
        var rect = CreateRect(name, parent);
        var background = rect.gameObject.AddComponent<Image>();
        background.color = new Color(0.11f, 0.10f, 0.11f, 1f);
        background.Rounded(6f);
        var outline = AddOutline(rect, 6f, Theme.ButtonOutline);

        var field = rect.gameObject.AddComponent<TMP_InputField>();
        var nav = field.navigation;
        nav.mode = Navigation.Mode.None;
        field.navigation = nav;
        // Transition off stops the selectable from tinting the background; focus is signalled by
        // the outline color instead.
        field.transition = Selectable.Transition.None;
        field.targetGraphic = background;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // Zero means no limit in TMP_InputField.
        field.characterLimit = characterLimit;
        // The existing text is kept when focused, so a click places the caret instead of selecting
        // everything.
        field.onFocusSelectAll = false;
        field.customCaretColor = true;
        field.caretColor = Theme.Text;
        field.caretWidth = 2;
        field.selectionColor = Theme.TextSelection;

        // Text viewport: a clipped child rect inset on both sides so long typed values
        // scroll horizontally inside the field without drawing over its border.
        var viewport = CreateRect("TextArea", rect).Fill(left: 8f, right: 8f);
        viewport.gameObject.AddComponent<RectMask2D>();

        var placeholderText = CreateText("Placeholder", viewport, placeholder, fontSize, Theme.TextDim);
        placeholderText.fontStyle = FontStyles.Italic;
        placeholderText.rectTransform.Fill();
        var text = CreateText("Text", viewport, string.Empty, fontSize, Theme.Text);
        text.overflowMode = TextOverflowModes.Overflow; // RectMask2D does the clipping
        text.rectTransform.Fill();

        field.textViewport = viewport;
        field.textComponent = text;
        field.placeholder = placeholderText;
        // A field font applied after textComponent is assigned also updates the text and
        // placeholder.
        if (Font != null) field.fontAsset = Font;

        field.onSelect.AddListener((UnityEngine.Events.UnityAction<string>)((_) =>
        {
            outline.color = Theme.CardOutline; // focused: the darker band
            // Activate on selection so the caret shows even when selected without a click.
            try { if (!field.isFocused) field.ActivateInputField(); }
            catch { /* a field not yet parented/active can throw here */ }
        }));
        field.onDeselect.AddListener((UnityEngine.Events.UnityAction<string>)((_) =>
        {
            outline.color = Theme.ButtonOutline;
        }));

        // Queue the submit handler instead of running it inside the component's own dispatch.
        field.onSubmit.AddListener((UnityEngine.Events.UnityAction<string>)((value) =>
        {
            // value is captured at submit time, so later edits do not change what the handler
            // receives.
            _submits.Enqueue(() =>
            {
                // The field is checked here rather than when queuing because the queue may be
                // drained frames later; a Unity object destroyed in between compares equal to
                // null, so its handler is skipped.
                if (field == null) return; // destroyed before the queue was drained
                try { onSubmit?.Invoke(value); }
                catch (Exception ex) { Core.Log.LogError($"Text box '{name}' failed: {ex}"); }
            });
        }));

        return field;
    }

    // Submit callbacks queued by input fields (see CreateInputField).
    private static readonly Queue<Action> _submits = new();

    public static void RunPendingSubmits()
    {
        while (_submits.Count > 0) _submits.Dequeue()();
    }

    /// <summary>
    /// Drops queued submits without running them, so their handlers never see the values that were
    /// typed.
    /// </summary>
    public static void ClearPendingSubmits() => _submits.Clear();

    // Vertical-only ScrollRect with a clipped viewport and a slim rounded scrollbar on
    // the right edge.
    public sealed class ScrollRef
    {
        public ScrollRect Scroll;
        public RectTransform Viewport;
        public RectTransform Content;
    }

    public static ScrollRef CreateScrollView(string name, Transform parent, float scrollbarWidth = 8f)
    {
        var root = CreateRect(name, parent);
        var scroll = root.gameObject.AddComponent<ScrollRect>();

        // Near-transparent viewport (doubles as a hit surface for wheel events over
        // empty gaps), clipped - inset on the right so the bar gets its own column.
        var viewport = CreatePanel("Viewport", root, new Color(0f, 0f, 0f, 0.001f)).rectTransform
            .Fill(right: scrollbarWidth + 4f);
        viewport.gameObject.AddComponent<RectMask2D>();

        // Content grows downward from the top (pivot 0.5,1).
        var content = CreateRect("Content", viewport);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Zero height at the start; whoever fills the content must set its height for scrolling to
        // have a range.
        content.sizeDelta = new Vector2(0f, 0f);

        // Scrollbar: a rounded track along the root's right edge with a rounded handle.
        var track = CreatePanel("Scrollbar", root, new Color(1f, 1f, 1f, 0.05f), raycast: true).Rounded(scrollbarWidth / 2f);
        var trackRect = track.rectTransform;
        trackRect.anchorMin = new Vector2(1f, 0f);
        trackRect.anchorMax = new Vector2(1f, 1f);
        trackRect.pivot = new Vector2(1f, 0.5f);
        trackRect.sizeDelta = new Vector2(scrollbarWidth, 0f);
        trackRect.anchoredPosition = Vector2.zero;
        var slidingArea = CreateRect("SlidingArea", trackRect).Fill();
        var handle = CreatePanel("Handle", slidingArea, Theme.ScrollHandle, raycast: true).Rounded(scrollbarWidth / 2f);
        handle.rectTransform.Fill();

        var nativeScrollbar = track.gameObject.AddComponent<Scrollbar>();
        nativeScrollbar.handleRect = handle.rectTransform;
        nativeScrollbar.targetGraphic = handle;
        // BottomToTop matches ScrollRect's vertical normalized position, where 1 is the top.
        nativeScrollbar.direction = Scrollbar.Direction.BottomToTop;
        var nav = nativeScrollbar.navigation;
        nav.mode = Navigation.Mode.None;
        nativeScrollbar.navigation = nav;

        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped with no inertia: the content stops at the ends with no elastic overshoot or
        // drift.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        scroll.inertia = false;

        scroll.verticalScrollbar = nativeScrollbar;
        // Permanent leaves the bar visible even when the content fits, and keeps the viewport from
        // being resized.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

        return new ScrollRef { Scroll = scroll, Viewport = viewport, Content = content };
    }
}
