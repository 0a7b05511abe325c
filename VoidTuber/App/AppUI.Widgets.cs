using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Native;
using VTuber.Graph;
using VTuber.Tracking;

namespace VTuber.App
{
    public partial class AppUI : MonoBehaviour
    {
        Material CopyMaterial {
            get {
                // The shader is looked up again on each access until a material exists. If it
                // isn't found, this returns null.
                if (!copyMaterial) {
                    Shader sh = Resources.Load<Shader>("Shaders/VTLCopy");
                    if (sh) copyMaterial = new Material(sh);
                }
                return copyMaterial;
            }
        }
        /// <summary>
        /// Each toast replaces the last and shows for 1.8 s of unscaled time, so pausing time
        /// doesn't freeze it.
        /// </summary>
        void Toast(string text) { toast = text; toastUntil = Time.unscaledTime + 1.8f; }

        void Section(string title) { GUILayout.Label(title.ToUpperInvariant(), header); }
        void Hint(string text) { GUILayout.Label(text, small); }
        void Gap(float h = 8) { GUILayout.Space(h); }

        // A coloured dot in the left corner and the text after it, all of it one
        // line. The dot's colour is ToneColor's.
        void Status(Tone tone, string text) {
            GUIContent gc = new GUIContent(text);
            Rect r = GUILayoutUtility.GetRect(gc, statusText, GUILayout.ExpandWidth(true));
            if (Repaint) {
                float lh = statusText.lineHeight;                 // the SAME line height Unity uses to fit this rect
                // The 8 pt dot is centred on the first text line, not on the whole rect, so a
                // wrapped status keeps its dot level with the first line.
                Fill(new Rect(r.x + 6, r.y + statusText.padding.top + lh / 2f - 4, 8, 8), ToneColor(tone), 4);
            }
            GUI.Label(r, gc, statusText);
        }

        void Title(string text) { GUILayout.Label(text, bigTitle); }

