// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUISkin, GUIContent): each
// call records the text it draws for the current frame; a button returns true when the Host driver
// clicked that text (a button without text by its tooltip); text fields and sliders return the
// driver's value, a slider keyed by the last text other than a button's drawn before it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            border = other.border; padding = other.padding; margin = other.margin;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { fontSize = 12 }, button = new GUIStyle { fontSize = 12, alignment = TextAnchor.MiddleCenter },
            textField = new GUIStyle { fontSize = 12 }, box = new GUIStyle { fontSize = 12 }, window = new GUIStyle { fontSize = 12 }, toggle = new GUIStyle { fontSize = 12 };
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
        public static int hotControl;
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.Translate(new Vector3(pivot.x, pivot.y, 0)) * Matrix4x4.Rotate(Quaternion.AngleAxis(angle, Vector3.forward)) * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0)) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
        public static string tooltip = "";

        // What the driver asked for, and what the last frame drew.
        internal static string pendingClick;
        internal static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        internal static readonly Dictionary<string, float> slid = new Dictionary<string, float>();
        internal static readonly List<string> drawing = new List<string>();
        internal static readonly List<string> drawn = new List<string>();
        internal static bool clicked;
        internal static readonly List<KeyCode> keyEvents = new List<KeyCode>();
        static bool Repainting => Event.current.type == EventType.Repaint;
        static string nextControlName, focused = "";
        // The texts drawn since the last slider: a slider takes the driver's value for one of them.
        static readonly List<string> sinceSlider = new List<string>();

        internal static void BeginFrame() { drawing.Clear(); clicked = false; sinceSlider.Clear(); }
        internal static void BeginBehaviour() { color = backgroundColor = contentColor = Color.white; enabled = true; matrix = Matrix4x4.identity; nextControlName = null; sinceSlider.Clear(); }
        internal static void EndFrame() { drawn.Clear(); drawn.AddRange(drawing); }
        /// <summary>
        /// keyboardControl becomes a number made from the name's hash, not a control ID that Unity
        /// assigns.
        /// </summary>
        internal static void Focus(string name) { focused = name ?? ""; GUIUtility.keyboardControl = string.IsNullOrEmpty(focused) ? 0 : 1 + Math.Abs(focused.GetHashCode() % 10000); }

        static void Record(string text) { if (Repainting && !string.IsNullOrEmpty(text)) { drawing.Add(text); sinceSlider.Add(text); } }
        static string Take() { string n = nextControlName; nextControlName = null; return n; }

        public static void Label(Rect r, string text) => Record(text);
        public static void Label(Rect r, string text, GUIStyle style) => Record(text);
        public static void Label(Rect r, GUIContent content) => Record(content?.text);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record(content?.text);
        public static void Box(Rect r, string text) => Record(text);
        public static void Box(Rect r, string text, GUIStyle style) => Record(text);
        public static void Box(Rect r, GUIContent content) => Record(content?.text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(content?.text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) { }

        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content) => Button(r, content, skin.button);
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            Take();
            string text = content?.text ?? "";
            Record(text);
            if (text == "") text = content?.tooltip ?? "";
            // Reports a click during Repaint and for at most one button a frame, whereas Unity
            // returns true while handling the mouse event.
            if (!Repainting || !enabled || clicked || pendingClick == null || text != pendingClick) return false;
            clicked = true;
            return true;
        }

        public static string TextField(Rect r, string text) => TextField(r, text, skin.textField);
        public static string TextField(Rect r, string text, GUIStyle style)
        {
            string name = Take();
            // The text changes only to the driver's value for this control name; Unity edits it
            // from keyboard events.
            if (Repainting && enabled && name != null && typed.TryGetValue(name, out string value)) { typed.Remove(name); text = value; }
            Record(text);
            return text;
        }
        public static float HorizontalSlider(Rect r, float value, float left, float right)
        {
            Take();
            string key = sinceSlider.LastOrDefault(slid.ContainsKey);
            if (Repainting) sinceSlider.Clear();
            // The value comes only from the driver, clamped to the range; Unity changes it by
            // mouse drags on the slider.
            if (Repainting && enabled && key != null) { value = Mathf.Clamp(slid[key], Math.Min(left, right), Math.Max(left, right)); slid.Remove(key); }
            return value;
        }

        public static void SetNextControlName(string name) { nextControlName = name; }
        public static string GetNameOfFocusedControl() => focused;
        public static void FocusControl(string name) => Focus(name);

        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        /// <summary>
        /// Returns the scroll position unchanged, while Unity updates it from scrollbar and wheel
        /// input.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static void EndScrollView() { }
        public static Rect Window(int id, Rect r, WindowFunction func, string title) => Window(id, r, func, title, skin.window);
        /// <summary>
        /// Returns the rect unchanged, while Unity returns it moved when the window is dragged.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style)
        {
            Record(title);
            Matrix4x4 saved = matrix;
            func(id);
            matrix = saved;
            return r;
        }
        /// <summary>
        /// Does nothing, so windows never move.
        /// </summary>
        public static void DragWindow(Rect r) { }
    }
}
