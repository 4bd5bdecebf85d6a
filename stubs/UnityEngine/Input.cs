// Stands in for UnityEngine.Input: keys, mouse and typed text, set by whoever drives the program.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Space, LeftControl, RightControl, LeftShift, RightShift, LeftArrow, RightArrow, Delete, Home, End }

    public static class Input
    {
        static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        static readonly HashSet<int> buttons = new HashSet<int>();
        static string typed = "";
        static int typedFrame;

        public static Vector3 mousePosition { get; set; }

        // Text typed since the last frame: seen during the next frame only.
        public static string inputString
        {
            get { return typedFrame == EngineLoop.frameCount ? typed : ""; }
            set { typed = value ?? ""; typedFrame = EngineLoop.frameCount + 1; }
        }

        // Holds or releases a key; GetKeyDown is true during the first frame after the press.
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) held.Remove(key);
            else if (!held.ContainsKey(key)) held[key] = EngineLoop.frameCount + 1;
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (down) buttons.Add(button);
            else buttons.Remove(button);
        }

        public static bool GetKey(KeyCode key) { return held.ContainsKey(key); }
        public static bool GetKeyDown(KeyCode key) { return held.TryGetValue(key, out int frame) && frame == EngineLoop.frameCount; }
        public static bool GetMouseButton(int button) { return buttons.Contains(button); }

        internal static void Clear()
        {
            held.Clear();
            buttons.Clear();
            typed = "";
        }
    }
}
