using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VTuber.Audio;
using VTuber.Collab;
using VTuber.Tracking;
using VTuber.Twitch;

namespace VTuber.App
{
    public partial class AppUI : MonoBehaviour
    {
        void LoadWindows()
        {
            // Every window starts from its default size at the origin, so entries that are missing
            // or skipped below still leave a usable rect.
            foreach (var w in wins) w.rect = new Rect(0, 0, w.defaultSize.x, w.defaultSize.y);
            // With nothing saved, only the first window is opened and the rest stay closed at
            // their defaults.
            if (string.IsNullOrEmpty(app.settings.uiWindows)) { wins[0].open = true; return; }
            foreach (var entry in app.settings.uiWindows.Split(';'))
            {
                var kv = entry.Split('=');
                // Entries are "key=x,y,w,h,open" with an optional ",c" for collapsed. Anything
                // that doesn't split into exactly one key and one value is ignored.
                if (kv.Length != 2) continue;
                var w = wins.FirstOrDefault(x => x.key == kv[0]);
                var p = kv[1].Split(',');
                // Unknown keys and entries with fewer than five fields are skipped, so a stale or
                // truncated setting can't throw.
                if (w == null || p.Length < 5) continue;
                // The saved height is what's restored when a collapse is undone, so a window minimised at
                // startup still gets its real size back when you open it.
                var saved = new Rect(Num(p[0]), Num(p[1]), Mathf.Max(w.minSize.x, Num(p[2])), Mathf.Max(w.minSize.y, Num(p[3])));
                w.rect = saved;
                w.open = p[4] == "1";
                // Only count a position as "remembered" when it has a width and isn't at the origin;
                // otherwise the window is placed in a free spot when it opens.
                w.placed = Num(p[2]) > 0 && (Num(p[0]) > 0 || Num(p[1]) > 0);
                // The full height is kept separately while collapsed. SaveWindows writes it back,
                // so the collapse survives a restart without losing the size.
                if (p.Length > 5 && p[5] == "c") { w.collapsed = true; w.fullH = w.rect.height; }
            }
            // Unparseable numbers read as 0. The invariant culture matches the writer, so a comma
            // decimal separator on the user's machine can't split a field.
            float Num(string x) => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
        }
        void SaveWindows()
        {
            var ci = CultureInfo.InvariantCulture;
            app.settings.uiWindows = string.Join(";", wins.Select(w =>
            {
                // A collapsed window saves its full height, not the collapsed one, which is what
                // LoadWindows expects when it sees ",c".
                float h = w.collapsed ? w.fullH : w.rect.height;
                // Values are rounded to whole pixels with the invariant culture, for example
                // "avatar=120,80,360,500,1,c".
                return $"{w.key}={w.rect.x.ToString("0", ci)},{w.rect.y.ToString("0", ci)},{w.rect.width.ToString("0", ci)},{h.ToString("0", ci)},{(w.open ? 1 : 0)}{(w.collapsed ? ",c" : "")}";
            }));
            app.settings.Save();
        }
        // Icons are loaded once; a bare name means one of the gesture manager's icons.
        static Texture2D Icon(string name)
        {
            if (!iconCache.TryGetValue(name, out var tex))
                iconCache[name] = tex = Resources.Load<Texture2D>(name.Contains("/") ? name : "GestureManager/BSX_GM_" + name);
            return tex;
        }
        static Texture2D Logo(string kind) => Icon("Branding/" + kind + "-on-" + (UiTheme.IsLight ? "light" : "dark"));
        void OnGUI()
        {
            Styles();
            // The hit rects for the interface are rebuilt on every Layout pass, so they only
            // describe what was drawn this frame.
            if (Event.current.type == EventType.Layout) uiRects.Clear();
            var tex = app.SelectedRig.output ? app.SelectedRig.output.Texture : null;
            // The view fitted to the window and centred, so resizing the app doesn't push the ends out of
            // frame.
            float ww = Screen.width, wh = Screen.height;
            // Letterboxing example: a 1920×1080 window with a 1000×1000 texture is wider than the
            // texture, so the view is 1080 wide at x = (1920 − 1080) / 2 = 420.
            Rect viewRect = tex == null ? new Rect(0, 0, ww, wh) : ww / wh > (float)tex.width / tex.height
                ? new Rect((ww - wh * tex.width / tex.height) / 2, 0, wh * tex.width / tex.height, wh)
                : new Rect(0, (wh - ww * tex.height / tex.width) / 2, ww, ww * tex.height / tex.width);
            // With the interface hidden the window is fully transparent, because this is the app you put
            // on top of OBS and game capture: only the avatar and anything it composites in should show.
            // No backdrop, no checkerboard, no toolbar and no windows.
            if (!uiVisible)
            {
                if (Repaint)
                {
                    // Everything outside the view is cleared to transparent as well.
                    GL.Clear(true, true, new Color(0, 0, 0, 0));
                    if (tex && CopyMaterial)
                    {
                        // The view is copied with its own material rather than GUI.DrawTexture, so its
                        // colours come out the same however Unity renders the app.
                        // Encode only when rendering in linear space, the RT is a genuine sRGB target
                        // AND the screen doesn't encode by itself.
                        bool encode = QualitySettings.activeColorSpace == ColorSpace.Linear
                                      && tex.sRGB && !GL.sRGBWrite;
                        // The colour-space decision is logged once per run, not every frame.
                        if (!copyLogged)
                        {
                            copyLogged = true;
                            Debug.Log($"[UI] hidden view copy: {SystemInfo.graphicsDeviceType}, sRGBWrite={GL.sRGBWrite}, rt.sRGB={tex.sRGB} → encode={encode}");
                        }
                        CopyMaterial.SetFloat("_Encode", encode ? 1 : 0);
                        Graphics.DrawTexture(viewRect, tex, CopyMaterial);
                    }
                }
            }
            else
            {
                UiTheme.FillRect(new Rect(0, 0, ww, wh), UiTheme.Backdrop);
                // Background preview; "Tab" hides this (and the whole UI below it) for OBS capture.
                if (tex)
                {
                    // The checkerboard is tiled once every 16 px of the view, so its squares keep
                    // their size whatever the view's size.
                    GUI.DrawTextureWithTexCoords(viewRect, checker, new Rect(0, 0, viewRect.width / 16, viewRect.height / 16));
                    GUI.DrawTexture(viewRect, tex, ScaleMode.StretchToFill, true);
                }
            }
            // The empty state only shows while there is no avatar animator and the interface is
            // visible.
            if (!app.loader.Animator && uiVisible) EmptyState();
            radial.Draw(new Rect(0, 0, Screen.width, Screen.height));
            // Toasts belong to the app UI, not the avatar view; hidden, they'd paint over the capture.
            if (uiVisible) DrawToast();
            Dialogs();
            if (!uiVisible)
            {
                // The hint stays up for 3 seconds of unscaled time after hiding. Nothing else is
                // drawn until the interface comes back.
                if (Time.unscaledTime - hiddenAt < 3f) GUI.Label(new Rect(14, Screen.height - 30, 400, 20), "Interface hidden — press Tab to show it", small);
                return;
            }
            Toolbar();
            CameraThumbnails();
            ShortcutHints();
            // Shadows first, so no window's shadow falls over another window.
            foreach (var w in wins) if (w.open) UiTheme.DrawShadow(w.rect);
            foreach (var w in wins)
            {
                if (!w.open) continue;
                // The order matters here. The window is placed first, then any pending resize is
                // applied, and only then is it fitted to the screen. Fitting first would clamp a
                // size that is about to change.
                if (!w.placed) { PlaceInFreeSpot(w); w.placed = true; }
                if (w.resizeTo is Vector2 size) { w.rect.size = size; w.resizeTo = null; }
                FitToScreen(w);
                var before = w.rect;
                w.rect = GUI.Window(w.id, w.rect, DrawWindow, GUIContent.none, windowStyle);
                // Snapping only happens while the left button is held and the window actually
                // moved, so a window moved by code or a click doesn't jump.
                if (w.rect.position != before.position && Input.GetMouseButton(0)) Snap(w);
                // The rect is fitted again because a snap can pull a window past a screen edge.
                FitToScreen(w);
                // Saving waits until 1 s after the last change, so a drag writes settings once
                // instead of every frame.
                if (w.rect != before) saveWinAt = Time.unscaledTime + 1f;
                uiRects.Add(w.rect);
            }
            // Focus is applied after all windows are drawn and then cleared, so a newly opened
            // window comes to the front exactly once.
            if (focusWin >= 0) { GUI.BringWindowToFront(focusWin); GUI.FocusWindow(focusWin); focusWin = -1; }
            DrawTooltip();
            DrawHoverTip();
        }
        // Keep a window on-screen and out from under the toolbar, whatever created it.
        void FitToScreen(Win w)
        {
            float top = WindowTop;
            // Width is capped at the screen width minus 20, and height at the space between the
            // toolbar and the bottom margin.
            w.rect.width = Mathf.Min(w.rect.width, Screen.width - 20);
            w.rect.height = Mathf.Min(w.rect.height, Screen.height - top - Margin);
            w.rect.x = Mathf.Clamp(w.rect.x, Margin, Screen.width - w.rect.width - Margin);
            w.rect.y = Mathf.Clamp(w.rect.y, top, Screen.height - w.rect.height - Margin);
        }
        // Magnetic edges: while dragging, a window that comes within range of the screen edges or of
        // another open window's side or edge settles against it, so windows end up flush and lined up.
        void Snap(Win w)
        {
            // Candidates must be closer than 15 px to count, and a shift is only applied at 14 px
            // or less. The X and Y axes are tracked on their own, so a window can snap on both.
            float range = 15, best = range, bestY = range, dx = 0, dy = 0;
            void TryX(float from, float to) { float d = Mathf.Abs(to - from); if (d < best) { best = d; dx = to - from; } }
            void TryY(float from, float to) { float d = Mathf.Abs(to - from); if (d < bestY) { bestY = d; dy = to - from; } }
            var b = w.rect;
            TryX(b.xMin, Margin); TryX(b.xMax, Screen.width - Margin);
            TryY(b.yMin, WindowTop); TryY(b.yMax, Screen.height - Margin);
            foreach (var o in wins)
            {
                if (o == w || !o.open) continue;
                var r = o.rect;
                // Sides only attract when the windows overlap in the other axis, with 14 px of
                // slack, so far-away windows in the same column or row don't pull.
                bool overlapY = b.yMax > r.yMin - (range - 1) && b.yMin < r.yMax + (range - 1);
                bool overlapX = b.xMax > r.xMin - (range - 1) && b.xMin < r.xMax + (range - 1);
                if (overlapY)
                {
                    // Windows placed side by side are left an 8 px gap.
                    TryX(b.xMin, r.xMax + 8); TryX(b.xMax, r.xMin - 8); // side by side
                    TryX(b.xMin, r.xMin); TryX(b.xMax, r.xMax);          // aligned edges
                }
                if (overlapX)
                {
                    TryY(b.yMin, r.yMax + 8); TryY(b.yMax, r.yMin - 8);
                    TryY(b.yMin, r.yMin); TryY(b.yMax, r.yMax);
                }
            }
            if (best <= range - 1) w.rect.x += dx;
            if (bestY <= range - 1) w.rect.y += dy;
        }