        // List row: the selected one says so in the accent colour. Returns true on click.
        bool ListRow(string text, bool selected, string detail = null) {
            Rect r = GUILayoutUtility.GetRect(contentW, RowH, GUILayout.ExpandWidth(true));
            // Each row gives up 2 pt at the bottom as a gap before the next one.
            r.height -= 2;
            bool hot = r.Contains(Event.current.mousePosition) && GUI.enabled;
            if (selected) Fill(r, UiTheme.Surface, 5);
            else if (hot) Fill(r, UiTheme.SurfaceHover, 5);
            if (selected) Fill(new Rect(r.x, r.y + 6, 3, r.height - 12), UiTheme.Accent, 1);

            // The name never overlaps the detail, and never sails past the window edge
            float detailW = 0f;
            if (!string.IsNullOrEmpty(detail)) {
                // The detail width includes Margin, and the name is narrowed by the same amount,
                // so the two never overlap.
                detailW = valueStyle.CalcSize(new GUIContent(detail)).x + Margin;
                GUI.Label(new Rect(r.xMax - detailW - 2, r.y, detailW, r.height), detail, valueStyle);
            }
            FitLabel(new Rect(r.x + 12, r.y, r.width - 18 - detailW, r.height), text,
                selected ? rowLabelOn : rowLabel);
            // The invisible button is drawn last and covers the whole row, so a click anywhere on
            // the row counts. The labels under it stay visible.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // A checkbox beside the label, the field optionally described under it.
        // The label wraps when it is long, and the whole row is the click target.
        bool ToggleRow(string name, bool v, string hint = null) {
            float hintH = string.IsNullOrEmpty(hint) ? 0f
                : small.CalcHeight(new GUIContent(hint), contentW - 64) + 2;
            // A name row is at least 32 tall. The wrap width leaves 68 pt for the switch on the
            // right.
            float nameH = Mathf.Max(32f, rowLabelWrap.CalcHeight(new GUIContent(name), contentW - 68) + 14);
            Rect r = GUILayoutUtility.GetRect(contentW, nameH + 2 + hintH, GUILayout.ExpandWidth(true));
            r.height -= 2;
            if (r.Contains(Event.current.mousePosition) && GUI.enabled) Fill(r, UiTheme.SurfaceHover, 5);
            GUI.Label(new Rect(r.x + 8, r.y, r.width - 64, nameH), name, nameH > 32 ? rowLabelWrap : rowLabel);
            // The hint starts 6 pt above the bottom of the name area to sit close under the label.
            if (hintH > 0) GUI.Label(new Rect(r.x + 8, r.y + nameH - 6, r.width - 64, hintH), hint, small);

            // The switch is centred on the name part only: with nameH 32 it sits 6 pt below the
            // top, whatever the hint's height.
            DrawSwitch(new Rect(r.xMax - 46, r.y + (nameH - 20) / 2f, 38, 20),
                v, GUIUtility.GetControlID(FocusType.Passive));
            // Every click saves the settings on the next Update (SaveWindows writes them all), once
            // the caller has stored the flipped value it gets back.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { v = !v; saveWinAt = Time.unscaledTime; }
            return v;
        }

        // A sliding switch. Its position lives between frames so it travels to
        // the new side instead of jumping; the target shown is the setting's.
        void DrawSwitch(Rect sw, bool v, int key) {
            // A switch drawn for the first time starts at its target, so it appears already in
            // place instead of sliding in.
            if (!switchAnim.TryGetValue(key, out float pos)) pos = v ? 1 : 0;
            if (Repaint) {
                // The position only advances on Repaint, so the other events in the same frame
                // don't move it again. At 8 units per second a full flip takes 0.125 s.
                pos = Mathf.MoveTowards(pos, v ? 1 : 0, Time.unscaledDeltaTime * 8);
                switchAnim[key] = pos;
            }
            // Smoothstep easing of the raw position: pos 0.25 gives 0.15625 and pos 0.5 gives 0.5,
            // so the knob starts and ends its travel slowly.
            float eased = pos * pos * (3f - 2f * pos);
            Fill(sw, Color.Lerp(UiTheme.SurfaceActive, UiTheme.Accent, eased), 10);
            float knob = sw.height - 4;
            Fill(new Rect(Mathf.Lerp(sw.x + 2, sw.xMax - 2 - knob, eased), sw.y + 2, knob, knob),
                 UiTheme.IsLight || eased > 0.5f ? Color.white : Color.Lerp(UiTheme.Dim, Color.white, eased), 8);
        }

        // A tab strip of equal slices. Each key remembers its own selection.
        int Tabs(string key, params string[] names) {
            if (!tabs.TryGetValue(key, out int sel)) sel = 0;
            // A remembered index can be out of range for this strip.
            sel = Mathf.Clamp(sel, 0, names.Length - 1);
            Gap(2); // a visible break between the area title and its controls
            Rect r = GUILayoutUtility.GetRect(contentW, 36, GUILayout.ExpandWidth(true));
            Fill(r, UiTheme.Surface, 8);
            float cell = r.width / names.Length;
            for (int i = 0; i < names.Length; i++) {
                // Each tab is inset 3 pt so the selected fill doesn't touch its neighbours or the
                // strip edge.
                Rect cr = new RectOffset(3, 3, 3, 3).Remove(new Rect(r.x + i * cell, r.y, cell, r.height));
                if (i == sel) Fill(cr, UiTheme.IsLight ? UiTheme.Window : UiTheme.SurfaceActive, 6);
                else if (cr.Contains(Event.current.mousePosition)) Fill(cr, UiTheme.SurfaceHover, 6);
                GUIStyle ts = i == sel ? tabLabelOn : tabLabel;
                // A name too wide for its tab falls back to the small style before FitLabel fits
                // it.
                if (ts.CalcSize(new GUIContent(names[i])).x > cr.width)
                    ts = i == sel ? tabLabelOnSmall : tabLabelSmall;
                FitLabel(cr, names[i], ts);
                if (GUI.Button(cr, GUIContent.none, GUIStyle.none)) sel = i;
            }
            tabs[key] = sel;
            Gap(4); // one firmer gap separates the tab strip from what it switches
            return sel;
        }

        bool Toggle(string name, bool v) => ToggleRow(name, v);

        // A pill you click to switch on or off, for where a switch row is too wide.
        // `smallText` picks the smaller chip styles.
        bool ToggleChip(Rect r, string text, bool on, bool smallText = false) {
            bool hot = r.Contains(Event.current.mousePosition) && GUI.enabled;
            if (on) Fill(r, UiTheme.Accent, 5);
            else Outline(r, hot ? UiTheme.SurfaceHover : new Color(0, 0, 0, 0), UiTheme.Line, 5);
            FitLabel(r, text, smallText ? (on ? chipOnSmall : chipSmall) : (on ? chipOn : chip));
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // An even grid of pills; returns the one that was clicked, or -1.
        int ChipGrid(IList<string> labels, Func<int, bool> isOn, int columns = 2) {
            int picked = -1;
            // Ceiling division: 5 labels in 2 columns need 3 rows.
            int rows = (labels.Count + columns - 1) / columns;
            Rect area = GUILayoutUtility.GetRect(contentW, rows * RowH,
                GUILayout.ExpandWidth(true));
            // Columns are separated by 4 pt gutters. With an area 300 wide and 2 columns, each
            // chip is 148 wide.
            float cw = (area.width - (columns - 1) * 4) / columns;
            bool tooWide = false;
            // If even one label is too wide, the whole grid switches to the small style, so every
            // chip keeps the same text size.
            for (int i = 0; i < labels.Count && !tooWide; i++)
                tooWide = chipOn.CalcSize(new GUIContent(labels[i])).x > cw; // too wide for the column
            for (int i = 0; i < labels.Count; i++) {
                Rect r = new Rect(area.x + (i % columns) * (cw + 4),
                                  area.y + (i / columns) * RowH, cw, RowH - 4);
                if (ToggleChip(r, labels[i], isOn(i), tooWide)) picked = i;
            }
            return picked;
        }

        // A real button: height pinned so it lines up in a row with the toolbar
        // and global controls, and a label that fits its own width.
        bool Button(string text, bool primary = false, float width = 0) {
            GUILayoutOption[] opts = width > 0
                ? new[] { GUILayout.Width(width), GUILayout.Height(RowH) }
                : new[] { GUILayout.Height(RowH), GUILayout.ExpandWidth(true), GUILayout.MinWidth(0) };
            return GUILayout.Button(text, primary ? primaryButton : secondaryButton, opts);
        }

        // A row of equal buttons; returns the index that was clicked.
        int ButtonRow(params string[] labels) {
            int hit = -1;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
                if (GUILayout.Button(labels[i], secondaryButton,
                        GUILayout.Height(RowH), GUILayout.ExpandWidth(true), GUILayout.MinWidth(0))) hit = i;
            GUILayout.EndHorizontal();
            return hit;
        }

        // A labelled slider taking a whole row, with its value printed after it.
        // `fmt` formats the value; without it, wide ranges show whole numbers.
        float Slider(string name, float v, float min, float max, string fmt = null) {
            Rect r = GUILayoutUtility.GetRect(contentW, RowH, GUILayout.ExpandWidth(true));
            // The label takes 36% of the row, kept within 90 to 150. A 300 wide row gives 108.
            float labelW = Mathf.Clamp(r.width * 0.36f, 90f, 150f);
            float valueW = 56f;
            FitLabel(new Rect(r.x + 8, r.y, labelW - 12, r.height), name, rowLabel);
            Rect hit = new Rect(r.x + labelW, r.y + (r.height - 16) / 2f, r.width - labelW - valueW - 6, 16);
            v = GUI.HorizontalSlider(hit, v, min, max, GUIStyle.none, sliderHit);
            if (Repaint) {
                // InverseLerp clamps to 0..1, so the fill and the knob stay on the track even when
                // v lies outside min..max.
                float t = Mathf.InverseLerp(min, max, v);
                Rect track = new Rect(hit.x + 7, hit.center.y - 2, hit.width - 14, 4);
                Fill(track, UiTheme.SurfaceActive, 2);
                Fill(new Rect(track.x, track.y, track.width * t, 4), GUI.enabled ? UiTheme.Accent : UiTheme.Faint, 2);
                float knob = hit.Contains(Event.current.mousePosition) && GUI.enabled ? 16 : 14;
                Fill(new Rect(track.x + track.width * t - knob / 2f, hit.center.y - knob / 2f, knob, knob),
                    GUI.enabled ? UiTheme.Accent : UiTheme.Faint, 8);
                // In dark themes the knob gets a hollow centre in the window colour.
                if (!UiTheme.IsLight)
                    Fill(new Rect(track.x + track.width * t - 3, hit.center.y - 3, 6, 6), UiTheme.Window, 3);
            }
            string text = fmt != null
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, v)
                : v.ToString(Mathf.Abs(max - min) > 20f ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture);
            GUI.Label(new Rect(r.xMax - valueW - 2, r.y, valueW, r.height), text, valueStyle);
            return v;
        }

        // A row of equal segments, one of them picked; returns the picked index.
        int Segmented(string[] options, int index) {
            Rect r = GUILayoutUtility.GetRect(contentW, RowH, GUILayout.ExpandWidth(true));
            r.height -= 2;
            Outline(r, new Color(0, 0, 0, 0), UiTheme.Line, 6);
            float cell = r.width / options.Length;
            for (int i = 0; i < options.Length; i++) {
                Rect cr = new Rect(r.x + i * cell, r.y, cell, r.height);
                bool on = i == index;
                // The segment fill is inset 2 pt inside the outline drawn around the whole row.
                Rect inner = new RectOffset(2, 2, 2, 2).Remove(cr);
                if (on) Fill(inner, UiTheme.Accent, 4);
                else if (cr.Contains(Event.current.mousePosition)) Fill(inner, UiTheme.SurfaceHover, 4);
                GUI.Label(cr, options[i], on ? chipOn : chip);
                if (GUI.Button(cr, GUIContent.none, GUIStyle.none)) index = i;
            }
            return index;
        }

        // A real, EDITABLE port box. Returns true once it has changed the port, which is
        // the caller's cue to restart the server. `out result` is the new number.
        bool PortField(string key, string labelText, int value, out int result) {
            GUILayout.BeginHorizontal(GUILayout.Height(RowH));
            GUILayout.Label(labelText, rowLabel, GUILayout.Height(RowH));
            // The typed text lives in portEdits across frames, so a half-typed number isn't
            // overwritten by the current value on the next draw.
            if (!portEdits.TryGetValue(key, out string text)) text = value.ToString();
            text = GUILayout.TextField(text, field, GUILayout.Width(72), GUILayout.Height(30));
            portEdits[key] = text;
            // Accepts 1025 to 65535 only. A number equal to the current port is valid but leaves
            // nothing to apply.
            bool valid = int.TryParse(text, out result) && result > 1024 && result < 65536;
            bool go = valid && result != value;
            Event e = Event.current;
            // Enter only counts when the Apply button would be enabled.
            bool enter = go && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            GUI.enabled = go;
            bool ok = GUILayout.Button("Apply", secondaryButton, GUILayout.Width(64), GUILayout.Height(30)) || enter;
            // Controls drawn after this are enabled again whatever GUI.enabled was before this
            // field.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (!valid && text.Length > 0) Hint("Use a port between 1025 and 65535.");
            // Dropping the buffer makes the box show the caller's port from the next draw on.
            // Clearing keyboard focus matters because Hotkeys does nothing while a box holds
            // focus.
            if (ok) { portEdits.Remove(key); GUIUtility.keyboardControl = 0; return true; }
            return false;
        }

        // A text box that shows a placeholder while it is empty.
        string TextField(string v, string placeholder) {
            v = GUILayout.TextField(v ?? "", field, GUILayout.Height(32));
            // When the field is empty, say what goes in it — a box that is just blank
            // looks like it just isn't there until you already know.
            if (string.IsNullOrEmpty(v) && Repaint) {
                // GetLastRect is the text field's own rect here, so the placeholder sits over the
                // box.
                Rect fr = GUILayoutUtility.GetLastRect();
                GUI.Label(new Rect(fr.x + 9, fr.y, fr.width - 12, fr.height), placeholder, placeholderStyle);
            }
            return v;
        }

        string SearchField(string v, string placeholder) => TextField(v, placeholder);

        // A thin level bar, e.g. mic volume. v is 0..1.
        // An optional legend sits above it and the value text after it.
        void Meter(string name, float v, string valueText = null) {
            if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(valueText)) {
                Rect lr = GUILayoutUtility.GetRect(contentW, 18,
                    GUILayout.ExpandWidth(true));
                GUI.Label(new Rect(lr.x + 4, lr.y, lr.width - ToolbarH, lr.height), name ?? "", small);
                if (valueText != null) GUI.Label(new Rect(lr.xMax - 80, lr.y, 76, lr.height), valueText, valueStyle);
            }
            Rect bar = GUILayoutUtility.GetRect(contentW, 4, GUILayout.ExpandWidth(true));
            bar.x += 4;
            bar.width -= 8;
            Fill(bar, UiTheme.SurfaceActive, 2);
            // Levels at or below 0.001 draw no fill. Any level above that fills at least 4 pt so a
            // faint signal still shows.
            if (v > 0.001f) Fill(new Rect(bar.x, bar.y, Mathf.Max(4, bar.width * Mathf.Clamp01(v)), bar.height), UiTheme.Accent, 2);
            GUILayout.Space(6);
        }

