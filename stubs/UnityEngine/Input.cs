// Stand-in for Unity (Input, KeyCode, Screen): keys and mouse buttons the example presses with Input.Press/Release (stand-in only); a fixed 1920x1080 screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, bool>> s_pending = new List<KeyValuePair<KeyCode, bool>>();

        /// <summary>
        /// This stub lets the position be set, while Unity's Input.mousePosition is read-only and
        /// follows the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        public static void Press(KeyCode key) => s_pending.Add(new KeyValuePair<KeyCode, bool>(key, true));

        public static void Release(KeyCode key) => s_pending.Add(new KeyValuePair<KeyCode, bool>(key, false));

        /// <summary>
        /// Queued Press and Release calls take effect only here, so GetKeyDown and GetKeyUp hold
        /// for one frame, and a Press on a key already held adds no new down.
        /// </summary>
        internal static void u_BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyValuePair<KeyCode, bool> p in s_pending)
            {
                if (p.Value && s_held.Add(p.Key))
                {
                    s_down.Add(p.Key);
                }
                else if (!p.Value && s_held.Remove(p.Key))
                {
                    s_up.Add(p.Key);
                }
            }
            s_pending.Clear();
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