        float Overlap(Rect a, Rect b)
        {
            float x = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float y = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // This returns the overlapping area. It is 0 when the rects only touch or are apart.
            return x <= 0 || y <= 0 ? 0 : x * y;
        }
        // Scan across from the right edge for the spot that collides with the fewest open windows (ties:
        // the one nearest the right edge). Lay-out order then falls out naturally instead of cascading.
        void PlaceInFreeSpot(Win w)
        {
            float top = WindowTop;
            var size = new Vector2(Mathf.Min(w.rect.width, Screen.width - 20), Mathf.Min(w.rect.height, Screen.height - top - Margin));
            var best = new Rect(Screen.width - Margin - size.x, top, size.x, size.y);
            float bestScore = float.MaxValue;
            // Candidates step 24 px leftwards from the right-most position and stop once x drops
            // below about 9.5.
            for (float x = Screen.width - Margin - size.x; x >= 9.5f; x -= 24)
            {
                var r = new Rect(x, top, size.x, size.y);
                float score = wins.Where(o => o != w && o.open).Sum(o => Overlap(r, o.rect));
                // A small bias of 0.01 per pixel away from the right edge is added. For example, a
                // spot 100 px further left costs 1, so among equal overlaps the right-most spot
                // wins.
                score += (Screen.width - r.xMax) * 0.01f;
                // A spot has to beat the current best by more than 0.5 to replace it, so near-ties
                // keep the earlier, right-hand choice.
                if (score < bestScore - 0.5f) { bestScore = score; best = r; }
                // The scan stops at the first nearly free spot, but never on the very first
                // candidate, which has already been recorded as the best.
                if (score < 1 && x < Screen.width - Margin - size.x) break;
            }
            w.rect = best;
        }
        // Line up the open tool windows along the top, shrinking their widths until they all fit so
        // nothing hides behind another.
        void Tidy()
        {
            // With the shortcut hints shown, windows stop short of them.
            const int aboveTray = 146, gap = 8;
            float top = WindowTop;
            float right = Screen.width - Margin;
            float maxH = Screen.height - top - Margin - (app.settings.showHints ? aboveTray : 0);
            var open = wins.Where(w => w.open && w != nodesWin).ToList();
            // Each width counts as clamped to between its minimum and 420, plus the gap.
            float total = open.Sum(w => Mathf.Clamp(w.rect.width, w.minSize.x, 420) + gap);
            float avail = Screen.width - 20 + gap;
            // Worked example: three 420-wide windows give a total of 3 × 428 = 1284. On a 1000 px
            // screen the available space is 988, so shrink ≈ 0.769 and each width becomes
            // floor(428 × 0.769) − 8 = 321.
            float shrink = total > avail && total > 0 ? avail / total : 1;
            foreach (var w in open)
            {
                // Tidied windows take the full height, so any collapse is undone.
                if (w.collapsed) w.collapsed = false;
                // A window never goes below its minimum width, even if the row then runs past the
                // left margin. Its x is clamped at Margin just below.
                float width = Mathf.Max(w.minSize.x, Mathf.Floor((Mathf.Clamp(w.rect.width, w.minSize.x, 420) + gap) * shrink) - gap);
                right -= width;
                w.rect = new Rect(Mathf.Max(Margin, right), top, width, maxH);
                right -= gap;
            }
            // The node graph is the one exception: it takes the space left of the others, and leaves room
            // at the bottom when there are several cameras.
            if (nodesWin.open)
            {
                nodesWin.collapsed = false;
                // The node graph gets at least its minimum width, never more than its default, and
                // starts at the left margin.
                float left = Mathf.Max(nodesWin.minSize.x + Margin, right);
                // 140 px are kept free at the bottom when there is more than one rig.
                nodesWin.rect = new Rect(Margin, top, Mathf.Min(left - Margin, nodesWin.defaultSize.x), Screen.height - top - Margin - (app.rigs.Count > 1 ? 140 : 0));
            }
            saveWinAt = Time.unscaledTime + 1f;
        }
        void OpenWindow(Win w)
        {
            w.open = true;
            focusWin = w.id;
            // Stop a newly opened window landing on top of another one; move it to the freest spot
            // across the screen instead.
            bool clash = wins.Any(o => o != w && o.open && Overlap(o.rect, w.rect) > 0.25f * w.rect.width * w.rect.height);
            // Opening only counts as a clash when another open window covers more than a quarter
            // of this window's area. Smaller overlaps keep the remembered position.
            if (clash) PlaceInFreeSpot(w);
            saveWinAt = Time.unscaledTime + 1f;
            // Opening the tracking window refreshes the camera list each time.
            if (w.key == "track") cameras = WebcamTracker.ListCameras();
            if (w == nodesWin && editor.graph != null) editor.FrameAll();
        }
        void CloseWindow(Win w) { w.open = false; saveWinAt = Time.unscaledTime + 1f; }
        void Toolbar()
        {
            string[][] groups = { new[] { "avatar", "props", "sounds" }, new[] { "track", "scene" }, new[] { "connect", "collab", "nodes" } };
            bool labels = true;
            // Size the toolbar to fit its own contents, rather than clamping them inside a toolbar that's
            // sized arbitrarily first (which is what overflowed the status pill off the right edge).
            float GroupsWidth() => groups.Sum(g => g.Sum(k => ButtonWidth(k, 88, 40, 6)));
            float ToolbarWidth() => 48 + 5 + GroupsWidth() + 5 + 100 + 5 + 48*2 + 8 + StatusWidth() + 8;
            // Labels are dropped when the toolbar would come within 24 px of the screen width. The
            // width is then measured again without them.
            if (ToolbarWidth() > Screen.width - 24) labels = false;
            toolbarRect = new Rect(12, Margin, ToolbarWidth(), ToolbarH);
            uiRects.Add(toolbarRect);
            UiTheme.DrawShadow(toolbarRect, 0.8f);
            // A translucent panel with a hairline edge, so the avatar is never fully covered.
            var tbBorder = UiTheme.Border; tbBorder.a = UiTheme.IsLight ? 0.6f : 0.08f;
            var tbFill = UiTheme.Window; tbFill.a = UiTheme.PanelAlpha;
            UiTheme.FillRoundedScreen(toolbarRect, 12, tbFill, tbBorder);
            float x = toolbarRect.x + 6, y = toolbarRect.y + 6;
            // The tooltip is cleared each frame, so only the control under the mouse this frame
            // sets it.
            tip = null;
            // The app's logo, with its version as the tooltip.
            var markRect = new Rect(x, y, 48, 48);
            if (Event.current.type == EventType.Repaint)
            {
                var mark = Logo("mark");
                if (mark) GUI.DrawTexture(new Rect(x + 3, y + 3, 42, 42), mark, ScaleMode.ScaleToFit, true);
            }
            if (markRect.Contains(Event.current.mousePosition)) { tip = "VoidTuber 0.2.0-alpha.10"; tipFor = markRect; }
            x += 48;
            void Group()
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    foreach (var k in groups[i])
                    {
                        var w = wins.First(win => win.key == k);
                        ToolbarButton(w.label, w.icon, w.open, w.tip, () => { if (w.open) CloseWindow(w); else OpenWindow(w); });
                    }
                    Rule();
                }
            }
            Rule();
            Group();
            ToolbarButton("Tidy", "Icons/Tidy", false, "Line up the open windows", Tidy);
            ToolbarButton(settingsWin.label, settingsWin.icon, settingsWin.open, settingsWin.tip, () => { if (settingsWin.open) CloseWindow(settingsWin); else OpenWindow(settingsWin); });
            Rule();
            StatusDots(x, y, 48);