        // A clickable section header — remembered per key. Returns whether open.
        bool Foldout(string key, string title, bool defaultOpen = false) {
            if (!folds.TryGetValue(key, out bool open)) open = defaultOpen;
            Rect r = GUILayoutUtility.GetRect(contentW, 26, GUILayout.ExpandWidth(true));
            if (r.Contains(Event.current.mousePosition)) Fill(r, UiTheme.SurfaceHover, 5);
            GUI.Label(new Rect(r.x + 6, r.y, r.width - 8, r.height),
                (open ? "▾  " : "▸  ") + title, foldStyle);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) open = !open;
            folds[key] = open;
            return open;
        }

        // The big clickable header of a service: its name, its status and a
        // coloured dot, all in one row. Returns whether open.
        bool ServiceHeader(string key, string name, Tone tone, string status,
                                  bool defaultOpen = false) {
            if (!folds.TryGetValue(key, out bool open)) open = defaultOpen;
            Rect r = GUILayoutUtility.GetRect(contentW, 40, GUILayout.ExpandWidth(true));
            bool hot = r.Contains(Event.current.mousePosition);
            Fill(r, hot ? UiTheme.SurfaceHover : (open ? UiTheme.Surface : new Color(0, 0, 0, 0)), 6);
            // The divider line only shows on closed headers that aren't hovered, where there is no
            // fill to separate them.
            if (!open && !hot && Repaint)
                GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), UiTheme.Solid(UiTheme.Line));
            // short statuses sit against the chevron, not stranded 160pt from it;
            // only a long one is cut to give the service its name room
            float sw = Mathf.Min(r.width * 0.55f - 30, valueStyle.CalcSize(new GUIContent(status)).x + 2);
            FitLabel(new Rect(r.x + Margin, r.y, r.width - sw - 52, r.height), name, serviceName);
            Rect sr = new Rect(r.xMax - 26 - sw, r.y, sw, r.height);
            GUI.Label(sr, status, valueStyle);
            Fill(new Rect(sr.x - 14, r.y + r.height / 2 - 4, 8, 8), ToneColor(tone), 4);
            GUI.Label(new Rect(r.xMax - 22, r.y, 16, r.height), open ? "▾" : "▸", foldStyle);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) open = !open;
            folds[key] = open;
            if (open) GUILayout.Space(4);
            return open;
        }

        void EndService() => GUILayout.Space(Margin);

        static float WindowTop => 80; // just under the toolbar; nothing floats off the top

        void Start() {
            app = GetComponent<AppController>();
            checker = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat
            };
            Color dark = UiTheme.C(new Color(0.2f, 0.205f, 0.215f));
            Color light = UiTheme.C(new Color(0.235f, 0.24f, 0.25f));
            // A 2x2 point-filtered, repeating texture; tiled, it draws a checkerboard.
            checker.SetPixels(new[] { dark, light, light, dark });
            checker.Apply();
            editor = new GraphEditor { runner = app.graphs };
            BuildWindows();
            // Starting hidden records the hide time, just as hiding with Tab does.
            uiVisible = !app.settings.startHidden;
            if (!uiVisible) hiddenAt = Time.unscaledTime;

            // --tab opens the windows named after it on the command line.
            string tab = Environment.GetCommandLineArgs().SkipWhile(x => x != "--tab").Skip(1).FirstOrDefault();
            if (tab != null)
                foreach (Win w in wins)
                    // match by name OR by its storage key — a name like "Cameras & light"
                    // begins with words unrelated to it.
                    if (w.title.StartsWith(tab, StringComparison.OrdinalIgnoreCase) || w.key.Equals(tab, StringComparison.OrdinalIgnoreCase) || (tab == "Nodes" && w == nodesWin)) w.open = true;

            // -shot can't click anything, so it can't bring up hidden areas — it
            // asks for them here instead, by the same storage keys the folds and
            // tabs are remembered under: VTL_SHOT_FOLDS=rec,stream and friends.
            foreach (string k in (Environment.GetEnvironmentVariable("VTL_SHOT_FOLDS") ?? "").Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)) folds[k] = true;
            foreach (string kv in (Environment.GetEnvironmentVariable("VTL_SHOT_TABS") ?? "").Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)) {
                // Only entries of the form key=number are taken; anything else is skipped.
                string[] parts = kv.Split('=');
                if (parts.Length == 2 && int.TryParse(parts[1], out int v)) tabs[parts[0]] = v;
            }
            string shot = Environment.GetEnvironmentVariable("VTL_SHOT");
            if (!string.IsNullOrEmpty(shot)) StartCoroutine(Shot(shot));

            Refresh();
        }

        IEnumerator Shot(string path) {
            float delay;
            // Waits VTL_SHOT_DELAY seconds, or 8 when it is unset or not a number.
            yield return new WaitForSeconds(float.TryParse(Environment.GetEnvironmentVariable("VTL_SHOT_DELAY"), out delay) ? delay : 8f);
            // with the node window open, select its first node so the editor shows it
            if (nodesWin.open && editor.graph != null && editor.graph.nodes.Count > 0)
                editor.selected = editor.graph.nodes[0];
            if (Environment.GetEnvironmentVariable("VTL_SHOT_RADIAL") == "1")
                { radial.fx = app.fx; radial.Show(); }
            if (Environment.GetEnvironmentVariable("VTL_SHOT_TIDY") == "1")
                Tidy();
            yield return new WaitForSeconds(0.5f);  // let the UI settle first
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[UI] screenshot → " + path);
            if (Environment.GetEnvironmentVariable("VTL_SHOT_QUIT") == "1") {
                // The capture is written after this frame, so the quit is delayed to give the file
                // time to be saved.
                yield return new WaitForSeconds(1.5f);
                Application.Quit();
            }
        }

        // Things that only change when the user does something — files in the
        // avatar folder, microphones, cameras plugged in. Polled on a schedule
        // rather than every frame.
        void Refresh() {
            avatarFiles = AvatarLoader.ListAvatarFiles();
            try {
                // If listing fails, the previous microphone list stays.
                mics = Vtpw.ListAudioSources();
            } catch {
                // no audio backend: keep the last list
            }
            // Cameras are only listed while the tracking window is open.
            if (wins.Any(w => w.open && w.key == "track"))
                cameras = WebcamTracker.ListCameras();
        }

        void Update() {
            // Passes on whether thumbnails were drawn since the last Update, then clears the flag
            // for the next frame's drawing.
            app.thumbnailsShown = thumbnailsSeen;
            thumbnailsSeen = false;
            radial.fx = app.fx;
            Hotkeys();
            CollectStatus();
            WatchForSounds();
            FilePicker.Poll();
            // The window layout is saved once it has settled, not on every change.
            if (saveWinAt > 0 && Time.unscaledTime > saveWinAt) { saveWinAt = -1f; SaveWindows(); }
            if (Time.unscaledTime > nextRefresh) {
                // Lists are refreshed every 5 s of unscaled time.
                nextRefresh = Time.unscaledTime + 5;
                Refresh();
            }
            CameraControls();
        }

        // Orbit, pan and zoom the selected camera with the mouse, unless the
        // cursor is over the UI or the radial menu.
        void CameraControls() {
            CameraDef cd = app.SelectedRig.def;
            Vector2 mouse = Input.mousePosition;
            Vector2 guiMouse = new Vector2(mouse.x, Screen.height - mouse.y);
            // Input.mousePosition has its origin at the bottom left and GUI rects at the top left,
            // so y is flipped before the hit test.
            if (uiVisible && uiRects.Any(r => r.Contains(guiMouse))) return;   // not while over the UI
            if (radial.Covers(guiMouse)) return;                               // not while over the menu
            bool moved = false;
            // Rotate: right-drag.
            if (Input.GetMouseButton(1)) {
                cd.yaw   -= Input.GetAxis("Mouse X") * 3f;
                // Pitch is held within ±60 degrees so the orbit never flips over the top.
                cd.pitch  = Mathf.Clamp(cd.pitch - Input.GetAxis("Mouse Y") * 3, -60f, 60f);
                moved = true;
            }
            // Pan: middle drag moves the pivot in the camera's own plane.
            if (Input.GetMouseButton(2)) {
                Transform tr = app.SelectedRig.cam.transform;
                // The pan step is scaled by distance so the view slides about the same screen
                // amount when near or far.
                Vector3 d = (tr.right * Input.GetAxis("Mouse X") + tr.up * Input.GetAxis("Mouse Y")) * 0.01f * cd.distance;
                cd.pivot -= d; moved = true;
            }
            // Zoom: wheel, multiplicative so it feels the same near and far.
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f) {
                // One wheel notch of 1 makes the distance 0.92 times larger, or 1.08 times for -1.
                // The result is kept within 0.3 to 12.
                cd.distance = Mathf.Clamp(cd.distance * (1f - wheel * 0.08f), 0.3f, 12f);
                moved = true;
            }
            if (moved) app.ApplyLook();
        }

        // Keys that do something without opening a window — ignored while a box
        // has focus. Tab toggles the UI, R summons the radial menu (Ctrl+R resets
        // tracking), F1 opens help and Alt+C snaps the camera back.
        void Hotkeys() {
            if (StartIntro.Active) return;
            // Keys typed into a focused text box must not trigger shortcuts.
            if (GUIUtility.keyboardControl != 0) return;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Ctrl+Tab and Alt+Tab are left alone.
            if (Input.GetKeyDown(KeyCode.Tab) && !ctrl && !alt) {
                uiVisible = !uiVisible;
                if (!uiVisible) hiddenAt = Time.unscaledTime;
            }
            if (Input.GetKeyDown(KeyCode.R)) {
                // Ctrl+R resets tracking and plain R toggles the menu. Alt+R does nothing.
                if (ctrl) ResetTracking();
                else if (!alt) radial.Toggle();
            }
            if (Input.GetKeyDown(KeyCode.F1)) OpenHelp("");
            if (Input.GetKeyDown(KeyCode.C) && alt) {
                app.ResetCamera(app.SelectedRig);
                Toast("Camera reset · " + app.SelectedRig.def.name);
            }
        }

        void ResetTracking() {
            if (app.webcam.Running) {
                app.webcam.Recalibrate();
                Toast("Tracking reset — look straight at the camera");
                return;
            }
            Toast(app.webcam.Wanted ? "Webcam tracking is still starting" : "Webcam tracking is off");
        }

        // The floating windows, each with its own id, in toolbar order.
        void BuildWindows() {
            // Window ids count up from 1000 in the order the windows are created, which is also
            // their toolbar order.
            int id = 1000;
            Win NewWin(string key, string title, string label, string icon, string tip, Action draw) {
                Win w = new Win { key = key, title = title, label = label, icon = icon, tip = tip, draw = draw };
                w.id = id++;
                return w;
            }
            wins.Clear();
            wins.Add(NewWin("avatar", "Avatar", "Avatar", "Default", "Your avatar, its toggles and facial expressions", AvatarWindow));
            wins.Add(NewWin("props", "Props", "Props", "Icons/Props", "Hats, held items, scene objects — and throwing things", PropsWindow));
            wins.Add(NewWin("sounds", "Sounds", "Sounds", "Icons/Sound", "Soundboard — play sound effects", SoundsWindow));
            wins.Add(NewWin("track", "Tracking", "Tracking", "HeadHands", "Webcam, lip sync and headset tracking", TrackingWindow));
            wins.Add(NewWin("scene", "Cameras & light", "Cameras", "Tool_Camera", "Cameras, their outputs, background and lighting", SceneWindow));
            wins.Add(NewWin("connect", "Integrations", "Integrations", "Tool_Click", "OBS, Twitch, VRChat, AudioLink, Stream Deck", ConnectWindow));
            wins.Add(NewWin("collab", "Collab", "Collab", "Icons/Collab", "Other people's avatars in your scene, live", CollabWindow));
            // This window is drawn through drawRaw; its draw stays null.
            nodesWin = NewWin("nodes", "Redeems & automations", "Redeems", "Icons/Redeems", "Make redeems, chat commands and alerts do things", null);
            nodesWin.drawRaw = RedeemsWindow;
            nodesWin.minSize = new Vector2(640f, 360f);
            nodesWin.defaultSize = new Vector2(1180f, 720f);
            wins.Add(nodesWin);
            settingsWin = NewWin("settings", "Settings", "Settings", "Gear", "Theme, folders, shortcuts", SettingsWindow);
            wins.Add(settingsWin);
            // Saved layouts are loaded only after every window exists, so each one can find its
            // key.
            LoadWindows();
        }
    }
}
