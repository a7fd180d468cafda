// Stand-in for UnityEngine.Input and KeyCode (plain stand-in, not the real engine). The host and tests press keys with
// SetKey/SetMouseButton and move the mouse with SetMousePosition/SetMouseScrollDelta (stand-in only); EngineLoop.Frame turns
// presses into the per-frame down/up edges.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        B = 98,
        C = 99,
        E = 101,
        H = 104,
        P = 112,
        R = 114,
        T = 116,
        U = 117,
        V = 118,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F6 = 287,
        F8 = 289,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        private static readonly HashSet<int> s_held = new HashSet<int>();
        private static readonly HashSet<int> s_pendingDown = new HashSet<int>();
        private static readonly HashSet<int> s_pendingUp = new HashSet<int>();
        private static readonly HashSet<int> s_down = new HashSet<int>();
        private static readonly HashSet<int> s_up = new HashSet<int>();
        private static Vector2 s_pendingScroll;
        private static Vector2 s_scroll;
        private const int MouseBase = 100000;

        public static Vector3 mousePosition { get; private set; }

        public static Vector2 mouseScrollDelta
        {
            get { return s_scroll; }
        }

        public static void SetKey(KeyCode key, bool down)
        {
            Set((int)key, down);
        }

        public static void SetMouseButton(int button, bool down)
        {
            Set(MouseBase + button, down);
        }

        public static void SetMousePosition(Vector3 position)
        {
            mousePosition = position;
        }

        public static void SetMouseScrollDelta(Vector2 delta)
        {
            s_pendingScroll = delta;
        }

        private static void Set(int code, bool down)
        {
            if (down)
            {
                if (s_held.Add(code)) s_pendingDown.Add(code);
            }
            else if (s_held.Remove(code))
            {
                s_pendingUp.Add(code);
            }
        }

        // Called by EngineLoop at the start of every frame: presses since the last frame become this frame's edges.
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_down.UnionWith(s_pendingDown);
            s_up.UnionWith(s_pendingUp);
            s_pendingDown.Clear();
            s_pendingUp.Clear();
            s_scroll = s_pendingScroll;
            s_pendingScroll = Vector2.zero;
        }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains((int)key) || s_down.Contains((int)key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains((int)key);
        }

        public static bool GetMouseButton(int button)
        {
            return s_held.Contains(MouseBase + button) || s_down.Contains(MouseBase + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return s_down.Contains(MouseBase + button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return s_up.Contains(MouseBase + button);
        }
    }
}
