// Stand-in of the Unity engine (not Unity's code): immediate-mode GUI (GUI, GUILayout, GUIStyle, Event...).
// Inert: nothing is drawn; every control returns what it was given (a button is never pressed).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public partial class Event
    {
        static Event current_;
        /// <summary>
        /// Never null here, and a Repaint event until the first pass begins, whereas Unity's
        /// Event.current is null outside OnGUI.
        /// </summary>
        public static Event current => current_ ??= new Event { type = EventType.Repaint };
        // Each frame's OnGUI pass (PlayerLoop.OnGUIBegin) gets a fresh Repaint event with no input.
        static Event() => ImguiHook.Install();
        internal static void BeginPass(EventType t) { current_ = new Event { type = t }; GUI.ResetPass(); }
        public EventType type = EventType.Layout;
        // Far outside the screen, so nothing is ever hovered.
        public Vector2 mousePosition = new Vector2(-100000f, -100000f);
        public Vector2 delta;
        public int button, clickCount;
        public KeyCode keyCode;
        /// <summary>
        /// Modifier keys always read as false here, whereas Unity reports the keys being held.
        /// </summary>
        public bool shift => false;
        public bool control => false;
        public bool alt => false;
        public void Use() { type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) => type;
    }

    static class ImguiHook
    {
        static bool done;
        internal static void Install() { lock (typeof(ImguiHook)) { if (done) return; done = true; PlayerLoop.OnGUIBegin += () => Event.BeginPass(EventType.Repaint); } }
    }

    public partial class Font : Object
    {
        internal int fontSize;
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
    }

    public partial class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public partial class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new(), onNormal = new();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy(); onNormal = other.onNormal.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);

        // Text measure: about 0.55 of the font size per character and 1.3 per line, plus padding.
        float Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13f;
        float CharW => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.55f);
        public float lineHeight => Mathf.Round(Size * 1.3f);
        string Text(GUIContent c)
        {
            var s = c?.text ?? "";
            if (!richText || s.IndexOf('<') < 0) return s;
            return System.Text.RegularExpressions.Regex.Replace(s, @"</?(b|i|color|size)(=[^>]*)?>", "");
        }
        /// <summary>
        /// Unity measures text with font glyphs, but this stub estimates it. For "Hello" in a skin
        /// style (size 13 by default, padding 3 on each side), width is 5 × 13 × 0.55 = 35.75, plus
        /// 6 gives 41.75, ceiled to 42. Height is Round(16.9) = 17, plus 6 gives 23.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Text(content).Split('\n');
            float w = 0; foreach (var l in lines) w = Mathf.Max(w, l.Length * CharW);
            float h = lines.Length * lineHeight;
            if (content?.image != null) { w += content.image.width; h = Mathf.Max(h, content.image.height); }
            w = fixedWidth > 0 ? fixedWidth : w + padding.left + padding.right;
            h = fixedHeight > 0 ? fixedHeight : h + padding.top + padding.bottom;
            return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float avail = Mathf.Max(1f, width - padding.left - padding.right);
            int n = 0;
            foreach (var l in Text(content).Split('\n')) n += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(l.Length * CharW / avail)) : 1;
            float h = n * lineHeight;
            if (content?.image != null) h = Mathf.Max(h, content.image.height);
            return Mathf.Ceil(h + padding.top + padding.bottom);
        }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed partial class GUISettings
    {
        public Color cursorColor = Color.white, selectionColor = new Color(0.5f, 0.5f, 1f, 0.5f);
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = S(), button = S(), textField = S(), horizontalSlider = S(), horizontalSliderThumb = S(), horizontalScrollbar = S(),
            verticalScrollbar = S(), verticalScrollbarThumb = S(), verticalScrollbarUpButton = S(), verticalScrollbarDownButton = S();
        public GUISettings settings = new GUISettings();
        /// <summary>
        /// Every skin style gets the same padding of 3 and margin of 4/2, unlike Unity's built-in
        /// skin, which sets each style on its own.
        /// </summary>
        static GUIStyle S() => new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
    }

    internal sealed class ExitGUIException : Exception { }

    public partial class GUIUtility
    {
        public static int hotControl, keyboardControl;
        public static string systemCopyBuffer = "";
        static int nextId;
        internal static void ResetIds() { nextId = 0; }
        /// <summary>
        /// Ignores the focus type; ids just count up from 1 within each pass.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++nextId;
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { var p = GUI.matrix.MultiplyPoint3x4(new Vector3(guiPoint.x + GUI.offset.x, guiPoint.y + GUI.offset.y, 0)); return new Vector2(p.x, p.y); }
        public static Rect GUIToScreenRect(Rect guiRect)
        {
            Vector2 a = GUIToScreenPoint(guiRect.min), b = GUIToScreenPoint(guiRect.max);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var piv = GUIToScreenPoint(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(new Vector3(piv.x, piv.y, 0), Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(new Vector3(-piv.x, -piv.y, 0), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public partial class GUI
    {
        public delegate void WindowFunction(int id);
        static GUI() => ImguiHook.Install();
        static GUISkin skin_;
        public static GUISkin skin => skin_ ??= ScriptableObject.CreateInstance<GUISkin>();
        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        static string focused = "";
        static readonly Stack<Vector2> offsets = new();
        internal static Vector2 offset;
        static readonly HashSet<int> windowsInCall = new();

        internal static void ResetPass()
        {
            color = Color.white; enabled = true; depth = 0; matrix = Matrix4x4.identity;
            offsets.Clear(); offset = Vector2.zero; GUIUtility.ResetIds(); GUILayoutUtility.Reset();
        }
        static void Control() => GUIUtility.GetControlID(FocusType.Passive);

        public static void Label(Rect position, string text, GUIStyle style) => Control();
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Control();
        /// <summary>
        /// Never reports a press, whereas Unity returns true on the frame the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { Control(); return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Control(); return false; }
        /// <summary>
        /// Returns the text unchanged, whereas Unity returns the edited string.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style) { Control(); return text; }
        internal static string TextArea(Rect position, string text, GUIStyle style) { Control(); return text; }
        /// <summary>
        /// Returns value unchanged, whereas Unity lets the user drag it within the range.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) { Control(); return value; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        static void Push(Rect r) { offsets.Push(offset); offset += r.position; }
        public static void BeginGroup(Rect position) => Push(position);
        public static void EndGroup() { if (offsets.Count > 0) offset = offsets.Pop(); }

        public static void SetNextControlName(string name) { }
        /// <summary>
        /// Gives back whatever FocusControl last stored, empty at first. SetNextControlName keeps
        /// no names, so the string need not match any control.
        /// </summary>
        public static string GetNameOfFocusedControl() => focused;
        public static void FocusControl(string name) { focused = name ?? ""; }
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }
        public static void DragWindow(Rect position) { }

        // The window body runs at once inside its own group, so its code is followed; it draws nothing.
        static Rect Win(int id, Rect r, WindowFunction func)
        {
            // A nested call with an id whose window is already running is skipped. The rect always
            // comes back as given, because DragWindow does nothing, whereas Unity returns the
            // dragged position.
            if (func == null || !windowsInCall.Add(id)) return r;
            var saved = (matrix, color, enabled);
            BeginGroup(r);
            try { func(id); }
            finally { EndGroup(); windowsInCall.Remove(id); (matrix, color, enabled) = saved; }
            return r;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => Win(id, clientRect, func);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Win(id, clientRect, func);

        public class Scope : IDisposable
        {
            bool disposed;
            protected virtual void CloseScope() { }
            public void Dispose() { if (disposed) return; disposed = true; CloseScope(); }
        }
    }

    public sealed partial class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, ExpandWidth }
        internal readonly Kind kind; internal readonly float value;
        internal GUILayoutOption(Kind k, float v) { kind = k; value = v; }
    }

    public partial class GUILayoutUtility
    {
        // A plain flow: vertical groups stack rects downwards, horizontal groups rightwards.
        sealed class Group { public Rect area; public bool horizontal; public float cursor, extent; }
        static readonly Stack<Group> groups = new();
        static Group top = Screen();
        static Rect last;
        static Group Screen() => new Group { area = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height) };
        internal static void Reset() { groups.Clear(); top = Screen(); last = default; }

        /// <summary>
        /// Rects are placed at once in a single pass, whereas Unity gathers sizes in a Layout event
        /// and hands them out in the next. For example, at screen level a 42×23 label spans the
        /// full screen width and moves the cursor down by 23.
        /// </summary>
        internal static Rect Next(float w, float h, GUIStyle style, GUILayoutOption[] options)
        {
            bool expandW = !top.horizontal;
            float minW = 0, minH = 0;
            if (style != null) { if (style.fixedWidth > 0) { w = style.fixedWidth; expandW = false; } if (style.fixedHeight > 0) h = style.fixedHeight; }
            if (options != null)
                foreach (var o in options)
                    switch (o?.kind)
                    {
                        case GUILayoutOption.Kind.Width: w = o.value; expandW = false; break;
                        case GUILayoutOption.Kind.Height: h = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Kind.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Kind.ExpandWidth: expandW = o.value != 0; break;
                    }
            var g = top;
            Rect r;
            if (g.horizontal)
            {
                w = Mathf.Max(expandW ? Mathf.Max(w, g.area.xMax - (g.area.x + g.cursor)) : w, minW);
                r = new Rect(g.area.x + g.cursor, g.area.y, Mathf.Max(0, w), Mathf.Max(h, minH));
                g.cursor += r.width; g.extent = Mathf.Max(g.extent, r.height);
            }
            else
            {
                w = Mathf.Max(expandW ? g.area.width : w, minW);
                r = new Rect(g.area.x, g.area.y + g.cursor, Mathf.Max(0, w), Mathf.Max(h, minH));
                g.cursor += r.height; g.extent = Mathf.Max(g.extent, r.width);
            }
            return last = r;
        }
        internal static Rect Content(GUIContent c, GUIStyle style, GUILayoutOption[] options)
        {
            var s = (style ?? GUI.skin.label).CalcSize(c);
            return Next(s.x, s.y, style, options);
        }
        internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options, Rect? area = null)
        {
            Rect r = area ?? Next(0, 0, style, options);
            if (area == null) { if (horizontal) r.width = Mathf.Max(r.width, top.area.xMax - r.x); else r.height = Mathf.Max(r.height, top.area.yMax - r.y); }
            if (style != null) r = style.padding.Remove(r);
            groups.Push(top);
            top = new Group { area = r, horizontal = horizontal };
        }
        internal static void End()
        {
            if (groups.Count == 0) return;
            var g = top; top = groups.Pop();
            var r = g.horizontal ? new Rect(g.area.x, g.area.y, g.cursor, g.extent) : new Rect(g.area.x, g.area.y, g.extent, g.cursor);
            // The parent moves on by the space the group used.
            if (top.horizontal) top.cursor = Mathf.Max(top.cursor, r.xMax - top.area.x); else top.cursor = Mathf.Max(top.cursor, r.yMax - top.area.y);
            last = r;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Next(width, height, null, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Content(content, style, options);
        public static Rect GetLastRect() => last;
    }

    public partial class GUILayout
    {
        static Rect C(string t, GUIStyle s, GUILayoutOption[] o) => GUILayoutUtility.Content(new GUIContent(t), s, o);

        public static GUILayoutOption Width(float width) => new(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(C(text, style, options), text, style);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(C(text, style, options), text, style);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(C(text, GUI.skin.textField, options), text, GUI.skin.textField);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(C(text, style, options), text, style);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextArea(C(text, style, options), text, style);
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options) { GUI.TextField(C(new string(maskChar, password?.Length ?? 0), style, options), password, style); return password; }
        /// <summary>
        /// Takes pixels in both directions, so in a horizontal row it also raises the row to that
        /// height, whereas Unity's space takes room only along the group's direction.
        /// </summary>
        public static void Space(float pixels) => GUILayoutUtility.Next(pixels, pixels, null, new[] { ExpandWidth(false) });

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, null, options);
        public static void EndHorizontal() => GUILayoutUtility.End();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, style, options);
        public static void EndVertical() => GUILayoutUtility.End();
        public static void BeginArea(Rect screenRect) { GUI.BeginGroup(screenRect); GUILayoutUtility.Begin(false, null, null, new Rect(0, 0, screenRect.width, screenRect.height)); }
        public static void EndArea() { GUILayoutUtility.End(); GUI.EndGroup(); }
        /// <summary>
        /// Returns the position unchanged and lays out the contents as a plain vertical group,
        /// without the clipping or scrolling Unity gives.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUILayoutUtility.Begin(false, null, options); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => GUILayoutUtility.End();

        public class HorizontalScope : GUI.Scope
        {
            public HorizontalScope(params GUILayoutOption[] options) { BeginHorizontal(options); }
            protected override void CloseScope() => EndHorizontal();
        }
    }
}
