// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Nothing is rendered:
// each OnGUI pass records what is drawn as text lines, numbering buttons, text fields and
// sliders on their own from 1, and an input event names the control it reaches.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Layout, Used }

    /// <summary>
    /// Only these keys exist, and their numeric values differ from Unity's KeyCode, where A is 97.
    /// </summary>
    public enum KeyCode { None, A, D, S, W, Escape, F8 }

    public class Event
    {
        public static Event current = new Event { type = EventType.Layout };
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition = new Vector2(-9999f, -9999f);
        public int button;
        /// <summary>The numbered layout control this input reaches (button, text field or slider).</summary>
        public int m_control;
        /// <summary>The text typed or the slider value given.</summary>
        public string m_text;
        public void Use() => type = EventType.Used;
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        /// <summary>What the last pass drew, one line per row.</summary>
        public static readonly List<string> m_lines = new List<string>();
        /// <summary>The last pass's buttons in order: text, and the rect of a GUI.Button.</summary>
        public static readonly List<(string text, Rect? rect)> m_buttons = new List<(string, Rect?)>();
        static int s_fields, s_sliders;
        static Vector2 s_down;
        static string s_indent = "";
        static bool s_horizontal, s_lineOpen, s_rectLine;
        static float s_lineBottom;

        internal static void Begin(Event e)
        {
            Event.current = e;
            if (e.type == EventType.MouseDown) s_down = e.mousePosition;
            if (e.type == EventType.MouseDown || e.type == EventType.MouseUp) Input.m_mouseHeld = e.type == EventType.MouseDown;
            m_lines.Clear();
            m_buttons.Clear();
            s_fields = s_sliders = 0;
            s_indent = "";
            s_horizontal = s_rectLine = false;
        }

        // Items of a horizontal group share a line, as do rect-placed items side by side.
        internal static void Add(string item, Rect? r = null)
        {
            if (string.IsNullOrEmpty(item)) return;
            if (s_horizontal ? s_lineOpen : r != null && s_rectLine && r.Value.y < s_lineBottom) m_lines[m_lines.Count - 1] += "  " + item;
            else { m_lines.Add(s_indent + item); s_lineBottom = r?.yMax ?? 0f; }
            s_lineOpen = s_horizontal;
            s_rectLine = r != null && !s_horizontal;
        }

        internal static void Horizontal(bool on) { s_horizontal = on; s_lineOpen = false; }

        internal static bool Button(string text, Rect? r)
        {
            m_buttons.Add((text, r));
            Add($"[{m_buttons.Count}:{text}]", r);
            var e = Event.current;
            if (r == null) return e.type == EventType.MouseUp && e.m_control == m_buttons.Count;
            if (e.type == EventType.MouseDown && r.Value.Contains(e.mousePosition)) e.Use();
            return e.type == EventType.MouseUp && r.Value.Contains(e.mousePosition) && r.Value.Contains(s_down);
        }

        internal static string TextField(string text)
        {
            var e = Event.current;
            if (++s_fields == e.m_control && e.type == EventType.KeyDown) text = e.m_text;
            Add($"[F{s_fields}:\"{text}\"]");
            return text;
        }

        internal static float Slider(float value, float left, float right)
        {
            var e = Event.current;
            if (++s_sliders == e.m_control && e.type == EventType.MouseDrag) value = Mathf.Clamp(float.Parse(e.m_text, System.Globalization.CultureInfo.InvariantCulture), left, right);
            Add($"[S{s_sliders}:{value:0.##}]");
            return value;
        }

        /// <summary>
        /// Unlike Unity, func is always called with id 0, no window can be dragged, and the rect
        /// comes back unchanged.
        /// </summary>
        internal static Rect Window(Rect rect, WindowFunction func, string title)
        {
            Add(title);
            var outer = s_indent;
            s_indent += "  ";
            func(0);
            s_indent = outer;
            return rect;
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(text, position);
        public static void Label(Rect position, string text, GUIStyle style) => Add(text, position);
        /// <summary>
        /// Box records nothing here, where Unity draws a box with its text.
        /// </summary>
        public static void Box(Rect position, string text) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords) => Add("{" + image.name + "}", position);
        public static void DragWindow() { }
        public static void SetNextControlName(string name) { }
        /// <summary>
        /// Focus is not tracked, so FocusControl has no effect; in Unity it moves keyboard focus to
        /// the named control.
        /// </summary>
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text, null);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.Slider(value, leftValue, rightValue);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Horizontal(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.Horizontal(true);
        public static void EndHorizontal() => GUI.Horizontal(false);
        /// <summary>
        /// The position comes back as given, where Unity's returns it moved by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(screenRect, func, text);
    }

    public static class GUILayoutUtility
    {
        /// <summary>Rects start at the window's origin, so positions in them are window-local.</summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
    }

    public class GUILayoutOption { }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();

        public GUIStyle() { }

        /// <summary>
        /// The style states (normal, hover and the rest) are not copied and stay empty, where
        /// Unity's copy constructor copies them with the other settings.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap; padding = other.padding; margin = other.margin;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle(), textField = new GUIStyle();
    }
}
