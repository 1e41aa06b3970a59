// Stand-in for the Unity player loop and its input/EventSystem plumbing: the host-facing API that the start program and the tests drive.
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn
{
    public static class Engine
    {
        public static float FrameSeconds = 1f / 60f;

        // Objects, hierarchy, pending destroys and coroutines.
        internal static readonly HashSet<UnityEngine.Object> Objects = new(ReferenceEqualityComparer.Instance);
        internal static readonly List<Transform> Roots = new();
        internal static readonly List<UnityEngine.Object> PendingDestroys = new();
        internal static readonly List<Coroutine> Coroutines = new();

        // Clock and screen.
        internal static double Clock;
        internal static int ScreenWidth = 1920;
        internal static int ScreenHeight = 1080;

        // Input as this frame sees it, and what the host queued for the next frame.
        internal static Vector2 Mouse;
        internal static bool MouseHeld;
        internal static bool MouseDownThisFrame;
        internal static bool MouseUpThisFrame;
        internal static float ScrollThisFrame;
        internal static readonly HashSet<KeyCode> KeysDown = new();
        internal static readonly HashSet<KeyCode> KeysHeld = new();
        private static readonly List<bool> _queuedMouse = new();
        private static float _queuedScroll;
        private static readonly HashSet<KeyCode> _queuedKeys = new();

        // The click handler (Button or TMP_InputField object) under the last press.
        private static GameObject _pressed;

        private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);

        /// <summary>Application.productName.</summary>
        public static string ProductName { get; set; } = "VRising";

        /// <summary>A fresh engine: objects left from an earlier start are destroyed (== null); input, screen
        /// (1920x1080) and product name are back to their defaults; EventSystem.current is created. The clock
        /// runs on, as realtimeSinceStartup does for the life of the process.</summary>
        public static void Start()
        {
            foreach (var obj in Objects) obj.destroyed = true;
            Objects.Clear();
            Roots.Clear();
            PendingDestroys.Clear();
            Coroutines.Clear();
            ScreenWidth = 1920;
            ScreenHeight = 1080;
            ProductName = "VRising";
            Mouse = Vector2.zero;
            MouseHeld = MouseDownThisFrame = MouseUpThisFrame = false;
            ScrollThisFrame = _queuedScroll = 0f;
            KeysDown.Clear();
            KeysHeld.Clear();
            _queuedMouse.Clear();
            _queuedKeys.Clear();
            _pressed = null;
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        }

        public static void SetScreen(int width, int height)
        {
            ScreenWidth = width;
            ScreenHeight = height;
        }

        /// <summary>Advances the clock and turns the queued input into this frame's; last frame's edges end.</summary>
        public static void BeginFrame()
        {
            Clock += FrameSeconds;

            MouseDownThisFrame = MouseUpThisFrame = false;
            foreach (bool down in _queuedMouse)
            {
                if (down && !MouseHeld)
                {
                    MouseHeld = true;
                    MouseDownThisFrame = true;
                }
                else if (!down && MouseHeld)
                {
                    MouseHeld = false;
                    MouseUpThisFrame = true;
                }
            }
            _queuedMouse.Clear();
            ScrollThisFrame = _queuedScroll;
            _queuedScroll = 0f;

            // Pressed keys are down and held for one frame, then released.
            KeysDown.Clear();
            KeysHeld.Clear();
            KeysDown.UnionWith(_queuedKeys);
            KeysHeld.UnionWith(_queuedKeys);
            _queuedKeys.Clear();
        }

        /// <summary>Steps every running coroutine once; finished ones and those whose object is gone are dropped.</summary>
        public static void StepCoroutines()
        {
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.Step()) Coroutines.Remove(coroutine);
        }

        /// <summary>The EventSystem's work for this frame: press, release-click, focus, the wheel, and Enter in the focused field.</summary>
        public static void HandlePointer()
        {
            var events = EventSystem.current;
            if (MouseDownThisFrame)
            {
                _pressed = ClickHandler(HitTest(Mouse));
                if (events != null && events.currentSelectedGameObject != null && events.currentSelectedGameObject != _pressed)
                    events.SetSelectedGameObject(null);
            }
            if (MouseUpThisFrame)
            {
                var released = ClickHandler(HitTest(Mouse));
                var pressed = _pressed;
                _pressed = null;
                if (released != null && released == pressed) Click(released);
            }
            if (ScrollThisFrame != 0f)
            {
                // The wheel goes from the graphic under the pointer up to the first active ScrollRect.
                for (var t = HitTest(Mouse)?.transform; t is not null; t = t._parent)
                    if (t.gameObject.GetComponent<ScrollRect>() is { enabled: true } scroll) { scroll.Scroll(ScrollThisFrame); break; }
            }
            if (KeysDown.Contains(KeyCode.Return) || KeysDown.Contains(KeyCode.KeypadEnter))
            {
                var field = FocusedField();
                if (field != null) Guard(field.Enter);
            }
        }

        /// <summary>Performs the Object.Destroy calls of this frame.</summary>
        public static void EndFrame()
        {
            while (PendingDestroys.Count > 0)
            {
                var batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (var obj in batch)
                {
                    if (obj.destroyed) continue;
                    switch (obj)
                    {
                        case GameObject go:
                            go.transform.Detach();
                            DestroyTree(go);
                            break;
                        case Transform:
                            LogError($"Can't destroy the Transform of '{obj.name}'; destroy its GameObject instead.");
                            break;
                        case Component component:
                            component.gameObject.components.Remove(component);
                            MarkDestroyed(component);
                            break;
                        default:
                            MarkDestroyed(obj);
                            break;
                    }
                }
            }
        }

        public static void MoveMouse(float x, float y) => Mouse = new Vector2(x, y);

        /// <summary>Left button pressed; Input sees it from the next frame.</summary>
        public static void MouseDown() => _queuedMouse.Add(true);

        /// <summary>Left button released; Input sees it from the next frame.</summary>
        public static void MouseUp() => _queuedMouse.Add(false);

        /// <summary>Wheel notches (positive up) at the mouse position; they are this frame's wheel next frame.</summary>
        public static void Scroll(float notches) => _queuedScroll += notches;

        /// <summary>The keys are down (and held) during the next frame, then released.</summary>
        public static void PressKeys(params KeyCode[] keys) => _queuedKeys.UnionWith(keys);

        /// <summary>Types into the focused input field, up to its character limit, raising onValueChanged.</summary>
        public static void TypeText(string text)
        {
            var field = FocusedField();
            if (field == null) return;
            foreach (char c in text) Guard(() => field.Type(c));
        }

        /// <summary>Enter (Return) is down next frame; a focused single-line field submits then.</summary>
        public static void PressEnter() => PressKeys(KeyCode.Return);

        /// <summary>Centre in screen pixels of the active button labelled so (tags stripped, trimmed) that a press there
        /// reaches; the last in draw order wins.</summary>
        public static bool TryFindButton(string label, out Vector2 screenCenter)
        {
            screenCenter = default;
            bool found = false;
            foreach (var (t, _) in Walk(DrawOrderRoots()))
            {
                var button = t.gameObject.GetComponent<Button>();
                if (button == null || !button.enabled || t is not RectTransform rect || !HasLabel(t, label) || ClickHandler(HitTest(rect.ScreenRect.center)) != t.gameObject) continue;
                screenCenter = rect.ScreenRect.center;
                found = true;
            }
            return found;
        }

        /// <summary>Every active, enabled TextMeshProUGUI with text, in hierarchy order, with its depth below its root.</summary>
        public static IEnumerable<(int depth, string text)> VisibleTexts()
        {
            var texts = new List<(int, string)>();
            foreach (var (t, depth) in Walk(Roots.ToArray()))
            {
                var text = t.gameObject.GetComponent<TextMeshProUGUI>();
                if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) texts.Add((depth, text.text));
            }
            return texts;
        }

        internal static void LogException(Exception ex) => LogError(ex.ToString());

        private static void LogError(string message) => Console.Out.WriteLine($"[Error  :Unity] {message}");

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { LogException(ex); }
        }

        /// <summary>Active objects depth-first (parents before children, siblings in order), with their depth.</summary>
        private static IEnumerable<(Transform, int)> Walk(IEnumerable<Transform> roots)
        {
            var stack = new Stack<(Transform, int)>();
            foreach (var root in roots.Reverse()) stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (t, depth) = stack.Pop();
                if (!t.gameObject.activeSelf) continue;
                yield return (t, depth);
                for (int i = t._children.Count - 1; i >= 0; i--) stack.Push((t._children[i], depth + 1));
            }
        }

        /// <summary>Root objects in draw order: by their canvas's sorting order, then as listed.</summary>
        private static Transform[] DrawOrderRoots() =>
            Roots.OrderBy(r => r.gameObject.GetComponent<Canvas>() is { } canvas && canvas != null ? canvas.sortingOrder : 0).ToArray();

        /// <summary>The topmost enabled raycast-target Graphic under the point on an active canvas, honouring RectMask2D clipping.</summary>
        private static Graphic HitTest(Vector2 point)
        {
            Graphic best = null;
            foreach (var root in DrawOrderRoots()) Visit(root, false);
            return best;

            void Visit(Transform t, bool underCanvas)
            {
                var go = t.gameObject;
                if (!go.activeSelf) return;
                var canvas = go.GetComponent<Canvas>();
                underCanvas |= canvas != null && canvas.enabled;
                var mask = go.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && t is RectTransform maskRect && !maskRect.ScreenRect.Contains(point)) return;
                var graphic = go.GetComponent<Graphic>();
                if (underCanvas && graphic != null && graphic.enabled && graphic.raycastTarget && graphic.rectTransform.ScreenRect.Contains(point))
                    best = graphic;
                foreach (var child in t._children.ToArray()) Visit(child, underCanvas);
            }
        }

        /// <summary>From the graphic up its parents to the first enabled Button or TMP_InputField.</summary>
        private static GameObject ClickHandler(Graphic hit)
        {
            for (var t = hit != null ? hit.transform : null; t is not null; t = t._parent)
            {
                var go = t.gameObject;
                if (go.GetComponent<Button>() is { enabled: true } || go.GetComponent<TMP_InputField>() is { enabled: true }) return go;
            }
            return null;
        }

        private static void Click(GameObject target)
        {
            var button = target.GetComponent<Button>();
            if (button != null)
            {
                if (button.interactable) Guard(button.onClick.Invoke);
                return;
            }
            var field = target.GetComponent<TMP_InputField>();
            if (field == null || !field.interactable) return;
            var events = EventSystem.current;
            Guard(() =>
            {
                if (events != null && events.currentSelectedGameObject != target) events.SetSelectedGameObject(target);
                else field.ActivateInputField();
            });
        }

        private static TMP_InputField FocusedField()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected == null) return null;
            var field = selected.GetComponent<TMP_InputField>();
            return field != null && field.isFocused && field.interactable && field.isActiveAndEnabled ? field : null;
        }

        private static bool HasLabel(Transform button, string label)
        {
            foreach (var (t, _) in Walk(new[] { button }))
            {
                var text = t.gameObject.GetComponent<TextMeshProUGUI>();
                if (text != null && text.enabled && Tags.Replace(text.text ?? string.Empty, string.Empty).Trim() == label) return true;
            }
            return false;
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            foreach (var component in go.components) MarkDestroyed(component);
            MarkDestroyed(go);
        }

        private static void MarkDestroyed(UnityEngine.Object obj)
        {
            obj.destroyed = true;
            Objects.Remove(obj);
        }
    }
}
