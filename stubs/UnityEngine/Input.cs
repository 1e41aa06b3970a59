// Stand-in for UnityEngine's Input: reports the mouse and keys the host set for this frame (see StandIn.Engine).
using StandIn;

namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition => Engine.Mouse;

        public static bool anyKeyDown => Engine.KeysDown.Count > 0 || Engine.MouseDownThisFrame;

        public static bool GetKey(KeyCode key) => Engine.KeysHeld.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Engine.KeysDown.Contains(key);

        /// <summary>Only the left button (0) is ever pressed here.</summary>
        public static bool GetMouseButton(int button) => button == 0 && Engine.MouseHeld;

        public static bool GetMouseButtonDown(int button) => button == 0 && Engine.MouseDownThisFrame;

        public static bool GetMouseButtonUp(int button) => button == 0 && Engine.MouseUpThisFrame;
    }
}
