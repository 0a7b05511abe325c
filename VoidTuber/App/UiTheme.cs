/*
 * Holds the app's UI palette and the IMGUI drawing helpers that use it. A theme is a set of hex
 * colour strings. LoadThemes collects the two built-in themes and any JSON theme files, and Apply
 * turns one theme into the static colour fields, deriving hover, line and dimmed shades from a few
 * base colours. Solid and rounded textures are cached by colour. Apply destroys that cache and
 * raises Version, so callers holding textures or styles can tell that the palette changed.
 * Texture-based helpers draw through GUI.DrawTexture or GUIStyle. The GL helpers draw in screen
 * pixels: FillRect maps its rectangle through GUI.matrix and FillRoundedScreen does not. Every
 * helper draws only on Repaint events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace VTuber.App
{
    public static class UiTheme
    {
        private const string BuiltIn = "Studio Dark";

        /// <summary>
        /// Rebuilt by LoadThemes; Apply(string) fills it lazily when it is empty.
        /// </summary>
        public static readonly List<Theme> Available = new List<Theme>();

        /// <summary>
        /// The static constructor replaces this with the Studio Dark theme before any other use.
        /// </summary>
        public static Theme Current { get; private set; } = new Theme();

        // Set by Apply from the current theme.
        public static Color Bg, Window, Backdrop, Surface, SurfaceHover, SurfaceActive, Line;
        public static Color Text, Dim, Faint;
        public static Color Accent, AccentSoft;
        public static Color Field, FieldText;
        public static Color ButtonBg, ButtonText;
        public static Color Border, IconTint;
        public static bool IsLight;

        /// <summary>
        /// Always 1.
        /// </summary>
        public static float PanelAlpha => 1f;

        /// <summary>
        /// Raised by every Apply, including the one in the static constructor.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// A new instance on each read, so changes to a returned theme never alter the built-in
        /// one.
        /// </summary>
        public static Theme StudioDark
        {
            get
            {
                return new Theme
                {
                    ThemeName = BuiltIn,
                    Component = "#2b2d35",
                    Panel = "#17181d",
                    Text = "#ececf1",
                    Icon = "#8f8cf2",
                    Borders = "#ffffff",
                    PanelComponent = "#27292f",
                    PanelComponentText = "#ececf1",
                    Button = "#8f8cf2",
                    ButtonText = "#ffffff",
                    InnerBorder = "#4a4d57",
                    Workspace = "#0f1013",
                    CameraBackground = "#000000",
                };
            }
        }
        /// <summary>
        /// C# runs all static field initializers before this body, so cache and slices, declared
        /// further down, already exist when Apply clears them.
        /// </summary>
        static UiTheme()
        {
            Apply(StudioDark);
        }

        // ─────────────────────────────────────────────────────────────── loading

        /// #RRGGBB or #RRGGBBAA.
        private static Color Hex(string s, Color fallback)
            => ColorUtility.TryParseHtmlString(s?.Trim(), out Color c) ? c : fallback;

        /// <summary>
        /// Alpha is forced to 1 so every derived shade is opaque.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            Color c = Color.Lerp(a, b, t);
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Rec. 709 weights applied to the stored components. For example, the Studio Dark panel
        /// #17181d gives about 0.09, so that theme is dark.
        /// </summary>
        private static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        /// <summary>
        /// Order: Studio Dark, the default Dark Gray, then *.json files from Documents/vnyan/Themes
        /// and then from the settings folder. A file whose ThemeName is already present removes
        /// that entry and is appended, so the last one read wins, even over a built-in. Unreadable
        /// files are logged and skipped.
        /// </summary>
        public static void LoadThemes()
        {
            Available.Clear();
            Available.Add(StudioDark);
            Available.Add(new Theme());

            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string[] folders = { Path.Combine(docs, "vnyan/Themes"), Path.Combine(Settings.Dir, "themes") };
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        Theme t = JsonUtility.FromJson<Theme>(File.ReadAllText(file));
                        if (t == null || string.IsNullOrEmpty(t.ThemeName)) continue;
                        Available.RemoveAll(x => x.ThemeName == t.ThemeName);
                        Available.Add(t);
                    }
                    catch (Exception e) { Debug.LogWarning($"[Theme] {Path.GetFileName(file)}: {e.Message}"); }
                }
            }
        }

        public static void Apply(string name)
        {
            if (Available.Count == 0) LoadThemes();
            // An unknown name falls back to the first entry, which is the first built-in that no
            // file has replaced.
            Apply(Available.FirstOrDefault(t => t.ThemeName == name) ?? Available[0]);
        }

        /// <summary>
        /// Each base colour falls back first to the default Theme's value and then to a fixed
        /// colour, except text, which falls straight back to white.
        /// </summary>
        public static void Apply(Theme t)
        {
            Current = t;

            Theme d = new Theme();
            Color panel = Hex(t.Panel, Hex(d.Panel, Color.black));
            Color comp = Hex(t.Component, Hex(d.Component, Color.gray));
            Color text = Hex(t.Text, Color.white);
            Color icon = Hex(t.Icon, Hex(d.Icon, Color.blue));

            // The panel's luminance decides lightness; IsLight then sets the direction of the
            // hover shades and the shadow strength.
            IsLight = Lum(panel) > 0.5f;

            Window = panel;
            Bg = panel;
            Backdrop = Hex(t.Workspace, Hex(d.Workspace, Color.black));
            Surface = comp;
            // On light themes hover darkens the component colour, and on dark themes it lightens
            // it. Active moves twice as far as hover on light themes, and in the same 8% to 16%
            // ratio on dark ones.
            SurfaceHover = IsLight ? Mix(comp, Color.black, 0.06f) : Mix(comp, Color.white, 0.08f);
            SurfaceActive = IsLight ? Mix(comp, Color.black, 0.12f) : Mix(comp, Color.white, 0.16f);
            Line = Mix(panel, Hex(t.InnerBorder, Color.gray), 0.45f);
            Text = text;
            // Blended onto the background rather than given an alpha, since a dim colour with
            // an alpha that is low enough for that is invisible on the light themes.
            Dim = Mix(panel, text, 0.66f);
            Faint = Mix(panel, text, 0.45f);
            Accent = icon;
            // Unlike the Mix results, this keeps a 0.28 alpha.
            AccentSoft = new Color(icon.r, icon.g, icon.b, 0.28f);
            IconTint = icon;
            Field = Hex(t.PanelComponent, Color.white);
            FieldText = Hex(t.PanelComponentText, Color.black);
            ButtonBg = Hex(t.Button, Color.white);
            ButtonText = Hex(t.ButtonText, Color.black);
            Border = Hex(t.Borders, Color.white);

            // The cached textures were made with the old colours.
            foreach (var tex in cache.Values) if (tex) UnityEngine.Object.Destroy(tex);
            cache.Clear();
            // slices is keyed by the destroyed textures, so it is cleared together with cache.
            slices.Clear();
            Version++;
        }

        /// <summary>
        /// The field names are the JSON keys that JsonUtility reads. The defaults are the Dark Gray
        /// theme, which LoadThemes also lists.
        /// </summary>
        [Serializable]
        public class Theme
        {
            public string ThemeName = "Dark Gray";
            public string Component = "#3b3b3b";
            public string Panel = "#1a1a1a";
            public string Text = "#f9f9f9";
            public string Icon = "#8282d8";
            public string Borders = "#f2f2f2";
            public string PanelComponent = "#fafafa";
            public string PanelComponentText = "#1d1d1d";
            public string Button = "#f9f9f9";
            public string ButtonText = "#1f1f1f";
            public string InnerBorder = "#7c7c7c";
            public string Workspace = "#262626";
            public string CameraBackground = "#000000";
        }

        // ─────────────────────────────────────────────────────────────── textures

        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        /// Converts to linear when the project renders in linear colour space.
        public static Color C(Color c) => QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;

        /// <summary>
        /// Loaded lazily by Font(): first the bundled Inter font, then the first available OS font
        /// from the list at size 13, otherwise null.
        /// </summary>
        public static Font font;
        private static Font bold;
        public static Font Font()
        {
            if (font) return font;
            font = Resources.Load<Font>("Fonts/Inter-Regular");
            if (!font)
            {
                try { font = UnityEngine.Font.CreateDynamicFontFromOSFont(new[] { "Noto Sans", "Cantarell", "DejaVu Sans" }, 13); }
                catch { font = null; }
            }
            return font;
        }
        /// <summary>
        /// Stays null if the semibold font is not bundled; Style then falls back to the regular
        /// font.
        /// </summary>
        public static Font BoldFont() => bold ? bold : (bold = Resources.Load<Font>("Fonts/Inter-SemiBold"));

        /// <summary>
        /// The key is the colour's string form. Textures destroyed elsewhere fail the truthiness
        /// check and are made again. HideAndDontSave textures outlive scene changes, so Apply
        /// destroys them explicitly.
        /// </summary>
        public static Texture2D Solid(Color c)
        {
            string key = "s" + c;
            if (cache.TryGetValue(key, out Texture2D t) && t) return t;
            t = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, C(c));
            t.Apply();
            return cache[key] = t;
        }

        /// <summary>
        /// The texture is 2r + 4 pixels square. Clamping each pixel centre into [radius, n -
        /// radius] finds the nearest point of the inner square, and subtracting the radius gives
        /// the signed distance to the rounded edge. Alpha clamp01(0.5 - d) smooths the edge over
        /// one pixel, and the outline covers d &gt; -1.5. For example, with radius 4 and n = 12,
        /// pixel (0,0) has d ≈ 0.95 and is transparent, while pixel (6,0) has d = -0.5, full alpha
        /// and the outline colour.
        /// </summary>
        public static Texture2D Rounded(Color fill, int radius, Color? outline = null)
        {
            string key = $"r{fill}{radius}{outline}";
            if (cache.TryGetValue(key, out Texture2D t) && t) return t;
            int n = radius * 2 + 4;
            t = new Texture2D(n, n, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color f = C(fill), o = outline.HasValue ? C(outline.Value) : f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float cx = Mathf.Clamp(x + 0.5f, radius, n - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, n - radius);
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(cx, cy)) - radius;
                    // With no radius the distance is to the nearest side, giving a plain square
                    // whose outline is the edge pixels.
                    if (radius == 0) d = -Mathf.Min(Mathf.Min(x, y), Mathf.Min(n - 1 - x, n - 1 - y)) - .5f;
                    float a = Mathf.Clamp01(.5f - d);
                    Color col = outline.HasValue && d > -1.5f ? o : f;
                    col.a *= a;
                    t.SetPixel(x, y, col);
                }
            t.Apply();
            return cache[key] = t;
        }

        /// <summary>
        /// One nine-slice style per cached texture, created on first draw.
        /// </summary>
        private static readonly Dictionary<Texture2D, GUIStyle> slices = new Dictionary<Texture2D, GUIStyle>();

        /// <summary>
        /// A border of radius + 1 keeps the corners unstretched while the middle stretches. For
        /// example, a 40 x 10 rectangle asking for radius 8 gets radius 5.
        /// </summary>
        public static void DrawRounded(Rect r, Color fill, int radius, Color? outline = null)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            // Clamped to what the rectangle can hold.
            radius = Mathf.Max(0, Mathf.Min(radius, Mathf.FloorToInt(Mathf.Min(r.width, r.height) / 2f)));
            Texture2D tex = Rounded(fill, radius, outline);
            if (!slices.TryGetValue(tex, out GUIStyle s) || s == null)
            {
                int b = radius + 1;
                s = new GUIStyle { border = new RectOffset(b, b, b, b) };
                s.normal.background = tex;
                slices[tex] = s;
            }
            s.Draw(r, false, false, false, false);
        }

        /// <summary>
        /// A new style is made on every call. A bold request uses the semibold font with
        /// FontStyle.Normal when it exists; otherwise the style is passed on unchanged. The text
        /// colour is set for normal, hover, active and focused.
        /// </summary>
        public static GUIStyle Style(GUIStyle baseStyle, int size, Color text, FontStyle fs = FontStyle.Normal)
        {
            bool bold = fs == FontStyle.Bold && BoldFont();
            GUIStyle s = new GUIStyle(baseStyle)
            {
                font = bold ? BoldFont() : Font(),
                fontSize = size,
                fontStyle = bold ? FontStyle.Normal : fs,
                richText = true,
            };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = C(text);
            return s;
        }

        private static GUIStyle shadowStyle;
        private const int ShadowPad = 18;

        /// A soft shadow around the rectangle; lighter on light themes.
        public static void DrawShadow(Rect r, float strength = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (shadowStyle == null || !shadowStyle.normal.background)
            {
                const int n = 64, rad = 10, core = 4;
                Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = Mathf.Clamp(x + 0.5f, n / 2f - core, n / 2f + core);
                        float cy = Mathf.Clamp(y + 0.5f, n / 2f - core, n / 2f + core);
                        float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)) - rad;
                        float a = d <= 0 ? 1f : Mathf.Exp(-(d * d) / (2f * 6.5f * 6.5f));
                        t.SetPixel(x, y, new Color(0, 0, 0, a));
                    }
                t.Apply();
                int m = 29;
                shadowStyle = new GUIStyle { border = new RectOffset(m, m, m, m) };
                shadowStyle.normal.background = t;
            }
            Color was = GUI.color;
            // GUI.color tints the black texture, so only its alpha sets the shadow strength.
            GUI.color = new Color(1f, 1f, 1f, (IsLight ? 0.16f : 0.45f) * strength);
            // Shifted five pixels down from the panel.
            shadowStyle.Draw(new Rect(r.x - ShadowPad, r.y - ShadowPad + 5, r.width + ShadowPad * 2, r.height + ShadowPad * 2),
                false, false, false, false);
            // Restored so later GUI drawing keeps the caller's colour.
            GUI.color = was;
        }

        /// <summary>
        /// Goes through GUI.DrawTexture, so GUI.matrix and the current GUI state apply, unlike the
        /// GL-based FillRect.
        /// </summary>
        public static void FillRectLocal(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Solid(c));
        }

        /// <summary>
        /// Alpha blending with culling off, no depth write and an always-passing depth test, so the
        /// shapes draw on top whatever their winding.
        /// </summary>
        private static Material glMat;

        /// <summary>
        /// Leaves a matrix pushed and a primitive open; every caller ends with GL.End and
        /// GL.PopMatrix.
        /// </summary>
        private static void BeginGL(int mode)
        {
            if (!glMat)
            {
                glMat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
                glMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                glMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                glMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                glMat.SetInt("_ZWrite", 0);
                glMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            glMat.SetPass(0);
            GL.PushMatrix();
            // Top and bottom are swapped so y grows downward, as in GUI coordinates.
            GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
            GL.Begin(mode);
        }

        private static Color GLC(Color c) => QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;

        public static void FillRect(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Matrix4x4 m = GUI.matrix;
            // Only the two corners are transformed and the quad stays axis-aligned, so only
            // translation and scale in GUI.matrix take effect.
            Vector2 a = m.MultiplyPoint(new Vector2(r.xMin, r.yMin)), b = m.MultiplyPoint(new Vector2(r.xMax, r.yMax));
            BeginGL(GL.QUADS);
            GL.Color(GLC(c));
            GL.Vertex3(a.x, a.y, 0);
            GL.Vertex3(b.x, a.y, 0);
            GL.Vertex3(b.x, b.y, 0);
            GL.Vertex3(a.x, b.y, 0);
            GL.End();
            GL.PopMatrix();
        }
        /// <summary>
        /// The rectangle is in raw screen pixels with no GUI.matrix applied. A border is drawn as
        /// the full shape in the border colour with the fill drawn 1 px inset on top, its radius
        /// reduced by 1.
        /// </summary>
        public static void FillRoundedScreen(Rect r, float radius, Color fill, Color? border = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            BeginGL(GL.TRIANGLES);
            if (border.HasValue) { RoundedTris(r, radius, border.Value); r = new RectOffset(1, 1, 1, 1).Remove(r); radius = Mathf.Max(0, radius - 1); }
            RoundedTris(r, radius, fill);
            GL.End();
            GL.PopMatrix();
        }
        /// <summary>
        /// The radius is clamped to half the shorter side. Four arcs of seven points, in 15° steps
        /// starting from the top-right corner, give 28 outline points. Each consecutive pair forms
        /// a triangle with the centre, wrapping from the last point back to the first. This fan
        /// works because the shape is convex, and with radius 0 the arc points coincide at the
        /// corners.
        /// </summary>
        private static void RoundedTris(Rect r, float rad, Color c)
        {
            GL.Color(GLC(c));
            rad = Mathf.Min(rad, Mathf.Min(r.width, r.height) / 2f);
            var pts = new List<Vector2>();
            void Arc(float cx, float cy, float a0)
            {
                for (int i = 0; i <= 6; i++)
                {
                    float a = (a0 + i * 15f) * Mathf.Deg2Rad;
                    pts.Add(new Vector2(cx + Mathf.Cos(a) * rad, cy + Mathf.Sin(a) * rad));
                }
            }
            Arc(r.xMax - rad, r.yMin + rad, 270);
            Arc(r.xMax - rad, r.yMax - rad, 0);
            Arc(r.xMin + rad, r.yMax - rad, 90);
            Arc(r.xMin + rad, r.yMin + rad, 180);
            Vector2 mid = r.center;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Count];
                GL.Vertex3(mid.x, mid.y, 0);
                GL.Vertex3(a.x, a.y, 0);
                GL.Vertex3(b.x, b.y, 0);
            }
        }
    }
}
