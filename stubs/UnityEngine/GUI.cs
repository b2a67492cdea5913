// Stand-in for Unity's immediate-mode GUI (IMGUI): nothing is rendered; each control drawn in a frame is recorded with its rect on screen, so the console host can print the screen and click a control.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperRight, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public sealed class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
    public sealed class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
    public sealed class GUIStyleState { public Color textColor; public Texture2D background; }
    public sealed class GUIStyle
    {
        public int fontSize = 12; public bool wordWrap, richText; public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment; public FontStyle fontStyle; public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Copies only the normal state and shares the padding object, so hover, active and focused
        /// start fresh; Unity's copy constructor copies every property.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; padding = other.padding; alignment = other.alignment; fontStyle = other.fontStyle; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        /// <summary>Estimated from a fixed glyph width of 0.6 font sizes and a line height of 1.3 font sizes.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = System.Math.Max(1, (int)(width / (fontSize * .6f)));
            int lines = (content.text ?? "").Split('\n').Sum(l => wordWrap ? System.Math.Max(1, (l.Length + perLine - 1) / perLine) : 1);
            return lines * fontSize * 1.3f;
        }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(), textField = new GUIStyle(); }
    public sealed class Event { public static Event current = new Event(); public Vector2 mousePosition = new Vector2(-1, -1); }

    public static class GUI
    {
        public sealed class Control { public string Kind, Text; public Rect Screen; public bool Enabled; }
        public delegate void WindowFunction(int id);
        /// <summary>Host only: the controls of the last frame, in the order drawn.</summary>
        public static readonly List<Control> Drawn = new List<Control>();
        /// <summary>Host only: a click at this screen point, taken by the first enabled button under it.</summary>
        public static Vector2? Click;
        /// <summary>Host only: text typed into the next text field drawn.</summary>
        public static string Typed;
        private static readonly Stack<Vector2> origins = new Stack<Vector2>();
        private static Vector2 origin;
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static void BeginFrame() { Drawn.Clear(); origins.Clear(); origin = Vector2.zero; enabled = true; }
        private static void Push(float x, float y) { origins.Push(origin); origin = new Vector2(origin.x + x, origin.y + y); }
        private static void Pop() { origin = origins.Pop(); }
        private static Control Record(string kind, Rect r, string text)
        {
            var control = new Control { Kind = kind, Text = text ?? "", Enabled = enabled, Screen = new Rect((r.x + origin.x) * matrix.m00, (r.y + origin.y) * matrix.m11, r.width * matrix.m00, r.height * matrix.m11) };
            Drawn.Add(control); return control;
        }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", position, text); }
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var control = Record("button", position, text);
            if (!enabled || Click == null || !control.Screen.Contains(Click.Value)) return false;
            Click = null; return true;
        }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (Typed != null) { text = Typed.Length > maxLength ? Typed.Substring(0, maxLength) : Typed; Typed = null; }
            Record("field", position, text); return text;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Push(clientRect.x, clientRect.y);
            try { func(id); } finally { Pop(); }
            // Returns the rect unchanged and records no title, whereas Unity's Window returns the
            // rect as it stands after any drag.
            return clientRect;
        }
        /// <summary>
        /// Does nothing, so windows never move; in Unity this call lets the window be dragged.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { Push(position.x - scrollPosition.x, position.y - scrollPosition.y); return scrollPosition; }
        public static void EndScrollView() { Pop(); }
        /// <summary>
        /// Records nothing, so textures never appear in Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }
}
