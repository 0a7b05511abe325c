/*
 * Builds the app's cached GUI styles from UiTheme and draws the tracking window with its webcam,
 * lip sync, headset and motion tabs, plus helpers for status colours, ellipsised labels and a
 * hover tooltip. Styles() fills the style fields that the drawing methods read, and it also
 * rewrites parts of GUI.skin, so those changes reach every later GUI call. Each tab edits
 * app.settings directly and then pushes the change through app methods such as ApplyLook,
 * ApplyWebcamSettings, Restart and Save. Tooltips take two steps: HoverTip records text and a
 * screen point, and DrawHoverTip promotes that text on the next Layout event and draws it as a
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VTuber.App
{
    /// <summary>The app's UI (immediate-mode GUI).</summary>
    public partial class AppUI : MonoBehaviour
    {
        /// <summary>
        /// Several styles below are copies of styles built earlier, made with the GUIStyle copy
        /// constructor, so the order of these lines matters: a copy only picks up the settings its
        /// source already had at that point.
        /// </summary>
        void Styles()
        {
            // Rebuild only when the theme version changed or the styles were never built.
            if (box != null && styleVersion == UiTheme.Version) return;
            styleVersion = UiTheme.Version;
            // UiTheme.Font() is called once to test and once to assign. The skin font is replaced
            // only when the result converts to true, which is how Unity objects report a live
            // reference, so a missing font keeps the skin's current one.
            if (UiTheme.Font()) GUI.skin.font = UiTheme.Font();
            var text = UiTheme.Text;
            var dim = UiTheme.Dim;
            // A fully transparent colour, used where only an outline should show: the secondary
            // button face and the scrollbar track.
            var clear = new Color(0, 0, 0, 0);
            // RectOffset takes left, right, top, bottom, so box pads 20 left, 14 right, 18 top and
            // 12 bottom, and it has no background of its own.
            box = new GUIStyle { padding = new RectOffset(20, 14, 18, 12) };
            label = UiTheme.Style(GUI.skin.label, 13, text);
            label.wordWrap = true;
            small = UiTheme.Style(GUI.skin.label, 12, dim);
            small.wordWrap = true;
            small.padding = new RectOffset(4, 4, 2, 4);
            header = UiTheme.Style(GUI.skin.label, 11, UiTheme.Faint, FontStyle.Bold);
            // The 22-pixel top margin is what opens a gap above each section heading.
            header.margin = new RectOffset(4, 4, 22, 8);
            title = UiTheme.Style(GUI.skin.label, 14, text, FontStyle.Bold);
            bigTitle = UiTheme.Style(GUI.skin.label, 18, text, FontStyle.Bold);
            bigTitle.wordWrap = true;
            bigTitle.padding = new RectOffset(4, 4, 2, 4);
            rowLabel = UiTheme.Style(GUI.skin.label, 13, text);
            rowLabel.alignment = TextAnchor.MiddleLeft;
            rowLabel.wordWrap = false;
            rowLabel.clipping = TextClipping.Clip;
            rowLabelOn = UiTheme.Style(GUI.skin.label, 13, text, FontStyle.Bold);
            rowLabelOn.alignment = TextAnchor.MiddleLeft;
            rowLabelOn.clipping = TextClipping.Clip;
            valueStyle = UiTheme.Style(GUI.skin.label, 12, dim);
            valueStyle.alignment = TextAnchor.MiddleRight;
            valueStyle.clipping = TextClipping.Clip;
            statusText = UiTheme.Style(GUI.skin.label, 13, text);
            statusText.wordWrap = true;
            statusText.padding = new RectOffset(22, 4, 5, 5);
            foldStyle = UiTheme.Style(GUI.skin.label, 13, dim);
            foldStyle.alignment = TextAnchor.MiddleLeft;
            serviceName = UiTheme.Style(GUI.skin.label, 14, text, FontStyle.Bold);
            serviceName.alignment = TextAnchor.MiddleLeft;
            chip = UiTheme.Style(GUI.skin.label, 13, text); chip.alignment = TextAnchor.MiddleCenter; chip.clipping = TextClipping.Clip;
            chip.padding = new RectOffset(6, 6, 0, 0);
            chipOn = UiTheme.Style(GUI.skin.label, 13, Color.white, FontStyle.Bold); chipOn.alignment = TextAnchor.MiddleCenter; chipOn.clipping = TextClipping.Clip;
            // chipOn gets the same 6-pixel side padding as chip, so on and off chips line up at
            // the same size.
            chipOn.padding = chip.padding;
            placeholderStyle = UiTheme.Style(GUI.skin.label, 13, UiTheme.Faint);
            placeholderStyle.alignment = TextAnchor.MiddleLeft;
            hintKey = UiTheme.Style(GUI.skin.label, 11, text, FontStyle.Bold);
            hintKey.alignment = TextAnchor.MiddleCenter;
            hintKey.padding = new RectOffset(0, 0, 0, 0);
            toastStyle = UiTheme.Style(GUI.skin.label, 14, text, FontStyle.Bold);
            toastStyle.alignment = TextAnchor.MiddleCenter;
            tabLabel = UiTheme.Style(GUI.skin.label, 13, dim); tabLabel.alignment = TextAnchor.MiddleCenter; tabLabel.clipping = TextClipping.Clip;
            tabLabelOn = UiTheme.Style(GUI.skin.label, 13, text, FontStyle.Bold); tabLabelOn.alignment = TextAnchor.MiddleCenter; tabLabelOn.clipping = TextClipping.Clip;
            linkStyle = UiTheme.Style(GUI.skin.label, 12, dim);
            linkStyle.alignment = TextAnchor.MiddleCenter;
            linkStyle.hover.textColor = UiTheme.C(UiTheme.Accent);
            // rowLabelWrap is copied only after rowLabel is fully configured, so it keeps the same
            // font, colour and clipping and differs only in wrapping.
            rowLabelWrap = new GUIStyle(rowLabel) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            // This has to run before the small variants on the next lines are copied, so that they
            // inherit wordWrap = false.
            tabLabel.wordWrap = chip.wordWrap = tabLabelOn.wordWrap = chipOn.wordWrap = false;
            tabLabelSmall = new GUIStyle(tabLabel) { fontSize = 11 };
            tabLabelOnSmall = new GUIStyle(tabLabelOn) { fontSize = 11 };
            chipSmall = new GUIStyle(chip) { fontSize = 11 };
            chipOnSmall = new GUIStyle(chipOn) { fontSize = 11 };
            propLabel = UiTheme.Style(GUI.skin.label, 12, dim, FontStyle.Bold);
            propLabel.padding = new RectOffset(4, 4, 6, 2);
            // Prominent action button
            primaryButton = UiTheme.Style(GUI.skin.button, 13, UiTheme.ButtonText, FontStyle.Bold);
            primaryButton.alignment = TextAnchor.MiddleCenter;
            primaryButton.padding = new RectOffset(14, 14, 6, 6);
            primaryButton.margin = new RectOffset(4, 4, 4, 4);
            // A 7-pixel border marks the edge of the rounded texture that is not stretched, so the
            // 6-pixel corners keep their shape at any button size.
            primaryButton.border = new RectOffset(7, 7, 7, 7);
            var buttonBg = UiTheme.ButtonBg;
            primaryButton.normal.background = primaryButton.onNormal.background = primaryButton.focused.background = UiTheme.Rounded(buttonBg, 6);
            // Hover moves the button colour 10% toward white on dark themes and toward black on
            // light ones, so it always contrasts. Active moves it 15% toward black on both.
            primaryButton.hover.background = UiTheme.Rounded(Color.Lerp(buttonBg, UiTheme.IsLight ? Color.black : Color.white, 0.10f), 6);
            primaryButton.active.background = UiTheme.Rounded(Color.Lerp(buttonBg, Color.black, 0.15f), 6);
            // Secondary button (rounded outline)
            secondaryButton = UiTheme.Style(GUI.skin.button, 13, text); secondaryButton.alignment = TextAnchor.MiddleCenter;
            // The secondary button reuses the primary button's padding, margin and border so the
            // two sit at the same height side by side.
            secondaryButton.padding = primaryButton.padding; secondaryButton.margin = primaryButton.margin; secondaryButton.border = primaryButton.border;
            secondaryButton.normal.background = secondaryButton.onNormal.background = secondaryButton.focused.background = UiTheme.Rounded(clear, 6, UiTheme.Line);
            secondaryButton.hover.background = UiTheme.Rounded(UiTheme.SurfaceHover, 6, UiTheme.Line);
            secondaryButton.active.background = UiTheme.Rounded(UiTheme.SurfaceActive, 6, UiTheme.Line);
            // Flat horizontal menu item (label left) + hover highlight
            button = new GUIStyle(secondaryButton) { alignment = TextAnchor.MiddleLeft };
            row = new GUIStyle(button);
            // Clearing these backgrounds leaves rows flat, with only the hover state drawing a
            // fill.
            row.normal.background = row.focused.background = row.onNormal.background = null;
            row.hover.background = UiTheme.Rounded(UiTheme.SurfaceHover, 6); // Hover
            // Selected item
            selected = new GUIStyle(rowLabelOn);
            selected.normal.background = UiTheme.Rounded(UiTheme.Surface, 6);
            // Persistent top Navigation bar selector
            tabOff = new GUIStyle(row) { alignment = TextAnchor.MiddleCenter };
            tabOn = new GUIStyle(tabOff);
            // Hover is given the same accent fill and white text as normal, so the selected tab
            // does not change when the pointer is over it.
            tabOn.normal.background = tabOn.hover.background = UiTheme.Rounded(UiTheme.Accent, 6);
            tabOn.normal.textColor = tabOn.hover.textColor = UiTheme.C(Color.white);
            tabGroup = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 0, 0), border = new RectOffset(7, 7, 7, 7) };
            tabGroup.normal.background = UiTheme.Rounded(UiTheme.Surface, 7);
            // Copied after every primaryButton background has been set, so the menu button looks
            // identical to it.
            menuButton = new GUIStyle(primaryButton);
            menuLabel = UiTheme.Style(GUI.skin.label, 13, UiTheme.ButtonText, FontStyle.Bold); menuLabel.alignment = TextAnchor.MiddleLeft;
            menuKey = UiTheme.Style(GUI.skin.label, 11, UiTheme.ButtonText, FontStyle.Bold); menuKey.alignment = TextAnchor.MiddleCenter;
            menuKey.padding = new RectOffset(0, 0, 0, 0);
            accent = UiTheme.Rounded(UiTheme.Accent, 2);
            meterBg = UiTheme.Rounded(UiTheme.SurfaceActive, 2);
            windowStyle = new GUIStyle { padding = new RectOffset(0, 0, 0, 0) };
            contentPad = new GUIStyle { padding = new RectOffset(6, 12, 2, 16) };
            winTitle = UiTheme.Style(GUI.skin.label, 14, UiTheme.Text, FontStyle.Bold);
            winTitle.alignment = TextAnchor.MiddleLeft;
            closeButton = UiTheme.Style(GUI.skin.label, 14, dim);
            closeButton.alignment = TextAnchor.MiddleCenter;
            closeButton.hover.background = UiTheme.Rounded(UiTheme.SurfaceHover, 6);
            closeButton.hover.textColor = UiTheme.C(text);
            toolbarStyle = new GUIStyle();
            toolbarLabel = UiTheme.Style(GUI.skin.label, 11, dim); toolbarLabel.alignment = TextAnchor.UpperCenter; toolbarLabel.clipping = TextClipping.Overflow;
            toolbarLabelOn = UiTheme.Style(GUI.skin.label, 11, text, FontStyle.Bold); toolbarLabelOn.alignment = TextAnchor.UpperCenter; toolbarLabelOn.clipping = TextClipping.Overflow;
            tooltipStyle = UiTheme.Style(GUI.skin.label, 12, UiTheme.Text); tooltipStyle.alignment = TextAnchor.MiddleCenter;
            tooltipStyle.wordWrap = true; tooltipStyle.padding = new RectOffset(10, 10, 4, 4);
            tooltipStyle.border = new RectOffset(7, 7, 7, 7);
            tooltipStyle.normal.background = UiTheme.Rounded(UiTheme.Surface, 6, UiTheme.Line);
            gripStyle = UiTheme.Style(GUI.skin.label, 11, UiTheme.Faint);
            gripStyle.alignment = TextAnchor.LowerRight;
            statusStyle = UiTheme.Style(GUI.skin.label, 12, UiTheme.Dim);
            statusStyle.alignment = TextAnchor.MiddleLeft;
            field = UiTheme.Style(GUI.skin.textField, 13, text);
            field.padding = new RectOffset(10, 10, 7, 7);
            field.margin = new RectOffset(4, 4, 4, 4);
            field.border = new RectOffset(7, 7, 7, 7);
            field.normal.background = field.hover.background = UiTheme.Rounded(UiTheme.Field, 6, UiTheme.Line);
            field.focused.background = UiTheme.Rounded(UiTheme.Field, 6, UiTheme.Accent);
            field.normal.textColor = field.hover.textColor = field.focused.textColor = UiTheme.C(UiTheme.FieldText);
            fieldCompact = new GUIStyle(field) { padding = new RectOffset(8, 8, 3, 3), margin = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
            // Selection accents
            GUI.skin.settings.cursorColor = UiTheme.C(UiTheme.Accent);
            var selection = UiTheme.Accent;
            // Color is a struct, so setting alpha on this local copy leaves UiTheme.Accent itself
            // unchanged.
            selection.a = 0.35f;
            GUI.skin.settings.selectionColor = UiTheme.C(selection);
            // Rounded, thin slider (Unity's native form, scaled down).
            sliderHit = new GUIStyle { fixedWidth = 18f, fixedHeight = 18f }; // drag hit-target height
            sliderTrack = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 4f, margin = new RectOffset(6, 6, 10, 10), border = new RectOffset(2, 2, 2, 2) };
            sliderTrack.normal.background = UiTheme.Rounded(UiTheme.SurfaceActive, 2);
            sliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            { fixedWidth = 14f, fixedHeight = 14f, margin = new RectOffset(0, 0, -5, 0), border = new RectOffset(7, 7, 7, 7) };
            sliderThumb.normal.background = UiTheme.Rounded(UiTheme.Accent, 7);
            scrollV = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = 6f, border = new RectOffset(3, 3, 3, 3), margin = new RectOffset(6, 2, 4, 4) }; // Slim thumb, clear of the content edge
            scrollV.normal.background = UiTheme.Rounded(clear, 3);
            scrollThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb) { fixedWidth = 6f, border = new RectOffset(3, 3, 3, 3) };
            scrollThumb.normal.background = UiTheme.Rounded(UiTheme.SurfaceActive, 3);
            // From here on GUI.skin itself is replaced. Every default vertical scrollbar becomes
            // the slim one, its arrow buttons are removed, and horizontal scrollbars are set to
            // GUIStyle.none.
            GUI.skin.verticalScrollbar = scrollV;
            GUI.skin.verticalScrollbarThumb = scrollThumb;
            GUI.skin.verticalScrollbarUpButton = GUIStyle.none;
            GUI.skin.verticalScrollbarDownButton = GUIStyle.none;
            GUI.skin.horizontalScrollbar = GUIStyle.none;
        }

        // ---------------- Tracking ----------------

        void TrackingWindow()
        {
            var s = app.settings;
            _ = app.hub;
            // Tabs returns the index of the chosen tab. Indexes 0 to 2 hand off to their own
            // sections and return, and any other value falls through to the motion and physics
            // controls below.
            int tab = Tabs("track", "Webcam", "Lip sync", "Headset", "Motion");
            if (tab == 0) { WebcamSection(); return; }
            if (tab == 1) { LipSyncSection(); return; }
            if (tab == 2) { HeadsetSection(); return; }

            Section("Motion");
            // These controls write straight into app.settings on every GUI pass. Nothing here
            // saves them; ApplyLook at the end pushes the current values to the avatar.
            s.mirror = ToggleRow("Mirror", s.mirror, "The avatar moves like your reflection.");
            s.smoothing = Slider("Smoothing", s.smoothing, 0f, 0.9f, "{0:0%}");

            Section("Physics");
            s.springStrength = Slider("Amount", s.springStrength, 0f, 1f, "{0:0%}");
            s.physicsStiffness = Slider("Stiffness", s.physicsStiffness, 0.3f, 2.5f, "{0:0.0}×");
            s.physicsBounce = Slider("Bounce", s.physicsBounce, 0f, 2f, "{0:0.0}×");
            // The reset puts all three physics values back to 1. Stiffness and bounce are shown as
            // multipliers by their "×" format.
            if (Button("Reset physics", false)) { s.springStrength = 1f; s.physicsStiffness = 1f; s.physicsBounce = 1f; }
            Hint("Physics moves hair, ears, tails and clothes. Lower the amount if they wobble too much.");
            app.ApplyLook();
        }

        void HeadsetSection()
        {
            var s = app.settings;
            var h = app.hub;
            Section("Connected");
            // Sources is read through Count and Values. When it is empty, this single line stands
            // in for the list.
            if (h.Sources.Count == 0) Status(Tone.Off, "Nothing connected");
            foreach (var source in h.Sources.Values)
                Status(source.Alive ? Tone.Ok : Tone.Off, source.name + (source.Alive ? "" : " (not sending)"));

            Hint("Use face tracking from a VR headset (Pico 4 Pro, Quest Pro…) or another tracking app instead of the webcam.");
            Section("Pico / Quest");
            Hint($"Run oscavmgr on this PC — it sends face tracking here by itself (port {s.vrchatOscPort}).");

            Section("Other tracking apps");
            Hint($"Apps that send VMC (VSeeFace, XR Animator, …) can send to this PC on port {s.vmcPort}.");

            Gap(Margin);
            if (Foldout("track.advanced", "Advanced", false))
            {
                // PortField returns true only when it produces a new port in its out value. The
                // new port is then written to settings and to the input listener, the listener
                // restarts on it, and the settings are saved.
                if (PortField("faceosc", "Headset face tracking port", s.vrchatOscPort, out int facePort))
                { s.vrchatOscPort = facePort; app.inputs.vrchatPort = facePort; app.inputs.Restart(); s.Save(); }
                if (PortField("vmc", "Tracking app (VMC) port", s.vmcPort, out int vmcPort))
                {
                    s.vmcPort = vmcPort; app.inputs.vmcPort = vmcPort; app.inputs.Restart(); s.Save();
                    // A VMC port change also reapplies webcam settings and restarts the webcam
                    // tracker when it is wanted, which a headset port change does not do.
                    app.ApplyWebcamSettings();
                    if (app.webcam.Wanted) app.webcam.Restart();
                }
                if (!string.IsNullOrEmpty(app.inputs.LastError)) Status(Tone.Error, app.inputs.LastError);
                Hint($"Received {app.inputs.VrcCount:N0} headset and {app.inputs.VmcCount:N0} app messages.");
                var w = app.webcam;
                // The && skips the foldout entirely while the log is empty. Skip keeps the last 10
                // lines: with 25 lines it skips 15, and with 4 it skips 0.
                if (w.Log.Count > 0 && Foldout("track.log", "Webcam tracker log", false))
                    foreach (var line in w.Log.Skip(Math.Max(0, w.Log.Count - 10))) Hint(line);
                if (Foldout("track.expr", $"Live expressions ({h.Expressions.Count})", false))
                    foreach (var kv in h.Expressions.OrderByDescending(k => k.Value).Take(16))
                        Meter(kv.Key, kv.Value, $"{kv.Value:0.00}");
            }
            app.ApplyLook();
        }

        // ---------------- specific tabs ----------------

        Tone WebcamTone(Tracking.WebcamTracker w)
        {
            // Tone rules: not wanted gives Off. Not running gives Busy while Status begins with
            // "Starting", otherwise Error. Running with Status exactly "Tracking" gives Ok, a
            // status beginning with "Calibrating" or "Starting" gives Busy, and anything else
            // gives Warn.
            if (!w.Wanted) return Tone.Off;
            if (!w.Running) return w.Status.StartsWith("Starting") ? Tone.Busy : Tone.Error;
            if (w.Status == "Tracking") return Tone.Ok;
            return w.Status.StartsWith("Calibrating") || w.Status.StartsWith("Starting") ? Tone.Busy : Tone.Warn;
        }

        void WebcamSection()
        {
            var s = app.settings;
            var w = app.webcam;
            Section("Webcam");
            // The explanation is shown only while webcam tracking is off.
            bool on = ToggleRow("Track me with the webcam", w.Wanted, w.Wanted ? null
                : "Moves the avatar's head, face, arms and fingers with yours.");
            // SetWebcam is called only when the toggle actually changes. The return below then
            // skips the rest of the tab whenever tracking is not wanted.
            if (on != w.Wanted) app.SetWebcam(on);
            if (!w.Wanted) return;

            Status(WebcamTone(w), w.Status);
            if (w.Running)
            {
                // The camera meter is the measured rate as a fraction of the configured rate, for
                // example 15 fps against a setting of 30 gives 0.5. Mathf.Max keeps the divisor at
                // least 1 if the setting is 0.
                Meter("Camera", w.Fps / Mathf.Max(1, s.webcamFps), $"{w.Fps:0} fps");
                Meter("Face found", w.FacePercent / 100f, $"{w.FacePercent:0}%");
                if (s.webcamHands) Meter("Hands found", w.HandsPercent / 100f, $"{w.HandsPercent:0}%");
                if (s.webcamBody) Meter("Body found", w.BodyPercent / 100f, $"{w.BodyPercent:0}%");
                if (Button("Recalibrate — look straight at the camera", true)) w.Recalibrate();
            }

            Section("Track");
            bool hands = ToggleRow("Hands and fingers", s.webcamHands, "Keep your hands where the camera sees them.");
            bool body = ToggleRow("Arms and shoulders", s.webcamBody, "Works best with your elbows in view.");
            // Both toggles are committed together. Any change saves settings, reapplies them and
            // restarts the tracker, because the tracked parts change what the tracker runs.
            if (hands != s.webcamHands || body != s.webcamBody) { s.webcamHands = hands; s.webcamBody = body; s.Save(); app.ApplyWebcamSettings(); w.Restart(); }

            Section("Camera");
            // An empty source and "pipewire" both count as automatic, and choosing Automatic
            // stores "pipewire".
            bool auto = string.IsNullOrEmpty(s.webcamSource) || s.webcamSource == "pipewire";
            if (ListRow("Automatic", auto, "first camera")) SetCam("pipewire");
            foreach (var c in cameras)
            {
                // Nodes that already start with "win:" are stored as they are, and all others get
                // a "pipewire:" prefix. The same string is compared with webcamSource to mark the
                // selected row.
                string src = c.node.StartsWith("win:") ? c.node : "pipewire:" + c.node;
                if (ListRow(c.description, s.webcamSource == src)) SetCam(src);
            }
            if (!VTuber.Native.Platform.IsWindows) Hint("The camera is shared through PipeWire, so OBS can show the same webcam at the same time.");

            Section("Head direction");
            string[] axes = { "yaw", "pitch", "roll" };
            // webcamInvert is a comma-separated list of axis names. Splitting with
            // RemoveEmptyEntries and collecting into a HashSet drops empty entries and duplicates.
            var inv = new HashSet<string>(s.webcamInvert.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            int hit = ChipGrid(new[] { "Flip turn", "Flip nod", "Flip tilt" }, ch => inv.Contains(axes[ch]), 3);
            // A negative hit means no chip was clicked. Remove returning false means the axis was
            // not flipped, so it is added. For example, "yaw" plus a click on Flip nod becomes the
            // set {yaw, pitch}, which is then joined, saved and applied, and the tracker restarts.
            if (hit >= 0) { if (!inv.Remove(axes[hit])) inv.Add(axes[hit]); s.webcamInvert = string.Join(",", inv); s.Save(); app.ApplyWebcamSettings(); w.Restart(); }
            Hint("If turning, nodding or tilting your head moves the avatar the wrong way, flip it.");
        }

        void LipSyncSection()
        {
            var s = app.settings;
            var ls = app.lipSync;
            Section("Lip sync");
            s.lipSync = ToggleRow("Move the mouth when I talk", s.lipSync, s.lipSync ? null
                : "The mouth follows the vowels you say, using the avatar's own mouth shapes.");
            // Disabling the GUI greys out the meter and sliders while lip sync is off. It is
            // switched back on before the hint so that later controls stay usable.
            GUI.enabled = s.lipSync;
            Meter("Mouth", ls.Level, $"{ls.RawDb:0} dB · {ls.Vowel}");
            s.micGainDb = Slider("Mic boost", s.micGainDb, 0f, 40f, "+{0:0} dB");
            s.micGateDb = Slider("Ignore below", s.micGateDb, -80f, -10f, "{0:0} dB");
            GUI.enabled = true;
            Hint("If the mouth moves while you're quiet, raise \"Ignore below\". If it barely moves, add mic boost.");

            Section("Microphone");
            // An empty micTarget stands for the system default microphone.
            if (ListRow("System default", string.IsNullOrEmpty(s.micTarget))) SetMic("");
            foreach (var m in mics) if (ListRow(m.description, s.micTarget == m.name)) SetMic(m.name);
            if (!string.IsNullOrEmpty(ls.Error)) Status(Tone.Error, ls.Error);
            app.ApplyLook();
        }

        void SetMic(string name)
        { app.settings.micTarget = name; app.lipSync.micTarget = name; app.lipSync.Restart(); app.settings.Save(); }
        void SetCam(string src)
        { app.settings.webcamSource = src; app.settings.Save(); app.ApplyWebcamSettings(); if (app.webcam.Wanted) app.webcam.Restart(); }

        // ---------------- layout helpers ----------------
        static Color ToneColor(Tone t)
        {
            // Ok, Warn and Error each have a darker variant on light themes and a brighter one on
            // dark themes. Busy uses the accent colour, and Off or any other value uses the faint
            // text colour.
            bool light = UiTheme.IsLight;
            switch (t)
            {
                case Tone.Ok: return light ? new Color32(26, 127, 55, 255) : new Color32(63, 185, 80, 255);
                case Tone.Busy: return UiTheme.Accent;
                case Tone.Warn: return light ? new Color32(176, 106, 0, 255) : new Color32(210, 153, 34, 255);
                case Tone.Error: return light ? new Color32(207, 34, 46, 255) : new Color32(248, 81, 73, 255);
                default: return UiTheme.Faint;
            }
        }

        /// <summary>
        /// True only during the Repaint event, not during Layout or input events.
        /// </summary>
        static bool Repaint => UnityEngine.Event.current.type == EventType.Repaint;

        // ---------------- text fitting + hover tooltip ----------------

        /// <summary>The text truncated with "…" so it fits `width` in this style (memoised — CalcSize allocs).</summary>
        string Fit(string text, GUIStyle style, float width)
        {
            // A null text returns "" and an empty text returns itself, before any measuring or
            // caching happens.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Width is rounded to whole pixels in the cache key, so sub-pixel changes in a width
            // reuse the same entry.
            var key = (text, style, Mathf.RoundToInt(width));
            if (fitCache.TryGetValue(key, out var cached)) return cached;
            string fit;
            if (style.CalcSize(new GUIContent(text)).x <= width) fit = text;
            else
            {
                // This binary search finds the longest prefix length lo whose trimmed text plus
                // "…" fits. Rounding mid up ensures lo always moves and the loop ends; for length
                // 10 the first probe is 5, then 8 or 2. Each step calls CalcSize once.
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (style.CalcSize(new GUIContent(text.Substring(0, mid).TrimEnd() + "…")).x <= width) lo = mid; else hi = mid - 1;
                }
                // When not even one character plus the ellipsis fits, the result is just "…".
                fit = lo > 0 ? text.Substring(0, lo).TrimEnd() + "…" : "…";
            }
            // Once the cache grows past 4000 entries it is emptied completely rather than trimmed.
            if (fitCache.Count > 4000) fitCache.Clear();
            return fitCache[key] = fit;
        }

        /// <summary>Draw a single-line label, ellipsised to fit. A truncated one shows its full text as a hover tooltip.</summary>
        void FitLabel(Rect r, string text, GUIStyle style)
        {
            string shown = Fit(text, style, r.width);
            GUI.Label(r, shown, style);
            // A tooltip is requested only when the label was truncated and the pointer is inside
            // its rectangle.
            if (shown != text && r.Contains(UnityEngine.Event.current.mousePosition)) HoverTip(text);
        }

        /// <summary>
        /// The point is stored in screen coordinates, so DrawHoverTip can place the tip without the
        /// current GUI group offsets.
        /// </summary>
        void HoverTip(string text) { hoverTipNext = text; hoverTipAt = GUIUtility.GUIToScreenPoint(UnityEngine.Event.current.mousePosition); }

        /// <summary>A floating tooltip window at the latest hover point (brought to the front, so always on top).</summary>
        void DrawHoverTip()
        {
            // Pending text is promoted only on a Layout event, and hoverTipNext is cleared at the
            // same moment. A tip therefore stays visible only while some control keeps calling
            // HoverTip, and it disappears one Layout after that stops.
            if (UnityEngine.Event.current.type == EventType.Layout) { hoverTip = hoverTipNext; hoverTipNext = null; }
            // The tip is hidden while the left mouse button is held, for example during a drag.
            if (string.IsNullOrEmpty(hoverTip) || Input.GetMouseButton(0)) return;
            var c = new GUIContent(hoverTip);
            // Width is the text's natural width, capped at 420, and height is at least 28.
            float maxW = 420f, w = Mathf.Min(tooltipStyle.CalcSize(c).x, maxW);
            float h = Mathf.Max(28f, tooltipStyle.CalcHeight(c, w));
            // The tip sits 14 pixels right of and 18 pixels below the pointer, and is clamped to
            // stay 8 pixels from the side edges. If it would pass within 8 pixels of the bottom,
            // it flips above the pointer: with a screen height of 1080, a pointer at y 1060 and h
            // 28, yMax would be 1106, so y becomes 1060 − 28 − 8 = 1024.
            var rect = new Rect(hoverTipAt.x + 14f, hoverTipAt.y + 18f, w, h);
            rect.x = Mathf.Clamp(rect.x, 8f, Screen.width - w - 8f);
            if (rect.yMax > Screen.height - 8) rect.y = hoverTipAt.y - h - 8f;
            // The same fixed window id is used here and in BringWindowToFront, so the front window
            // is the tip just drawn.
            GUI.Window(99001, rect, _ => GUI.Label(new Rect(0, 0, rect.width, rect.height), hoverTip, tooltipStyle), GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(99001);
        }

        /// <summary>
        /// Both helpers draw with UiTheme.DrawRounded and default to a 5-pixel corner radius.
        /// Outline differs only by passing a line colour as well.
        /// </summary>
        static void Fill(Rect r, Color c, int radius = 5) => UiTheme.DrawRounded(r, c, radius);
        static void Outline(Rect r, Color fill, Color line, int radius = 5) => UiTheme.DrawRounded(r, fill, radius, line);
    }
}
