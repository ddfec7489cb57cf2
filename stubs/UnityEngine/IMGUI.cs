// Stand-in for the Unity engine (UnityEngine): the immediate-mode GUI (GUI, GUILayout, styles, skins, events).
// Nothing is drawn. Controls are laid out in simple rectangles and return their input unchanged unless the player's
// input script acts on them (by label); every control a frame shows is recorded so the player can write it out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI without drawing anything. Each GUILayout call takes a
    /// rectangle from the group on top of Imgui's layout stack. Each control is written as text
    /// lines into Imgui.shown. A control returns a changed value only when a pending entry in
    /// Imgui.actions names it: by its text, by the label shown just before it, or by its "#" number
    /// among the frame's sliders or fields. BeginFrame clears the record and counters, BeginPass
    /// resets the layout and skin, and EndFrame warns about actions no control took and drops them.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping;
        }
        /// <summary>A style named by a string is looked up in the current skin, as Unity's.</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public static GUIStyle none => new GUIStyle { name = "none" };

        internal float Size => fontSize > 0 ? fontSize : 13;
        public float lineHeight => Mathf.Round(Size * 1.3f);
        /// <summary>Text is measured at an average glyph width of 0.55 em.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float w = lines.Max(l => Imgui.Plain(l).Length) * Size * 0.55f;
            if (content?.image != null) w += content.image.width;
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Math.Max(1, (width - padding.horizontal) / (Size * 0.55f));
            int lines = 0;
            foreach (var l in (content?.text ?? "").Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(Imgui.Plain(l).Length / perLine)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Style("box", padding: 4, margin: 4);
        public GUIStyle button { get; set; } = Style("button", padding: 4, margin: 4, align: TextAnchor.MiddleCenter);
        public GUIStyle toggle { get; set; } = Style("toggle", padding: 2, margin: 4);
        public GUIStyle label { get; set; } = Style("label", padding: 2, margin: 4, wrap: true);
        public GUIStyle textField { get; set; } = Style("textfield", padding: 3, margin: 4);
        public GUIStyle textArea { get; set; } = Style("textarea", padding: 3, margin: 4, wrap: true);
        public GUIStyle window { get; set; } = Style("window", padding: 8, margin: 0, align: TextAnchor.UpperCenter);

        static GUIStyle Style(string name, int padding, int margin, TextAnchor align = TextAnchor.UpperLeft, bool wrap = false)
        {
            var s = new GUIStyle { name = name, fontSize = 0, alignment = align, wordWrap = wrap, padding = new RectOffset(padding, padding, padding, padding), margin = new RectOffset(margin, margin, margin, margin) };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }
        /// <summary>
        /// Only these seven styles exist in this stub. Names that Unity's built-in skin also holds,
        /// such as "horizontalslider" or "scrollview", are not found here, so GetStyle warns and
        /// gives GUIStyle.none.
        /// </summary>
        IEnumerable<GUIStyle> All => new[] { box, button, toggle, label, textField, textArea, window };
        public GUIStyle FindStyle(string styleName) => All.FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName)
        {
            var s = FindStyle(styleName);
            if (s == null) { Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "' Repaint"); return GUIStyle.none; }
            return s;
        }
        internal override Object CloneObject()
        {
            var copy = (GUISkin)base.CloneObject();
            copy.box = new GUIStyle(box); copy.button = new GUIStyle(button); copy.toggle = new GUIStyle(toggle); copy.label = new GUIStyle(label);
            copy.textField = new GUIStyle(textField); copy.textArea = new GUIStyle(textArea); copy.window = new GUIStyle(window);
            return copy;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinHeight }
        internal readonly Kind kind; internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>The state of one OnGUI pass: layout, the controls shown and the input script's pending actions.</summary>
    internal static class Imgui
    {
        internal sealed class Action
        {
            public string Kind, Target, Value;
            public bool Done;
            public override string ToString() => Kind + " " + Target + (Value != null ? " " + Value : "");
        }
        internal static readonly List<Action> actions = new List<Action>();
        internal static readonly List<string> shown = new List<string>();
        static string lastLabel = "", header;
        static int sliders, fields;

        sealed class Group { public Rect rect; public bool horizontal; public float cursor; }
        static readonly Stack<Group> groups = new Stack<Group>();

        internal static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";
            var sb = new StringBuilder(); bool tag = false;
            foreach (var c in text) { if (c == '<') tag = true; else if (c == '>' && tag) tag = false; else if (!tag) sb.Append(c); }
            return sb.ToString();
        }

        internal static void BeginPass(string owner)
        {
            header = "== " + owner + " ==";
            lastLabel = ""; groups.Clear(); groups.Push(new Group { rect = new Rect(0, 0, Screen.width, Screen.height) });
            GUI.skin = null; GUI.changed = false; GUI.matrix = Matrix4x4.identity;
        }
        internal static void BeginFrame() { shown.Clear(); sliders = 0; fields = 0; }
        /// <summary>An action no control took this frame is reported and dropped.</summary>
        internal static void EndFrame()
        {
            foreach (var a in actions.Where(a => !a.Done)) Debug.LogWarning("Input: no GUI control took '" + a + "' in frame " + Time.frameCount);
            actions.Clear();
        }

        static string Number(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        internal static void Show(string kind, string text)
        {
            if (header != null) { shown.Add(header); header = null; }
            var lines = (text ?? "").Split('\n');
            string head = kind + ": ";
            shown.Add(head + lines[0] + (GUI.enabled ? "" : "  (disabled)"));
            for (int i = 1; i < lines.Length; i++) shown.Add(new string(' ', head.Length) + lines[i]);
        }
        static bool Matches(string text, string target) => Plain(text ?? "").IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
        static Action Take(string kind, Func<Action, bool> match)
        {
            if (!GUI.enabled) return null;
            var a = actions.FirstOrDefault(x => !x.Done && x.Kind == kind && match(x));
            if (a != null) { a.Done = true; GUI.changed = true; }
            return a;
        }

        internal static void Label(string text) { Show("label", text); lastLabel = Plain(text ?? ""); }
        internal static void Box(string text) { if (!string.IsNullOrEmpty(text)) { Show("box", text); lastLabel = Plain(text); } }
        internal static bool Button(string text, string kind = "button")
        {
            Show(kind, text);
            return Take("click", a => Matches(text, a.Target)) != null;
        }
        internal static bool Toggle(bool value, string text)
        {
            Show("toggle", (value ? "[x] " : "[ ] ") + text);
            return Take("click", a => Matches(text, a.Target)) != null ? !value : value;
        }
        internal static float Slider(float value, float left, float right)
        {
            int index = ++sliders;
            Show("slider #" + index, Number(value) + " (" + Number(left) + ".." + Number(right) + ")" + (lastLabel.Length > 0 ? "  after \"" + lastLabel.Split('\n')[0] + "\"" : ""));
            var a = Take("slider", x => x.Target == "#" + index || (!x.Target.StartsWith("#") && Matches(lastLabel, x.Target)));
            if (a == null || !float.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return value;
            return Mathf.Clamp(v, Math.Min(left, right), Math.Max(left, right));
        }
        internal static string Field(string text, string kind)
        {
            int index = ++fields;
            Show(kind + " #" + index, (text ?? "") + (lastLabel.Length > 0 ? "  after \"" + lastLabel.Split('\n')[0] + "\"" : ""));
            var a = Take("field", x => x.Target == "#" + index || (!x.Target.StartsWith("#") && Matches(lastLabel, x.Target)));
            return a != null ? a.Value ?? "" : text;
        }
        internal static int Choice(int selected, string[] texts, string kind)
        {
            Show(kind, string.Join("  ", texts.Select((t, i) => i == selected ? "[" + t + "]" : t)));
            for (int i = 0; i < texts.Length; i++)
            {
                int k = i;
                if (Take("click", a => Matches(texts[k], a.Target)) != null) return k;
            }
            return selected;
        }
        internal static string Text(GUIContent c) => c == null ? "" : c.text ?? "";
        internal static string[] Texts(GUIContent[] c) => c.Select(Text).ToArray();

        // -------- layout --------
        internal static Rect Next(float width, float height, GUILayoutOption[] options)
        {
            foreach (var o in options ?? new GUILayoutOption[0])
            {
                if (o.kind == GUILayoutOption.Kind.Width) width = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) height = o.value;
                else if (o.kind == GUILayoutOption.Kind.MinHeight) height = Math.Max(height, o.value);
            }
            var g = groups.Peek(); Rect r;
            if (g.horizontal) { r = new Rect(g.rect.x + g.cursor, g.rect.y, width, height); g.cursor += width + 4; }
            else { r = new Rect(g.rect.x, g.rect.y + g.cursor, Math.Min(width, g.rect.width), height); g.cursor += height + 4; }
            return r;
        }
        internal static Rect Next(GUIStyle style, GUIContent content, GUILayoutOption[] options)
        {
            var g = groups.Peek();
            var size = style.CalcSize(content);
            float width = g.horizontal ? size.x : g.rect.width;
            float height = style.wordWrap && !g.horizontal ? style.CalcHeight(content, width) : size.y;
            return Next(width, height, options);
        }
        internal static void Push(Rect rect, bool horizontal) => groups.Push(new Group { rect = rect, horizontal = horizontal });
        internal static void PushChild(bool horizontal, GUILayoutOption[] options)
        {
            var g = groups.Peek();
            var r = g.horizontal ? Next(120, g.rect.height, options) : Next(g.rect.width, 22, options);
            Push(horizontal ? new Rect(r.x, r.y, r.width, r.height) : new Rect(r.x, r.y, r.width, Math.Max(r.height, g.rect.yMax - r.y)), horizontal);
        }
        internal static void Pop(bool grow)
        {
            if (groups.Count <= 1) { Debug.LogError("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced."); return; }
            var child = groups.Pop();
            var parent = groups.Peek();
            if (grow && !parent.horizontal && !child.horizontal && child.cursor > 22) parent.cursor += child.cursor - 22;
        }
        internal static void Space(float pixels) => groups.Peek().cursor += pixels;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin defaultSkin, current;
        public static GUISkin skin
        {
            get { if (defaultSkin == null || defaultSkin.destroyed) defaultSkin = new GUISkin { name = "GameSkin" }; return current != null && !current.destroyed ? current : defaultSkin; }
            set => current = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// The rectangle and any style passed to GUI's controls are ignored: the control is only
        /// recorded, whereas Unity draws it at that position with that style. Window is the only
        /// GUI method here that uses its rectangle.
        /// </summary>
        public static void Label(Rect position, string text) => Imgui.Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Label(text);
        public static void Label(Rect position, GUIContent content) => Imgui.Label(Imgui.Text(content));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Imgui.Label(Imgui.Text(content));
        public static void Box(Rect position, string text) => Imgui.Box(text);
        public static void Box(Rect position, string text, GUIStyle style) => Imgui.Box(text);
        public static void Box(Rect position, GUIContent content) => Imgui.Box(Imgui.Text(content));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Box(Imgui.Text(content));
        public static bool Button(Rect position, string text) => Imgui.Button(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Imgui.Button(text);
        public static bool Button(Rect position, GUIContent content) => Imgui.Button(Imgui.Text(content));
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Imgui.Button(Imgui.Text(content));
        public static bool Toggle(Rect position, bool value, string text) => Imgui.Toggle(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Imgui.Toggle(value, text);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Imgui.Slider(value, leftValue, rightValue);
        public static string TextField(Rect position, string text) => Imgui.Field(text, "field");
        /// <summary>
        /// Draws nothing and records nothing, whereas Unity draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        /// <summary>The window's contents are shown at once, inside its rectangle.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, Imgui.Text(content), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Imgui.Show("window", text);
            var saved = matrix;
            Imgui.Push(new Rect(clientRect.x + 8, clientRect.y + 20, clientRect.width - 16, clientRect.height - 28), false);
            try { func(id); }
            finally { Imgui.Pop(false); matrix = saved; }
            return clientRect;
        }
        /// <summary>
        /// Does nothing, whereas Unity lets the user drag the window by this area. So Window here
        /// returns the rectangle it was given, unchanged.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// The name is ignored and keyboard focus is only cleared, whereas Unity moves focus to the
        /// control given that name.
        /// </summary>
        public static void FocusControl(string name) { GUIUtility.keyboardControl = 0; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(style ?? GUI.skin.label, new GUIContent(text), options); Imgui.Label(text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(Imgui.Text(content), GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Label(Imgui.Text(content), style, options);
        /// <summary>
        /// Only reserves a fixed 64 by 64 rectangle and records no control, whereas Unity sizes the
        /// label from the image and draws it.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) { Imgui.Next(64, 64, options); }
        public static void Box(string text, params GUILayoutOption[] options) => Box(text, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(style ?? GUI.skin.box, new GUIContent(text), options); Imgui.Box(text); }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(style ?? GUI.skin.button, new GUIContent(text), options); return Imgui.Button(text); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(Imgui.Text(content), GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Button(Imgui.Text(content), style, options);
        /// <summary>
        /// True only in a frame whose input script clicks it, whereas Unity returns true in every
        /// frame while the button is held down.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options) { Imgui.Next(GUI.skin.button, new GUIContent(text), options); return Imgui.Button(text, "repeat-button"); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(style ?? GUI.skin.toggle, new GUIContent(text), options); return Imgui.Toggle(value, text); }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, Imgui.Text(content), GUI.skin.toggle, options);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { var s = TextField(text, GUI.skin.textField, options); return s != null && s.Length > maxLength ? s.Substring(0, maxLength) : s; }
        /// <summary>
        /// The style is ignored and the field always takes 160 by 20, whereas Unity sizes the field
        /// from its style and text.
        /// </summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(20 * 8, 20, options); return Imgui.Field(text, "field"); }
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            Imgui.Next(20 * 8, 20, options);
            var shownText = new string(maskChar, (password ?? "").Length);
            var result = Imgui.Field(shownText, "password");
            return result == shownText ? password : result;
        }
        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) { var s = PasswordField(password, maskChar, options); return s != null && s.Length > maxLength ? s.Substring(0, maxLength) : s; }
        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, GUI.skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Next(style ?? GUI.skin.textArea, new GUIContent(text), options); return Imgui.Field(text, "text-area"); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { Imgui.Next(100, 16, options); return Imgui.Slider(value, leftValue, rightValue); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { Imgui.Next(texts.Length * 60f / Math.Max(1, (texts.Length + xCount - 1) / Math.Max(1, xCount)), 22 * ((texts.Length + Math.Max(1, xCount) - 1) / Math.Max(1, xCount)), options); return Imgui.Choice(selected, texts, "selection"); }
        /// <summary>
        /// The style is dropped, so the grid is laid out as in the overload without one.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => SelectionGrid(selected, texts, xCount, options);
        public static int SelectionGrid(int selected, GUIContent[] contents, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, Imgui.Texts(contents), xCount, options);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { Imgui.Next(texts.Length * 60f, 22, options); return Imgui.Choice(selected, texts, "toolbar"); }
        public static int Toolbar(int selected, GUIContent[] contents, params GUILayoutOption[] options) => Toolbar(selected, Imgui.Texts(contents), options);
        public static void Space(float pixels) => Imgui.Space(pixels);

        public static void BeginArea(Rect screenRect) => Imgui.Push(screenRect, false);
        public static void BeginArea(Rect screenRect, GUIStyle style) => Imgui.Push(screenRect, false);
        public static void BeginArea(Rect screenRect, string text) { Imgui.Box(text); Imgui.Push(screenRect, false); }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect, text);
        public static void EndArea() => Imgui.Pop(false);
        public static void BeginHorizontal(params GUILayoutOption[] options) => Imgui.PushChild(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Imgui.PushChild(true, options);
        public static void EndHorizontal() => Imgui.Pop(false);
        public static void BeginVertical(params GUILayoutOption[] options) => Imgui.PushChild(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Imgui.PushChild(false, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Box(text); Imgui.PushChild(false, options); }
        public static void EndVertical() => Imgui.Pop(true);
        /// <summary>The view shows all of its contents, so the scroll position never changes.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Imgui.PushChild(false, options); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => Imgui.Pop(true);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Imgui.Next(width, height, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => Imgui.Next(width, height, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Imgui.Next(style, content, options);
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