            // Every window's button has the same width: wide with labels, narrow without, plus the gap.
            float ButtonWidth(string key, float wide, float narrow, float gap) => (labels ? wide : narrow) + gap;
            // A labelled icon button at the running x; hovering sets the tooltip, a click runs click.
            void ToolbarButton(string label, string icon, bool on, string hint, Action click)
            {
                var r = new Rect(x, y, labels ? 88 : 40, 48);
                if (r.Contains(Event.current.mousePosition)) { tip = hint; tipFor = r; }
                if (this.ToolbarButton(r, Icon(icon), labels ? label : null, on)) click();
                x += r.width + 6;
            }
            // A hairline between groups.
            void Rule()
            {
                if (Repaint) UiTheme.DrawRounded(new Rect(x + 2, y + 10, 1, 28), tbBorder, 0);
                x += 5;
            }
        }
        // Lowest to highest. Equal levels are settled by what's in the list, so order it meaningfully.
        static int Severity(Tone t) => t == Tone.Error ? 4 : t == Tone.Warn ? 3 : t == Tone.Busy ? 2 : t == Tone.Ok ? 1 : 0;
        // Each thing we show status for, with the worst problem being the headline.
        void CollectStatus()
        {
            // When any source is missing, this returns before clearing, so the previous lists stay
            // shown.
            if (app.twitch == null || app.webcam == null || app.collab == null) return;
            watched.Clear();
            var s = app.settings;
            bool sending = app.rigs.Exists(r => r.output && r.output.Connected);
            watched.Add(("OBS", sending ? Tone.Ok : Tone.Off, sending ? "showing your avatar" : "not showing your avatar yet"));
            var twitch = app.twitch;
            bool busy = twitch.Status.StartsWith("Reconnecting") || twitch.Status.StartsWith("Connecting") || twitch.Status.StartsWith("Subscribing");
            watched.Add(("Twitch", twitch.Connected ? Tone.Ok : !twitch.LoggedIn ? Tone.Off : busy ? Tone.Busy : Tone.Warn,
                twitch.Connected ? "connected" : !twitch.LoggedIn ? "not logged in" : twitch.Status));
            int vrc = new[] { s.vrcMirrorParams, s.vrcPuppet, s.vrcVoiceMix, s.vrcReceive, s.vrcTrackers }.Count(b => b);
            watched.Add(("VRChat", vrc > 0 ? Tone.Ok : Tone.Off, vrc > 0 ? $"{vrc} feature{(vrc == 1 ? "" : "s")} on" : "off"));
            if (app.webcam.Wanted) watched.Add(("Webcam", WebcamTone(app.webcam), app.webcam.Status));
            if (app.audioLink && app.audioLink.enabled) watched.Add(("AudioLink", app.audioLink.Hearing ? Tone.Ok : Tone.Off, app.audioLink.Status));
            var c = app.collab;
            if (c.state == CollabSession.State.InCollab) watched.Add(("Collab", Tone.Ok, $"{c.Members.Count + 1} people"));
            else if (c.state == CollabSession.State.Connecting) watched.Add(("Collab", Tone.Busy, "connecting"));
            else if (c.state == CollabSession.State.Error) watched.Add(("Collab", Tone.Error, string.IsNullOrEmpty(c.Status) ? "error" : c.Status));
            // OBS, Twitch and VRChat always show, since those are the things people ask about. Everything
            // else collapses into one "Other" group that shows its worst state, so an idle set of
            // features doesn't dominate the toolbar.
            statusItems.Clear();
            // This relies on OBS, Twitch and VRChat being the first three entries, which are
            // always added above. Reordering those adds would change the fixed dots.
            for (int i = 0; i < 3; i++) statusItems.Add(watched[i]);
            var rest = watched.Skip(3).ToList();
            // OrderByDescending keeps list order on ties, so among equally severe items the
            // earlier one decides.
            var worstRest = rest.Count == 0 ? Tone.Off : rest.OrderByDescending(x => Severity(x.tone)).First().tone;
            statusItems.Add(("Other", worstRest,
                rest.Count == 0 ? "webcam, AudioLink and collab are off" : string.Join(", ", rest.Select(x => x.name + " " + x.msg))));
        }
        // Sounds follow system state changes, with a few seconds silence on startup so launching the app
        // doesn't play a burst of alerts.
        void WatchForSounds()
        {
            var sounds = app.uiSounds;
            if (!sounds) return;
            sounds.on = app.settings.uiSounds;
            sounds.volume = app.settings.uiSoundVolume;
            float now = Time.unscaledTime;
            // Loading finishing badly (a bad avatar file, a dead link) gets the error alert, because
            // otherwise it failed in silence while you were looking at the avatar.
            if (wasLoading && !app.loader.Loading && !app.loader.Animator) sounds.Play(UiSound.Error);
            wasLoading = app.loader.Loading;
            foreach (var (name, tone, _) in watched)
            {
                if (name == "AudioLink") continue; // reacting to music isn't an "app state"
                // A tone has to hold steady for 2.5 s before it counts. The first steady tone for
                // each item is recorded silently. Nothing plays during the first 8 s of unscaled
                // time, though the announced tone is still updated then.
                if (!soundState.TryGetValue(name, out var prev) || prev.tone != tone) { soundState[name] = (tone, now); continue; }
                if (now - prev.at < 2.5f) continue;
                if (!announced.TryGetValue(name, out var said)) { announced[name] = tone; continue; }
                if (said == tone) continue;
                announced[name] = tone;
                if (now < 8f) continue;
                if (tone == Tone.Error) sounds.Play(UiSound.Error);
                else if (tone == Tone.Warn) sounds.Play(UiSound.Warning);
                else if (tone == Tone.Ok) sounds.Play(UiSound.Success);
                // Going back to "off" from a fine state is the thing people want to hear about: the OBS
                // feed or Twitch dropped while they weren't looking.
                else if (tone == Tone.Off && said == Tone.Ok && (name == "OBS" || name == "Twitch")) sounds.Play(UiSound.Warning);
            }
        }
        // Natural width of the status dots for a list, so the toolbar can be sized to fit it.
        float StatusWidth()
        {
            float w = 0;
            // This spacing (14 + text + 12) must match StatusDots, or the toolbar width and the
            // dots disagree.
            foreach (var (name, _, _) in statusItems) w += 14 + statusStyle.CalcSize(new GUIContent(name)).x + 12;
            return w;
        }
        void StatusDots(float x, float y, float h)
        {
            float w = 0;
            foreach (var (name, _, _) in statusItems) w += 14 + statusStyle.CalcSize(new GUIContent(name)).x + 12;
            // The hover area is inset 4 px from the top and bottom and shifted 4 px to the left of
            // the first dot.
            var area = new Rect(x - 4, y + 4, w, h - 8);
            if (area.Contains(Event.current.mousePosition))
            {
                // Hovering the pill lists every item with its message.
                tip = string.Join("   ·   ", statusItems.Select(i => i.name + ": " + i.msg));
                tipFor = area;
                if (Repaint) UiTheme.DrawRounded(area, UiTheme.SurfaceHover, 6);
            }
            foreach (var (name, tone, _) in statusItems)
            {
                float tw = statusStyle.CalcSize(new GUIContent(name)).x;
                UiTheme.DrawRounded(new Rect(x + 2, y + h / 2 - 4, 8, 8), ToneColor(tone), 4);
                GUI.Label(new Rect(x + 14, y, tw + 4, h), name, statusStyle);
                x += 14 + tw + 12;
            }
            var connect = wins.First(win => win.key == "connect");
            // An invisible button over the whole pill toggles the connect window.
            if (GUI.Button(area, GUIContent.none, GUIStyle.none)) { if (connect.open) CloseWindow(connect); else OpenWindow(connect); }
        }
        bool ToolbarButton(Rect r, Texture2D icon, string text, bool on)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            if (Repaint)
            {
                if (on) UiTheme.DrawRounded(r, UiTheme.Surface, 8);
                else if (hover) UiTheme.DrawRounded(r, UiTheme.SurfaceHover, 8);
                // Active buttons get a 20 × 3 accent underline at the bottom.
                if (on) UiTheme.DrawRounded(new Rect(r.center.x - Margin, r.yMax - 3, 20, 3), UiTheme.Accent, 1);
                if (icon)
                {
                    var prev = GUI.color;
                    GUI.color = on ? UiTheme.Accent : hover
                        ? Color.Lerp(UiTheme.IconTint, UiTheme.Text, 0.4f)
                        : Color.Lerp(UiTheme.IconTint, UiTheme.Dim, 0.35f);
                    // Icons are 20 px above a label and 22 px centred when there's no label.
                    float isz = text != null ? 20 : 22;
                    GUI.DrawTexture(text != null ? new Rect(r.center.x - isz / 2, r.y + 6, isz, isz) : new Rect(r.center.x - isz / 2, r.center.y - isz / 2, isz, isz), icon, ScaleMode.ScaleToFit);
                    GUI.color = prev;
                }
            }
            if (text != null)
                GUI.Label(new Rect(r.x - 4, r.y + 29, r.width + 8, 16), text, on ? toolbarLabelOn : toolbarLabel);
            // The transparent button is drawn after the visuals, so it takes the click without
            // painting anything.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
        void DrawTooltip()
        {
            if (tip == null) return;
            // Sized to the text, so a longer tip like "Sounds for turning things on or off" isn't cut off.
            var size = tooltipStyle.CalcSize(new GUIContent(tip));
            // The tooltip sits 8 px under the toolbar, centred on its control, and is clamped to
            // stay 8 px inside the screen.
            var r = new Rect(tipFor.center.x - size.x / 2, toolbarRect.yMax + 8, size.x, 28);
            r.x = Mathf.Clamp(r.x, 8, Screen.width - r.width - 8);
            GUI.Label(r, tip, tooltipStyle);
        }
    }
}
