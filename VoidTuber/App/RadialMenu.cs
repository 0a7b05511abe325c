/*
 * Draws an immediate-mode radial expression menu over the scene and turns clicks into parameter
 * writes on the FxAnimator held in fx. Draw is called once per GUI event. It sizes the ring from
 * the given area and handles Escape/Backspace, then hands off to DrawPuppet while a puppet control
 * is active, or to DrawSlices otherwise. The stack list holds indices into fx.data.menus, and the
 * top entry is the menu being shown. openedVia holds the submenu controls that were entered on the
 * way down, so Back and Close can lower their params to 0. GL geometry is emitted only on Repaint
 * events, while GUI labels and textures are issued on every event.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Runtime;
using static VTuber.Runtime.VTAnimatorData;

// Expression menu drawn as a flat colour/geometry GL ring with icon sprites and text labels.
// Clicking a slice activates it; Puppet submenus own input until exited.

namespace VTuber.App
{
    public class RadialMenu
    {
        /// <summary>
        /// Source and sink for every parameter read and write; Show and Draw do nothing useful
        /// without it and at least one menu.
        /// </summary>
        public FxAnimator fx;
        /// <summary>
        /// Indices into fx.data.menus; Show seeds it with 0 as the root, and the last entry is the
        /// menu DrawSlices shows.
        /// </summary>
        readonly List<int> stack = new List<int>();
        /// <summary>
        /// Palette for the GL ring; Ring passes these through Lin before use.
        /// </summary>
        static readonly Color Main = new Color(0.14f, 0.18f, 0.2f, 0.96f);
        static readonly Color Border = new Color(0.10f, 0.35f, 0.38f, 1f);
        static readonly Color Selected = new Color(0.07f, 0.55f, 0.58f, 1f);
        static readonly Color CenterIdle = new Color(0.06f, 0.27f, 0.29f, 1f);
        static readonly Color CenterSelected = new Color(0.06f, 0.20f, 0.22f, 1f);
        static readonly Color RadialInner = new Color(0.21f, 0.24f, 0.27f, 1f);
        static readonly Color Progress = new Color(0.105f, 0.825f, 0.87f, 1f);
        static readonly Color CursorCol = new Color(0.14f, 0.18f, 0.20f, 0.7f);
        Material mat;
        GUIStyle label, titleStyle, small, percent;
        /// <summary>
        /// Centre, outer radius and inner radius, recomputed at every Draw from the given area;
        /// Covers uses the values from the last Draw.
        /// </summary>
        Vector2 c;
        float R, r0;
        /// <summary>
        /// While this is non-null, Draw sends all input and drawing to DrawPuppet instead of the
        /// slice view.
        /// </summary>
        VTAnimatorData.Control puppet;
        /// <summary>
        /// A Button whose param stays at its value until a left MouseUp reaches DrawSlices or the
        /// menu closes.
        /// </summary>
        VTAnimatorData.Control held;
        readonly List<VTAnimatorData.Control> openedVia = new List<VTAnimatorData.Control>();

        public bool Open { get; private set; }
        public void Toggle() { if (Open) Close(); else Show(); }
        public void Show()
        {
            // Show refuses to open with no menus, so DrawSlices can always index menu 0.
            if (fx == null || fx.data == null || fx.data.menus.Length == 0) return;
            Open = true; stack.Clear(); stack.Add(0); openedVia.Clear();
        }
        public void Close()
        {
            // Close lowers the active puppet param first, then the held button, then every submenu
            // param on the current path.
            ExitPuppet();
            if (held != null) { fx.Set(held.param, 0); held = null; }
            foreach (var v in openedVia) fx.Set(v.param, 0);
            openedVia.Clear(); Open = false;
        }
        void Back()
        {
            if (puppet != null) { ExitPuppet(); return; }
            // At the root, Back closes the whole menu instead of popping.
            if (stack.Count <= 1) { Close(); return; }
            stack.RemoveAt(stack.Count - 1);
            // Every submenu entry pushes onto openedVia, so this pops the one being left; Set
            // ignores a param-less one.
            if (openedVia.Count > 0) { fx.Set(openedVia[openedVia.Count - 1].param, 0); openedVia.RemoveAt(openedVia.Count - 1); }
        }
        void ExitPuppet()
        {
            if (puppet == null) return;
            if (!string.IsNullOrEmpty(puppet.param)) fx.Set(puppet.param, 0);
            puppet = null;
        }

        /// <summary>
        /// The 30-pixel margin matches the right-click Back radius used in DrawSlices.
        /// </summary>
        public bool Covers(Vector2 guiMouse) => Open && Vector2.Distance(guiMouse, c) <= R + 30f;

        // Icons from Resources; a missing sprite is simply not drawn.
        static Texture2D Icon(string n) =>
            Resources.Load<Texture2D>("GestureManager/BSX_GM_" + n);
        /// <summary>
        /// Shared by all instances and filled by Init; a null entry is skipped wherever it is
        /// drawn.
        /// </summary>
        static Texture2D iToggle, iOption, iRadial, i2Axis, i4Axis, iBack, iBackHome,
                         iRunning, iDefault, iUp, iDown, iLeft, iRight;
        void Init()
        {
            // mat doubles as the run-once flag for the styles and icons below; GUI.skin is only
            // usable inside OnGUI, which is why this runs from Draw.
            if (mat) return;
            // The built-in colored shader draws plain vertex colours, and the blend settings that
            // follow give standard alpha blending.
            mat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // ZTest is Always and culling and depth writes are off, so the 2D ring draws over
            // the scene whatever its winding.
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); mat.SetInt("_ZWrite", 0); mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            // Base style; the title, small and percent styles copy it and override size, weight or
            // colour.
            label = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true, fontSize = 12,
                normal = { textColor = Color.white }
            };
            titleStyle = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
            small = new GUIStyle(label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.75f, 0.80f, 0.82f) } };
            percent = new GUIStyle(label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            iToggle = Icon("Toggle");
            iOption = Icon("Option");
            iRadial = Icon("Radial");
            i2Axis = Icon("2_Axis");
            i4Axis = Icon("4_Axis");
            iBack = Icon("Back");
            iBackHome = Icon("BackHome");
            iRunning = Icon("Running_Param");
            iDefault = Icon("Default");
            iUp = Icon("Axis_Up"); iDown = Icon("Axis_Down"); iLeft = Icon("Axis_Left"); iRight = Icon("Axis_Right");
        }

        // Names with unbalanced rich-text tags are shown as plain text.
        static string Display(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Only counts tags, not their nesting order. For example, "<b>Hat" gives o=1, c=0 and
            // is shown through Plain, while "<color=red>Hat</color>" gives 1 and 1 and keeps its
            // markup.
            int o = Regex.Matches(name, @"<(b|i|color|size)(=[^>]*)?>").Count, c = Regex.Matches(name, @"</(b|i|color|size)>").Count;
            return o != c ? FxAnimator.Plain(name) : name.Trim();
        }

        /// <summary>
        /// Small badge drawn at an icon's corner; Button and any other type get null and no badge.
        /// </summary>
        static Texture2D SubIcon(ControlType t)
        {
            switch (t)
            {
                case ControlType.Toggle: return iToggle;
                case ControlType.SubMenu: return iOption;
                case ControlType.RadialPuppet: return iRadial;
                case ControlType.TwoAxisPuppet: return i2Axis;
                case ControlType.FourAxisPuppet: return i4Axis;
            }
            return null;
        }

        public void Draw(Rect area)
        {
            if (!Open) return;
            // If the menus vanish while open, the menu shuts itself instead of indexing an empty
            // array.
            if (fx == null || fx.data == null || fx.data.menus.Length == 0) { Open = false; return; }
            Init();
            c = area.center;
            // For example, an 800x600 area gives 600*0.34 = 204, inside the 150..290 range, and r0
            // = 61.2.
            R = Mathf.Clamp(Mathf.Min(area.width, area.height) * 0.34f, 150f, 290f);
            r0 = R * 0.30f;
            Event e = Event.current;
            // Keys are handled before any drawing and the frame ends there; Back exits a puppet
            // first, then pops a submenu, then closes.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Backspace))
            {
                Back(); e.Use(); return;
            }
            if (puppet != null) { DrawPuppet(e); return; }
            DrawSlices(e);
        }

        /// <summary>
        /// Only a Toggle or Button with a param and a nonzero value can be on; it is on when the
        /// param is within 0.001 of that value.
        /// </summary>
        bool IsOn(VTAnimatorData.Control ctl)
        {
            if (string.IsNullOrEmpty(ctl.param)) return false;
            if (ctl.type != ControlType.Toggle && ctl.type != ControlType.Button) return false;
            return ctl.value != 0f && Mathf.Abs(fx.Get(ctl.param) - ctl.value) < 0.001f;
        }

        // Up = first item, clockwise.
        void DrawSlices(Event e)
        {
            var items = fx.data.menus[stack[stack.Count - 1]].controls;
            // n is kept at 1 or more so slice stays finite on an empty menu; with no items hover
            // stays -1.
            int n = Mathf.Max(1, items.Length);
            float slice = 360f / n;
            Vector2 m = e.mousePosition;
            float dist = Vector2.Distance(m, c);
            int hover = -1;
            if (dist >= r0 && dist <= R && items.Length > 0)
            {
                // The angle is measured clockwise from straight up, with -dy because GUI y grows
                // downward. For example, a mouse directly right of centre gives 90°, which is item
                // 1 when there are 4 slices of 90°.
                float ang = Mathf.Atan2(m.x - c.x, -(m.y - c.y)) * Mathf.Rad2Deg;
                // The clamp keeps float rounding near 360° from producing an index one past the
                // end.
                if (ang < 0) ang += 360; hover = Mathf.Clamp((int)(ang / slice), 0, items.Length - 1);
            }
            bool inner = dist < r0;
            // GL output is only valid on Repaint, so the ring is built only then.
            if (e.type == EventType.Repaint)
            {
                Begin(GL.TRIANGLES);
                Ring(c, R, R + 3, 0, 360, Border);                 // outer ring + its border
                Ring(c, r0, R, 0, 360, Main);                      // body
                if (hover >= 0) Ring(c, r0, R, hover * slice, (hover + 1) * slice, Selected);
                Ring(c, r0 - 3, r0, 0, 360, Border);               // centre ring + its border
                Ring(c, 0, r0 - 3, 0, 360, inner ? CenterSelected : CenterIdle);
                End();
                if (items.Length > 1)
                {
                    // One colour is set for every divider vertex that follows.
                    Begin(GL.LINES); GL.Color(Lin(Border));
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 d = Dir(i * slice);
                        for (int s = -1; s <= 1; s++)              // three parallel lines per divider
                        {
                            // The perpendicular offset of -0.7, 0 and +0.7 pixels thickens each
                            // divider.
                            Vector2 off = new Vector2(-d.y, d.x) * (s * 0.7f);
                            GL.Vertex3(c.x + d.x * r0 + off.x, c.y + d.y * r0 + off.y, 0);
                            GL.Vertex3(c.x + d.x * R + off.x, c.y + d.y * R + off.y, 0);
                        }
                    }
                    End();
                }
            }
            // For example, R = 204 gives an icon of 44.88 pixels, inside the 34..60 range.
            float icon = Mathf.Clamp(R * 0.22f, 34f, 60f);
            for (int i = 0; i < items.Length; i++)
            {
                var ctl = items[i];
                bool on = IsOn(ctl);
                // Each icon sits at the middle angle of its slice, halfway between r0 and R; the
                // rect below is raised by 0.72 of its size to leave room for the label.
                Vector2 ic = c + Dir((i + .5f) * slice) * ((r0 + R) * .5f);
                var rIcon = new Rect(ic.x - icon / 2, ic.y - icon * 0.72f, icon, icon);
                if (on && iRunning)                                     // spinner over toggled-on items
                {
                    var rs = new Rect(rIcon.center.x - icon * 0.72f, rIcon.center.y - icon * 0.72f, icon * 1.44f, icon * 1.44f);
                    Matrix4x4 mprev = GUI.matrix;
                    // The spinner turns 120° per second on unscaled time; GUI.matrix and GUI.color
                    // are restored right after so later draws are unaffected.
                    GUIUtility.RotateAroundPivot(Time.unscaledTime * 120f % 360f, rs.center);
                    Color prev = GUI.color; GUI.color = Progress;
                    GUI.DrawTexture(rs, iRunning, ScaleMode.ScaleToFit); GUI.color = prev; GUI.matrix = mprev;
                }
                // The progress arc around a radial puppet's icon is GL geometry, so it is only
                // drawn on Repaint.
                if (ctl.type == ControlType.RadialPuppet && ctl.subParams.Length > 0 && e.type == EventType.Repaint)
                {
                    float v01 = Mathf.Clamp01(fx.Get(ctl.subParams[0]));
                    Begin(GL.TRIANGLES);
                    Ring(rIcon.center, icon * 0.62f, icon * 0.70f, 0, 360, RadialInner);
                    if (v01 > 0.001f) Ring(rIcon.center, icon * 0.62f, icon * 0.70f, 0, v01 * 360f, Progress);
                    End();
                }
                // Controls with no icon fall back to the Default sprite.
                GUI.DrawTexture(rIcon, ctl.icon ? ctl.icon : iDefault, ScaleMode.ScaleToFit);
                var sub = SubIcon(ctl.type);
                if (sub) GUI.DrawTexture(new Rect(rIcon.xMax - icon * 0.18f, rIcon.yMax - icon * 0.30f, icon * 0.36f, icon * 0.36f), sub, ScaleMode.ScaleToFit);
                string title = Display(ctl.name);
                if (ctl.type == ControlType.RadialPuppet && ctl.subParams.Length > 0)
                    title += string.Format("  {0}%", Mathf.RoundToInt(fx.Get(ctl.subParams[0]) * 100));
                GUI.Label(new Rect(ic.x - R * .32f, rIcon.yMax + 2, R * .64f, 34f), title, label);
            }
            // Centre button + Back label; submenu name as the title.
            string top = stack.Count > 1 ? FxAnimator.Plain(fx.data.menus[stack[stack.Count - 1]].name) : "Expressions";
            GUI.Label(new Rect(c.x - R, c.y - R - 36, R * 2, 24), top, titleStyle);
            float cb = r0 * 0.9f;
            // At the root this shows the home icon and "Close"; both cases run Back, which closes
            // at the root.
            GUI.DrawTexture(new Rect(c.x - cb / 2, c.y - cb / 2 - 6, cb, cb), stack.Count > 1 ? iBack : iBackHome, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(c.x - r0, c.y + cb / 2 - 6, r0 * 2f, 18f), stack.Count > 1 ? "Back" : "Close", small);
            if (items.Length == 0)
                GUI.Label(new Rect(c.x - R, c.y + r0 + 10, R * 2, 30), "(empty menu)", small);

            // Input is read after drawing. A right click within R+30 goes back, a left click in
            // the centre goes back, and a left click on a slice activates it.
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 1 && dist <= R + 30) { Back(); e.Use(); break; }
                    if (e.button == 0 && inner) { Back(); e.Use(); break; }
                    if (e.button == 0 && hover >= 0) { Activate(items[hover]); e.Use(); }
                    break;
                case EventType.MouseUp:
                    // Releases a pressed Button by lowering its param back to 0.
                    if (e.button == 0 && held != null) { fx.Set(held.param, 0); held = null; e.Use(); }
                    break;
            }
        }

        void Activate(VTAnimatorData.Control ctl)
        {
            switch (ctl.type)
            {
                case ControlType.Button:
                    if (string.IsNullOrEmpty(ctl.param)) break;
                    fx.Set(ctl.param, ctl.value); held = ctl; break;   // held high while the button is
                case ControlType.Toggle:
                    if (string.IsNullOrEmpty(ctl.param)) break;
                    // Toggle flips between 0 and its value. A param holding some other nonzero
                    // value counts as off, so it is set to the value.
                    fx.Set(ctl.param, IsOn(ctl) ? 0f : ctl.value); break;
                case ControlType.SubMenu:
                    // A submenu index outside fx.data.menus is ignored and nothing is pushed.
                    if (ctl.subMenu < 0 || ctl.subMenu >= fx.data.menus.Length) break;
                    // Every submenu is pushed, with a param or not, so Back lowers only its own.
                    if (!string.IsNullOrEmpty(ctl.param)) fx.Set(ctl.param, ctl.value);
                    openedVia.Add(ctl);
                    stack.Add(ctl.subMenu); break;
                case ControlType.RadialPuppet:
                case ControlType.TwoAxisPuppet:
                case ControlType.FourAxisPuppet:
                    // Entering a puppet raises its own param to its value; ExitPuppet lowers it
                    // again.
                    puppet = ctl;
                    if (!string.IsNullOrEmpty(puppet.param)) fx.Set(puppet.param, ctl.value);
                    break;
            }
        }

        void DrawPuppet(Event e)
        {
            var ctl = puppet;
            Vector2 m = e.mousePosition;
            float dist = Vector2.Distance(m, c);
            // The centre Back zone shrinks to 0.8 of r0 in puppet view.
            bool inner = dist < r0 * .8f;
            // Both the press and the drag set values, so holding the button and moving updates
            // continuously; the reach is R+40 here.
            bool click = (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && !inner && dist <= R + 40;

            if (ctl.type == ControlType.RadialPuppet)
            {
                string p1 = ctl.subParams.Length > 0 ? ctl.subParams[0] : "";
                if (click && p1.Length > 0)
                {
                    // Uses the same clockwise-from-up angle as the slices. For example, a mouse
                    // straight below centre gives 180°, which writes 0.5.
                    float ang = Mathf.Atan2(m.x - c.x, -(m.y - c.y)) * Mathf.Rad2Deg;
                    if (ang < 0) ang += 360;
                    fx.Set(p1, ang / 360f); e.Use();
                }
                float v = Mathf.Clamp01(fx.Get(p1));
                if (e.type == EventType.Repaint)
                {
                    Begin(GL.TRIANGLES);
                    Ring(c, R, R + 3, 0, 360, Border); Ring(c, r0, R, 0, 360, Main);
                    Ring(c, R * .8f, R * .92f, 0, 360, RadialInner);                        // value ring
                    if (v > 0.001f) Ring(c, R * .8f, R * .92f, 0, v * 360f, Progress);
                    // The dot marks the current value at the middle of the value ring, 0.86R out.
                    Ring(c + Dir(v * 360f) * (R * .86f), 0, R * .075f, 0, 360, Selected);   // dot at the angle
                    Ring(c, r0 - 3, r0, 0, 360, Border); Ring(c, 0, r0 - 3, 0, 360, inner ? CenterSelected : CenterIdle);
                    End();
                }
                GUI.Label(new Rect(c.x - R, c.y - r0 - 44, R * 2, 32), Mathf.RoundToInt(v * 100) + "%", percent);
                GUI.Label(new Rect(c.x - R, c.y + r0 + 14, R * 2, 20), "drag around the ring", small);
            }
            else
            {
                Vector2 stick;
                if (click)
                {
                    // The offset is scaled by R and clipped to the unit disk, and y is flipped so
                    // up is positive. For example, a mouse at c + (0, -R/2) gives x = 0, y = 0.5.
                    Vector2 raw = (m - c) / R; if (raw.magnitude > 1f) raw.Normalize();
                    float x = raw.x, y = -raw.y;
                    if (ctl.type == ControlType.TwoAxisPuppet)
                    {
                        if (ctl.subParams.Length > 0) fx.Set(ctl.subParams[0], x);
                        if (ctl.subParams.Length > 1) fx.Set(ctl.subParams[1], y);
                    }
                    else
                    {
                        // Splits the stick into non-negative up, right, down and left amounts. For
                        // example, x = 0.6, y = -0.3 gives {0, 0.6, 0.3, 0}.
                        float[] l = { Mathf.Max(0, y), Mathf.Max(0, x), Mathf.Max(0, -y), Mathf.Max(0, -x) };
                        for (int i = 0; i < 4 && i < ctl.subParams.Length; i++) fx.Set(ctl.subParams[i], l[i]);
                    }
                    e.Use();
                }
                if (ctl.type == ControlType.TwoAxisPuppet)
                    stick = new Vector2(ctl.subParams.Length > 0 ? fx.Get(ctl.subParams[0]) : 0f, ctl.subParams.Length > 1 ? fx.Get(ctl.subParams[1]) : 0f);
                else
                {
                    float G(int i) => i < ctl.subParams.Length ? fx.Get(ctl.subParams[i]) : 0f;
                    // Rebuilds the stick from the four values as x = right - left and y = up -
                    // down, so the cursor follows the stored params.
                    stick = new Vector2(G(1) - G(3), G(0) - G(2));
                }
                if (e.type == EventType.Repaint)
                {
                    Begin(GL.TRIANGLES);
                    Ring(c, R, R + 3, 0, 360, Border); Ring(c, 0, R, 0, 360, Main);
                    Ring(c, r0 - 3, r0, 0, 360, Border); Ring(c, 0, r0 - 3, 0, 360, inner ? CenterSelected : CenterIdle);
                    Vector2 cur = c + new Vector2(stick.x, -stick.y) * R * .92f;            // input=up like wheel=up
                    Ring(cur, R * .09f, R * .11f, 0, 360, Border);
                    Ring(cur, 0, R * .09f, 0, 360, CursorCol);
                    End();
                }
                // Directional icons at the stick's edge, labels outside.
                Vector2[] dirs = { new Vector2(0, -1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0) };
                Texture2D[] dt = { iUp, iRight, iDown, iLeft };
                for (int i = 0; i < 4; i++)
                {
                    // The dirs and dt order (up, right, down, left) matches the four-axis
                    // subParams and the labels order.
                    Vector2 ip = c + dirs[i] * (R * .82f);
                    if (dt[i]) GUI.DrawTexture(new Rect(ip.x - 10, ip.y - 10, 20, 20), dt[i]);
                    if (i < ctl.labels.Length && !string.IsNullOrEmpty(ctl.labels[i]))
                    {
                        Vector2 lp = c + dirs[i] * (R + 22f);
                        GUI.Label(new Rect(lp.x - 70, lp.y - 10, 140, 20), ctl.labels[i], small);
                    }
                }
            }
            GUI.Label(new Rect(c.x - R, c.y - R - 36, R * 2, 24), FxAnimator.Plain(ctl.name), titleStyle);
            float cb = r0 * .8f;
            GUI.DrawTexture(new Rect(c.x - cb / 2, c.y - cb / 2, cb, cb), iBack, ScaleMode.ScaleToFit);

            // Handled after drawing. With a puppet active, Back only calls ExitPuppet and returns
            // to the slice view.
            if (e.type == EventType.MouseDown && (e.button == 1 || (e.button == 0 && inner))) { Back(); e.Use(); }
        }

        /// <summary>
        /// 0° points up and angles grow clockwise in GUI coordinates: Dir(90) = (1,0) and Dir(180)
        /// = (0,1), which is downward.
        /// </summary>
        static Vector2 Dir(float deg) { float r = deg * Mathf.Deg2Rad; return new Vector2(Mathf.Sin(r), -Mathf.Cos(r)); }

        // Colours are sent as-is, or linear-decoded under a linear colour space.
        void Begin(int mode) { mat.SetPass(0); GL.PushMatrix(); GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0); GL.Begin(mode); }
        /// <summary>
        /// Closes the batch and pops the matrix pushed by Begin, whose pixel matrix puts the origin
        /// top-left like GUI coordinates; each Begin needs one End.
        /// </summary>
        static void End() { GL.End(); GL.PopMatrix(); }
        static Color Lin(Color c) => QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;
        /// <summary>
        /// Fills the annular sector a0..a1 with two triangles per step, about one step per 3°, with
        /// at least 2. A full ring gives 120 steps. rIn = 0 makes a filled disc. It must be called
        /// between Begin(GL.TRIANGLES) and End.
        /// </summary>
        static void Ring(Vector2 c, float rIn, float rOut, float a0, float a1, Color col)
        {
            GL.Color(Lin(col));
            int steps = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 3f));
            for (int i = 0; i < steps; i++)
            {
                Vector2 d1 = Dir(Mathf.Lerp(a0, a1, i / (float)steps)), d2 = Dir(Mathf.Lerp(a0, a1, (i + 1) / (float)steps));
                Vector2 p1 = c + d1 * rOut, p2 = c + d2 * rOut, q1 = c + d1 * rIn, q2 = c + d2 * rIn;
                GL.Vertex3(q1.x, q1.y, 0); GL.Vertex3(p1.x, p1.y, 0); GL.Vertex3(p2.x, p2.y, 0);
                GL.Vertex3(q1.x, q1.y, 0); GL.Vertex3(p2.x, p2.y, 0); GL.Vertex3(q2.x, q2.y, 0);
            }
        }
    }
}
