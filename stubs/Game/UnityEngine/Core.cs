// Stand-in for the Unity engine's Time, Debug, Application, Screen, Input and KeyCode: values are
// held for the frame loop and the Host driver, which sets the held keys and the mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float time { get; private set; }
        public static float fixedTime { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Grows only in fixed steps of the frame loop, not with real elapsed time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime => fixedDeltaTime * timeScale;
        public static float unscaledDeltaTime => fixedDeltaTime;
        // One frame is one fixed step.
        internal static void Advance() { unscaledTime += fixedDeltaTime; time += deltaTime; fixedTime = time; }
        internal static void Reset() { time = fixedTime = unscaledTime = 0f; timeScale = 1f; }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Follows the frame loop, not an audio clock as in Unity.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartup;
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;
        static void Add(string prefix, object message) { string line = prefix + message; Lines.Add(line); if (Echo) Console.WriteLine(line); }
        public static void Log(object message) => Add("", message);
        public static void LogWarning(object message) => Add("[WRN] ", message);
        public static void LogError(object message) => Add("[ERR] ", message);
        public static void LogException(Exception e) => Add("[EXC] ", e);
    }

    public static class Application
    {
        public static bool isFocused = true;
        public static string version = "1.12.5";
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<int> mouseHeld = new HashSet<int>();
        internal static readonly HashSet<int> mouseUp = new HashSet<int>();
        public static Vector3 mousePosition;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld.Contains(button);
        public static bool GetMouseButtonUp(int button) => mouseUp.Contains(button);
        public static float GetAxis(string axis)
        {
            switch (axis)
            {
                // Mouse axes always read 0 here, while Unity reports mouse or wheel movement.
                case "Mouse X": case "Mouse Y": case "Mouse ScrollWheel": return 0f;
                // Jumps straight to -1, 0 or 1 from D and A alone; Unity's default axis also reads
                // the arrow keys and eases toward its target.
                case "Horizontal": return (held.Contains(KeyCode.D) ? 1f : 0f) - (held.Contains(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (held.Contains(KeyCode.W) ? 1f : 0f) - (held.Contains(KeyCode.S) ? 1f : 0f);
                default: return 0f;
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        RightBracket = 93,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public int button;
        public void Use() { type = EventType.Used; }
    }
}
