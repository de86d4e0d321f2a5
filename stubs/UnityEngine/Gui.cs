// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event …): nothing is drawn. Each
// control keeps what it is given and hands back the current value; a button returns true only when a test has asked
// for a click. Test hooks: GUI.ClickNext(label) clicks the control with that label on the next OnGUI pass, and
// GUI.Drawn lists the texts drawn in the last pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12,
    }

    [System.Serializable]
    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    // The event being handled. By default a repaint; a test may set its own (mouse down, drag …) before a frame.
    public partial class Event
    {
        private static Event s_Current = new Event();

        public static Event current { get { return s_Current; } set { s_Current = value ?? new Event(); } }

        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }

        // A copy: the states and offsets are new objects, so changing the copy leaves the original alone.
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal); onNormal = Copy(other.onNormal);
            focused = Copy(other.focused); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        private static GUIStyleState Copy(GUIStyleState s)
        {
            return new GUIStyleState { background = s.background, textColor = s.textColor };
        }

        // A style named in a call (e.g. "Button") is the skin's style of that name.
        public static implicit operator GUIStyle(string str) { return GUI.skin.Find(str); }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };

        internal GUIStyle Find(string styleName)
        {
            foreach (GUIStyle s in new[] { label, button, window })
                if (string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase)) return s;
            return new GUIStyle { name = styleName };
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;

        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_Skin;
        private static int s_PassFrame = -1;
        private static string s_Pending;
        private static string s_Click;

        // Every frame's OnGUI round is a pass, also one in which nothing is drawn.
        static GUI() { Loop.GuiBegin += Pass; }

        public static GUISkin skin { get { return s_Skin ?? (s_Skin = new GUISkin()); } set { s_Skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Test hook: the texts (labels, button captions, window titles, field contents) drawn in the last pass.
        public static readonly List<string> Drawn = new List<string>();

        // Test hook: on the next OnGUI pass the first enabled control with this label (button, toggle, selection
        // grid cell) is clicked once. Leading and trailing spaces do not count.
        public static void ClickNext(string label) { s_Pending = label; }

        // A pass is one frame's OnGUI calls: the first control drawn in a new frame starts it.
        private static void Pass()
        {
            if (Time.frameCount == s_PassFrame) return;
            s_PassFrame = Time.frameCount;
            Drawn.Clear();
            s_Click = s_Pending;
            s_Pending = null;
        }

        internal static void Draw(string text)
        {
            Pass();
            Drawn.Add(text ?? "");
        }

        // Draws a clickable text and tells whether the test's click hit it.
        internal static bool Clickable(string text)
        {
            Draw(text);
            if (s_Click == null || !enabled || (text ?? "").Trim() != s_Click.Trim()) return false;
            s_Click = null;
            return true;
        }

        public static void Label(Rect position, string text) { Draw(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Draw(text); }

        public static bool Button(Rect position, string text) { return Clickable(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Clickable(text); }

        public static void DrawTexture(Rect position, Texture image) { Pass(); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { Pass(); }

        // Windows are not moved by the stand-in.
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand ? 1f : 0f); }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Draw(text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Clickable(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Clickable(text); }

        // A click flips the value.
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Clickable(text) ? !value : value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Clickable(text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) { GUI.Draw(text); return text; }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { GUI.Draw(text); return text; }
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) { GUI.Draw(text); return text; }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return value;
        }

        // A click on a cell's caption selects that cell.
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            int chosen = selected;
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clickable(texts[i])) chosen = i;
            return chosen;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        // The window's contents are drawn by calling its function once with its id; the rect stays as given.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style,
            params GUILayoutOption[] options)
        {
            GUI.Draw(text);
            func(id);
            return screenRect;
        }
    }

    public static partial class GUILayoutUtility
    {
        // A rect of the asked size (or the Width/Height options) at the origin; no layout is done.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.Kind == "Width") width = o.Value;
                else if (o.Kind == "Height") height = o.Value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }
}
