/*
 * Draws the service panels (stream output, VRChat OSC, AudioLink, local web requests), the startup
 * and update dialogs, and the automation list with its node inspector, all as IMGUI code that runs
 * on every GUI pass. Each panel reads app.settings and draws rows. When a row returns a value that
 * differs from the stored one, the panel writes it back, calls the matching app or service method
 * so the running feature follows, and saves. Dialogs draws at most one modal per pass, in priority
 * order. Modal sizes each window from the height its body reported on the previous pass, which it
 * keeps in modalH.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Graph;
using VTuber.Integrations;
using VTuber.Native;

namespace VTuber.App
{
    /// <summary>
    /// The application UI, drawn with IMGUI and arranged as named sections.
    /// </summary>
    public partial class AppUI : MonoBehaviour
    {
        // ───────────────────── Sections ─────────────────────

        void ObsBlock()
        {
            var s = app.settings;
            var obs = app.obs;
            var anyRig = app.rigs.Exists(r => r.output.Connected);
            // The header turns green when any rig's output is connected. When ServiceHeader
            // returns false the section is collapsed and the method returns without drawing rows
            // or calling EndService.
            if (!ServiceHeader("svc.obs", "OBS", anyRig ? Tone.Ok : Tone.Off, anyRig ? "Showing your avatar" : "Not showing it yet", !anyRig)) return;
            GUILayout.Label("Picture", propLabel);
            // Each rig gets its own status group. The camera name is shown only when there is more
            // than one rig, and the first rig in the list is tagged as the main camera.
            foreach (var rig in app.rigs)
            {
                var cam = rig.def; var output = rig.output;
                if (app.rigs.Count > 1) GUILayout.Label(cam.name + (rig == app.rigs[0] ? "  · main camera" : ""), small);
                if (!string.IsNullOrEmpty(output.Error)) Status(Tone.Error, output.Error);
                // On Windows only Spout is reported, and a null SpoutName means this rig has no
                // Spout sender.
                if (Platform.IsWindows)
                {
                    if (output.SpoutName != null) Status(Tone.Ok, $"Spout2: Sources ▸ + ▸ Spout2 Capture ▸ \"{output.SpoutName}\" · {cam.width}×{cam.height}");
                    else Status(Tone.Off, "Not sent anywhere (preview only)");
                }
                else
                {
                    // outputs is a flag set, and each enabled target prints its own line. For
                    // example, Webcam|VirtualCamera gives two lines, and a value of zero gives
                    // only the preview-only line below.
                    if ((cam.outputs & VTuber.Output.OutputTargets.Webcam) != 0) Status(output.CameraConnected ? Tone.Ok : Tone.Off, output.CameraConnected ? "In OBS (Video Capture Device)" : $"Sources ▸ + ▸ Video Capture Device (PipeWire) ▸ \"{cam.name}\"");
                    if ((cam.outputs & VTuber.Output.OutputTargets.Stream) != 0) Status(output.StreamConnected ? Tone.Ok : Tone.Off, output.StreamConnected ? $"In OBS (PipeWire Video) · {cam.width}×{cam.height}" : $"Or with the PipeWire Video plugin: PipeWire Video ▸ \"{cam.name} (Spout)\"");
                    if ((cam.outputs & VTuber.Output.OutputTargets.VirtualCamera) != 0) Status(output.HasVcam ? Tone.Ok : Tone.Error, output.HasVcam ? $"Virtual webcam: on ({output.VcamDevice})" : $"Virtual webcam: {output.VcamError ?? "off"}");
                    if (cam.outputs == 0) Status(Tone.Off, "Not sent anywhere (preview only)");
                }
            }
            if (Platform.IsWindows) Hint("Spout2 Capture needs the OBS Spout2 plugin (github.com/Off-World-Live/obs-spout2-plugin). Hide the interface with Tab while you're live.");
            else Hint("Game Capture works too: in OBS add Game Capture (Vulkan), pick VoidTuber and tick Allow Transparency. Hide the interface with Tab while you're live — the background is transparent then.");
            // Selecting scenes has its own page — jump to it.
            if (Button("Camera settings", false)) { tabs["scene"] = 0; OpenWindow(wins.Find(w => w.key == "scene")); }

            GUILayout.Label("Sound", propLabel);
            // Off Windows, the sound reaches the capture source only if musicBus got its own
            // stream (Separate). Otherwise an error line explains that it plays through the
            // speakers.
            if (Platform.IsWindows) Status(Tone.Ok, "Sources ▸ + ▸ Application Audio Capture ▸ the VoidTuber window");
            else Status(app.musicBus.Separate ? Tone.Ok : Tone.Error, app.musicBus.Separate ? "Sources ▸ + ▸ Application Audio Capture (PipeWire) ▸ \"VoidTuber\"" : "Couldn't create the app's sound stream — it plays through your speakers as usual");
            Hint("Dance music, the soundboard and prop sounds all come through it.");

            GUILayout.Label("Remote control", propLabel);
            // ToggleRow returns the toggle's state after this pass, so a difference from the
            // stored value means the user clicked it just now.
            var on = ToggleRow("Let redeems control OBS", s.obsEnabled, "Switch scenes and show or hide sources from Redeems.");
            if (on != s.obsEnabled)
            {
                // The new value is saved, then the client is connected or disconnected at once so
                // it matches the setting.
                s.obsEnabled = on; s.Save();
                if (on) obs.Connect(); else obs.Disconnect();
            }
            if (s.obsEnabled)
            {
                // When not connected, the client's own Status text is shown in place of the scene
                // summary.
                Status(obs.Connected ? Tone.Ok : Tone.Error,
                    obs.Connected ? $"Connected · scene \"{obs.CurrentScene}\" · {obs.Scenes.Count} scenes" : obs.Status);
                if (!obs.Connected) Hint("Turn on OBS ▸ Tools ▸ WebSocket Server Settings ▸ Enable. The port and password are read from OBS automatically.");
            }
            EndService();
        }

        void VrchatBlock()
        {
            var s = app.settings;
            var t = app.vrcTrackers;

            // Counts how many of the five VRChat options are on. For example, mirror and receive
            // on gives 2 and the header reads "2 features on"; exactly one reads "1 feature on".
            int on = new[] { s.vrcMirrorParams, s.vrcPuppet, s.vrcVoiceMix, s.vrcReceive, s.vrcTrackers }.Count(b => b);
            if (!ServiceHeader("svc.vrchat", "VRChat", on > 0 ? Tone.Ok : Tone.Off, on > 0 ? $"{on} feature{(on == 1 ? "" : "s")} on" : "Off")) return;

            Hint("Turn on OSC in VRChat: Action Menu ▸ Options ▸ OSC ▸ Enabled.");

            var mirror = ToggleRow("Send toggles & emotes to VRChat", s.vrcMirrorParams,
                "Flipping a toggle or playing an emote here does the same on your VRChat avatar.");
            // Every VRChat option change calls ApplyTrackers so the running trackers use the new
            // settings, then saves.
            if (mirror != s.vrcMirrorParams) { s.vrcMirrorParams = mirror; app.ApplyTrackers(); s.Save(); }
            if (s.vrcMirrorParams && t.ParamsSent > 0)
                Status(Tone.Ok, $"Last sent: {t.LastParam}  ({t.ParamsSent:N0})");

            var recv = ToggleRow("Copy toggles & emotes from VRChat", s.vrcReceive,
                "What you trigger in VRChat happens here too.");
            if (recv != s.vrcReceive) { s.vrcReceive = recv; app.ApplyTrackers(); s.Save(); }
            if (s.vrcReceive)
                Status(t.Received > 0 ? Tone.Ok : Tone.Off, t.ReceiveStatus + (t.Received > 0 ? $"  ({t.Received:N0})" : ""));

            var puppet = ToggleRow("Copy my movement to VRChat", s.vrcPuppet,
                "Your VRChat avatar moves like the one here — dances, emotes, tracking. The avatar needs the VTL Puppet add-on (uploaded).");
            // The sub-toggle is drawn only while puppeting is on; otherwise puppetOnly keeps the
            // stored "only while animating" option, so switching puppeting on again keeps it.
            var puppetOnly = s.vrcPuppet ? ToggleRow("    Only while a dance or emote plays", s.vrcPuppetOnlyAnimating, null) : s.vrcPuppetOnlyAnimating;
            // A save happens when the main toggle flips, or when the sub-toggle changed while
            // puppeting is on. Both fields are written together in either case.
            if (puppet != s.vrcPuppet || (s.vrcPuppet && puppetOnly != s.vrcPuppetOnlyAnimating))
            { s.vrcPuppet = puppet; s.vrcPuppetOnlyAnimating = puppetOnly; app.ApplyTrackers(); s.Save(); }
            if (s.vrcPuppet) Status(Tone.Ok, t.PuppetStatus);
            // The name-map hint matters only to the sending features, so it is hidden when both
            // puppeting and mirroring are off.
            if (!string.IsNullOrEmpty(t.NameMapStatus) && (s.vrcPuppet || s.vrcMirrorParams)) Hint(t.NameMapStatus);

            // On Windows no toggle is drawn, so voiceMix equals the stored value and nothing
            // changes. The level controls below are hidden there as well.
            var voiceMix = Platform.IsWindows ? s.vrcVoiceMix : ToggleRow("Dance music through my mic", s.vrcVoiceMix,
                "Mixes this app's sound into the mic VRChat hears, so everyone hears the music from your avatar.");
            if (voiceMix != s.vrcVoiceMix) { s.vrcVoiceMix = voiceMix; app.ApplyTrackers(); s.Save(); }
            if (s.vrcVoiceMix && !Platform.IsWindows)
            {
                // The range is 0 to 1.5, shown as a percentage; for example, 1.2 displays as
                // "120%".
                var vol = Slider("Music level", s.vrcMusicVolume, 0f, 1.5f, "{0:0%}");
                // The 0.001 tolerance keeps tiny float differences from re-applying. The level is
                // applied live while dragging.
                if (Mathf.Abs(vol - s.vrcMusicVolume) > 0.001f) { s.vrcMusicVolume = vol; app.ApplyTrackers(); }
                // Saving waits until no control is held (hotControl 0, the mouse released).
                // savedMusicVolume remembers the last saved value, so one drag writes the settings
                // once.
                if (GUIUtility.hotControl == 0 && s.vrcMusicVolume != savedMusicVolume)
                { savedMusicVolume = s.vrcMusicVolume; s.Save(); }
                Status(Tone.Ok, app.voiceMix.Status);
                Hint("Turn off Noise Suppression in VRChat ▸ Settings ▸ Audio, or it removes the music.");
            }

            var trackers = ToggleRow("Dance with my VR body", s.vrcTrackers,
                "VR only: hips, chest, feet, knees and elbows follow dances here. In VRChat also turn on OSC Trackers and calibrate full body.");
            // This works like the puppet sub-toggle: switching trackers on from off keeps "only
            // while animating" as it was stored.
            var trackerOnly = s.vrcTrackers ? ToggleRow("    Only while a dance or emote plays", s.vrcTrackersOnlyAnimating, null) : s.vrcTrackersOnlyAnimating;
            if (trackers != s.vrcTrackers || (s.vrcTrackers && trackerOnly != s.vrcTrackersOnlyAnimating))
            { s.vrcTrackers = trackers; s.vrcTrackersOnlyAnimating = trackerOnly; app.ApplyTrackers(); s.Save(); }
            if (s.vrcTrackers) Status(Tone.Ok, t.Status);

            // Warns when a sending feature is on and the send port equals the port the app listens
            // on for face tracking.
            if ((s.vrcMirrorParams || s.vrcTrackers) && s.vrcTrackersPort == s.vrchatOscPort)
                Status(Tone.Warn, $"This app also listens on port {s.vrchatOscPort} for face tracking, which VRChat needs. Move the app's Face OSC input (Tracking ▸ Advanced) to another port, e.g. 9010, and point oscavmgr there.");

            if (Foldout("vrchat.ports", "Advanced", false))
            {
                // PortField returns true only when a new port was entered, and hands it back
                // through the out parameter.
                if (PortField("vrcsend", "Send to VRChat on", s.vrcTrackersPort, out var sendPort)) { s.vrcTrackersPort = sendPort; app.ApplyTrackers(); s.Save(); }
                if (PortField("vrcrecv", "Listen to VRChat on", s.vrcReceivePort, out var receivePort)) { s.vrcReceivePort = receivePort; app.ApplyTrackers(); s.Save(); }
            }
            EndService();
        }

        void AudioLinkBlock()
        {
            var s = app.settings;
            var al = app.audioLink;
            // Green only when AudioLink is enabled and hearing sound. When enabled but silent, the
            // header shows the component's Status text.
            if (!ServiceHeader("svc.audiolink", "AudioLink",
                s.audioLinkEnabled ? (al.Hearing ? Tone.Ok : Tone.Off) : Tone.Off,
                s.audioLinkEnabled ? (al.Hearing ? "Hearing sound" : al.Status) : "Off")) return;

            Hint("Avatars made for AudioLink (Poiyomi and other shaders) glow, pulse and move to the music, like in a VRChat world with AudioLink.");
            var on = ToggleRow("AudioLink", s.audioLinkEnabled);
            if (on != s.audioLinkEnabled) { s.audioLinkEnabled = on; app.ApplyAudioLink(); s.Save(); }

            // When disabled, the section is closed here and the remaining controls stay hidden.
            if (!s.audioLinkEnabled) { EndService(); return; }

            Meter("Sound", al.Level, al.Status);

            GUILayout.Label("Listen to", propLabel);
            // The source is stored as a string. "apps" maps to segment 1; any other value,
            // including "pc", maps to 0.
            int src = s.audioLinkSource == "apps" ? 1 : 0;
            var seg = Segmented(new[] { "Everything on this PC", "Chosen programs" }, src);
            if (seg != src) { s.audioLinkSource = seg == 1 ? "apps" : "pc"; app.ApplyAudioLink(); s.Save(); }

            if (seg == 1)
            {
                // The program list is polled at most every 2 seconds of unscaled time rather than
                // on every GUI pass. audioAppsAt holds the earliest time of the next poll.
                if (Time.unscaledTime > audioAppsAt)
                {
                    audioAppsAt = Time.unscaledTime + 2f;
                    audioApps = Vtpw.ListAudioApps();
                }
                // Show what's playing now plus what's already chosen (so a ticked app stays visible
                // even while its music is paused), without this app's own music streams.
                var names = audioApps.Select(a => a.app)
                    .Concat(s.audioLinkApps)
                    .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith("VoidTuber AudioLink"))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
                // The list can be empty only when nothing is playing and nothing has been chosen
                // yet.
                if (names.Count == 0) Hint("No program is playing sound right now. Start the music, then pick it here.");
                foreach (var n in names)
                {
                    // Matching is case-insensitive throughout, so "Music" and "music" count as the
                    // same program, matching the Distinct above.
                    bool chosen = s.audioLinkApps.Any(x => string.Equals(x, n, System.StringComparison.OrdinalIgnoreCase));
                    bool playing = audioApps.Any(a => string.Equals(a.app, n, System.StringComparison.OrdinalIgnoreCase));
                    var label = n == "VoidTuber" ? n + " (dance music, sounds)" : n;
                    bool ticked = ToggleRow(label, chosen, playing ? null : "not playing right now");
                    if (ticked != chosen)
                    {
                        // A tick stores the name as spelled in the list. Unticking removes every
                        // case variant, so no stale duplicate stays selected.
                        if (ticked) s.audioLinkApps.Add(n);
                        else s.audioLinkApps.RemoveAll(x => string.Equals(x, n, System.StringComparison.OrdinalIgnoreCase));
                        app.ApplyAudioLink(); s.Save();
                    }
                }
            }

            // Boost ranges from 0.25 to 4 and shows one decimal, such as "1.5×". The value goes
            // straight to the AudioLink component while dragging.
            var gain = Slider("Boost", s.audioLinkGain, 0.25f, 4f, "{0:0.0}×");
            if (!Mathf.Approximately(gain, s.audioLinkGain)) { s.audioLinkGain = gain; app.audioLink.gain = gain; gainDirty = true; }
            // As with the music level, the save is deferred through gainDirty until the mouse is
            // released.
            if (gainDirty && GUIUtility.hotControl == 0) { gainDirty = false; s.Save(); }
            Hint("AudioLink evens out loud and quiet music by itself; use Boost only if the avatar barely reacts.");
            EndService();
        }

        void WebApiBlock()
        {
            var s = app.settings;
            var api = app.webApi;
            // Green with the port number when enabled and without an error; "Error" when the API
            // reports one.
            if (!ServiceHeader("svc.webapi", "Stream Deck & scripts",
                s.webApiEnabled ? (api.Error == null ? Tone.Ok : Tone.Error) : Tone.Off,
                s.webApiEnabled ? (api.Error == null ? $"Port {s.webApiPort}" : "Error") : "Off")) return;

            var on = ToggleRow("Allow local web requests", s.webApiEnabled,
                "Run your automations from a Stream Deck, a keyboard shortcut or a script (\"Called trigger\").");
            // The new state is saved and also passed to the web API object's enabled flag.
            if (on != s.webApiEnabled) { s.webApiEnabled = on; s.Save(); api.enabled = on; }

            if (s.webApiEnabled)
            {
                if (api.Error != null) Status(Tone.Error, api.Error);
                Hint("Example:");
                // A text field is used so the example can be selected and copied. Its return value
                // is discarded, so any edit is undone on the next pass.
                GUILayout.TextField($"curl localhost:{s.webApiPort}/trigger/my-trigger?user=Me", field);
            }
            EndService();
        }

        /// <summary>
        /// True for a test build, whose version carries a suffix such as "-alpha".
        /// </summary>
        static bool IsPrerelease => Product.Version.Contains("-");

        // ───────────────────── Dialogs ─────────────────────

        /// <summary>Shows the first dialog that applies, one at a time.</summary>
        void Dialogs()
        {
            // The checks run in priority order, and each one that draws a dialog returns, so at
            // most one modal is shown per pass.
            var s = app.settings;
            // The first thing anyone sees: this build isn't a finished release.
            if (IsPrerelease && s.alphaAckVersion != Product.Version) { Modal(4101, 520, AlphaDialog); return; }
            // Refresh the desktop entry once per launch, in case the file moved.
            if (!desktopChecked) { desktopChecked = true; DesktopIntegration.Refresh(); }
            // The collaboration prompt appears while the session waits for the user to agree to
            // send.
            if (app.collab && app.collab.state == Collab.CollabSession.State.AskingToSend)
            { Modal(4105, 500, CollabSendDialog); return; }
            // Dismissing sets pipewireDialogHidden rather than a saved setting.
            if (!pipewireDialogHidden && !DesktopIntegration.PipeWireRunning()) { Modal(4103, 480, PipeWireDialog); return; }
            // Asked only once: both answers in MenuDialog save menuEntryAsked.
            if (DesktopIntegration.Available && !DesktopIntegration.Installed && !s.menuEntryAsked)
            { Modal(4104, 460, MenuDialog); return; }
            var u = app.updater;
            // Unity's own null test also treats a destroyed updater as absent.
            if (u && !updateDialogHidden
                && (u.state == Updater.State.Available || u.state == Updater.State.Downloading
                    || u.state == Updater.State.Installing || u.state == Updater.State.Ready))
            { Modal(4102, 480, UpdateDialog); return; }
        }

        /// <summary>Dims the screen and draws a centred dialog; the body returns the height it used.</summary>
        void Modal(int id, float width, System.Func<float, float> body)
        {
            // Uses a copy of the backdrop colour at 55% alpha to dim the whole screen behind the
            // dialog.
            var dim = UiTheme.Backdrop;
            dim.a = 0.55f;
            UiTheme.FillRect(new Rect(0, 0, Screen.width, Screen.height), dim);
            // The dialog width is capped so at least 16 px of screen shows on each side.
            float w = Mathf.Min(width, Screen.width - 32);
            // The height comes from the body's result on the previous pass, with 160 as the
            // minimum. A dialog whose content grows takes one pass to resize.
            float h = Mathf.Max(160, modalH);
            var r = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            // The dialog's rectangle is added to uiRects along with the other drawn UI areas.
            uiRects.Add(r);
            UiTheme.DrawShadow(r, 1);
            // Drawing inside the window uses window-local coordinates, which is why the background
            // starts at 0,0.
            GUI.ModalWindow(id, r, _ =>
            {
                UiTheme.DrawRounded(new Rect(0, 0, w, h), UiTheme.Window, 12);
                // The body's returned height is stored for the next pass's sizing.
                modalH = body(w);
            }, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Draws a dialog's title and text and returns where the buttons go.</summary>
        float DialogText(float w, string title, string text)
        {
            GUI.Label(new Rect(28, 24, w - 56, 28), title, bigTitle);
            // The text's height is measured at the wrapped width, so long text pushes the buttons
            // down.
            float h = small.CalcHeight(new GUIContent(text), w - 56);
            GUI.Label(new Rect(28, 58, w - 56, h), text, small);
            // Returns the y position for the buttons, 20 px below the text. For example, text 40
            // px tall gives 58 + 40 + 20 = 118.
            return 58 + h + 20;
        }

        /// <summary>Anyone who opens this build should know it's a test release. Shown once per version,
        /// so the next alpha asks again. The log path is named because bug reports are how this app improves.</summary>
        float AlphaDialog(float w)
        {
            // The log path shown depends on the platform.
            float y = DialogText(w, $"This is an alpha version",
                $"VoidTuber {Product.Version} is an early test version. Expect bugs: things can break, look wrong, or crash.\n\nIf something goes wrong, tell Galvadex what you were doing right before it happened. The app's log is at {(Product.IsWindows ? "%USERPROFILE%\\AppData\\LocalLow\\galvadex\\VoidTuber\\Player.log." : "~/.config/unity3d/galvadex/VoidTuber/Player.log.")}");
            // Storing the current version stops Dialogs from showing this dialog until the version
            // string changes.
            if (GUI.Button(new Rect(28, y, w - 56, RowH), "I understand", primaryButton))
            { app.settings.alphaAckVersion = Product.Version; app.settings.Save(); }
            return y + RowH + 24;
        }

        float PipeWireDialog(float w)
        {
            float y = DialogText(w, "PipeWire isn't running",
                "VoidTuber sends your avatar to OBS and reads your webcam through PipeWire, the sound and video service most Linux desktops use. Start it (or log out and back in), then restart this app. Without it the app opens, but OBS and webcam tracking won't work.");
            // The dismissal lasts only while pipewireDialogHidden stays set.
            if (GUI.Button(new Rect(28, y, w - 56, RowH), "OK", primaryButton)) pipewireDialogHidden = true;
            return y + RowH + 24;
        }

        float MenuDialog(float w)
        {
            float y = DialogText(w, "Add to your app menu?", "Puts VoidTuber in your application menu so you can start it like any other app. If you move the file later, the menu entry follows it. You can change this in Settings.");
            // Splits the row between the 28 px margins into two buttons with an 8 px gap. For
            // example, w = 460 gives (460 - 64) / 2 = 198 px each.
            float half = (w - 56 - 8) / 2;
            // Installing also records that the question was asked, so it is not repeated.
            if (GUI.Button(new Rect(28, y, half, RowH), "Add", primaryButton))
            { DesktopIntegration.Install(); app.settings.menuEntryAsked = true; app.settings.Save(); Toast("Added to your app menu"); }
            if (GUI.Button(new Rect(28 + half + 8, y, half, RowH), "Not now", secondaryButton))
            { app.settings.menuEntryAsked = true; app.settings.Save(); }
            return y + RowH + 24;
        }

        float UpdateDialog(float w)
        {
            var u = app.updater; var m = u.Latest;
            // Release notes longer than 700 characters are cut to 700 and end with an ellipsis.
            // Missing notes become an empty string, which omits the "What's new" part.
            var notes = m != null && !string.IsNullOrEmpty(m.notes)
                ? (m.notes.Length > 700 ? m.notes.Substring(0, 700) + "…" : m.notes) : "";
            float half = (w - 56 - 8) / 2;
            switch (u.state)
            {
                case Updater.State.Available:
                {
                    float y = DialogText(w, "Update available: " + m.version, $"You have {Product.Version}." + (notes.Length > 0 ? "\n\nWhat's new:\n" + notes : ""));
                    // Starting the download moves the updater out of Available, and the next pass
                    // shows the progress layout.
                    if (GUI.Button(new Rect(28, y, half, RowH), "Install update", primaryButton)) u.DownloadAndInstall();
                    if (GUI.Button(new Rect(28 + half + 8, y, half, RowH), "Later", secondaryButton)) updateDialogHidden = true;
                    return y + RowH + 24;
                }
                case Updater.State.Downloading:
                case Updater.State.Installing:
                {
                    // Progress runs from 0 to 1 and is shown as a percentage; for example, 0.42
                    // displays as "42%". While installing, only the status text is shown.
                    float y = DialogText(w, "Updating to " + m.version, u.state == Updater.State.Downloading ? $"{u.Status} {u.Progress * 100f:0}%" : u.Status);
                    var r = new Rect(28, y, w - 56, 8);
                    UiTheme.DrawRounded(r, UiTheme.Surface, 4);
                    // The accent fill is drawn only above 1%, and its width scales with Progress
                    // over the 8 px track.
                    if (u.state == Updater.State.Downloading && u.Progress > 0.01f)
                        UiTheme.DrawRounded(new Rect(r.x, r.y, r.width * u.Progress, r.height), UiTheme.Accent, 4);
                    y += 22;
                    // Hiding only closes the dialog; the updater's state is left as it is.
                    if (GUI.Button(new Rect(28, y, w - 56, RowH), "Hide (keeps going)", secondaryButton)) updateDialogHidden = true;
                    return y + RowH + 24;
                }
                // Reached for Ready, the last of the states Dialogs opens this for.
                default:
                {
                    float y = DialogText(w, m.version + " is installed", "Restart the app to use the new version. Your settings and avatars stay as they are.");
                    // Settings are saved before restarting so the restart does not drop them.
                    if (GUI.Button(new Rect(28, y, half, RowH), "Restart now", primaryButton)) { app.settings.Save(); u.Restart(); }
                    if (GUI.Button(new Rect(28 + half + 8, y, half, RowH), "Later", secondaryButton)) updateDialogHidden = true;
                    return y + RowH + 24;
                }
            }
        }

        /// <summary>Settings rows for the app menu entry and the updater.</summary>
        void UpdateRows()
        {
            if (DesktopIntegration.Available)
            {
                var inMenu = ToggleRow("Show in the app menu", DesktopIntegration.Installed, "Starts this AppImage from your desktop's application menu.");
                // Installs or removes the menu entry directly. The toggle reads Installed again on
                // every pass, so it shows the result.
                if (inMenu != DesktopIntegration.Installed) { if (inMenu) DesktopIntegration.Install(); else DesktopIntegration.Remove(); }
            }
            var u = app.updater;
            // Unity's null test: with no updater, only the menu row is drawn.
            if (!u) return;
            InfoRow("Updates", u.Status);
            // A disabled updater shows its status line but no buttons.
            if (!u.Enabled) return;
            switch (u.state)
            {
                case Updater.State.Available:
                    // updateDialogHidden is cleared so the progress dialog appears for this
                    // install even if "Later" was chosen before.
                    if (Button("Install " + u.Latest.version, true)) { updateDialogHidden = false; u.DownloadAndInstall(); }
                    break;
                case Updater.State.Ready:
                    if (Button("Restart to update", true)) { app.settings.Save(); u.Restart(); }
                    break;
                // No button is offered while a check, download or install is running.
                case Updater.State.Checking:
                case Updater.State.Downloading:
                case Updater.State.Installing:
                    break;
                default:
                    if (Button("Check for updates")) u.CheckNow();
                    break;
            }
        }

        // ───────────────────── Nodes page ─────────────────────

        /// <summary>Lists the automations and shows the settings of the selected one and its selected node.</summary>
        void NodesWindow()
        {
            var runner = app.graphs;
            Section("Your automations");
            // The loop iterates a copy, so changes to runner.Graphs during drawing cannot break
            // it.
            foreach (var graph in runner.Graphs.ToList())
                if (GraphRow(graph)) { editor.graph = graph; editor.selected = null; confirmDelete = false; GUIUtility.keyboardControl = 0; }
            if (runner.Graphs.Count == 0) Hint("None yet. An automation is a set of \"when this happens → do that\" rules.");
            Gap(4);
            if (Button("New automation"))
            { editor.graph = runner.NewGraph("New automation"); editor.selected = null; editor.FrameAll(); }
            Hint("Each one only runs while it's switched on.");

            var g = editor.graph;
            if (g != null)
            {
                Section("Selected automation");
                // The rename buffer is reset only when the selection changes, so typed text
                // survives across passes.
                if (renameFor != g) { renameFor = g; renameBuf = g.name; }
                GUILayout.BeginHorizontal();
                renameBuf = TextField(renameBuf, "Name");
                // Rename is enabled only for a non-blank name that differs from the current one.
                GUI.enabled = renameBuf != g.name && renameBuf.Trim().Length > 0;
                if (Button("Rename", width: 76))
                { g.name = runner.UniqueName(renameBuf.Trim()); renameBuf = g.name; runner.MarkDirty(g); }
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                // Delete takes two clicks. The first sets confirmDelete and changes the label; the
                // second deletes the automation and selects the first one left, or none.
                switch (ButtonRow("Fit to view", confirmDelete ? "Really delete?" : "Delete"))
                {
                    case 0: editor.FrameAll(); runner.MarkDirty(g); break;
                    case 1:
                        if (confirmDelete)
                        { runner.DeleteGraph(g); editor.graph = runner.Graphs.FirstOrDefault(); editor.selected = null; confirmDelete = false; }
                        else confirmDelete = true;
                        break;
                }
            }

            // The inspector is shown only while the selected node still belongs to the selected
            // automation, for example not after it was deleted.
            if (editor.selected != null && g != null && g.nodes.Contains(editor.selected))
                NodeInspector(g, editor.selected);
            else
            {
                Section("How it works");
                Hint("1. Right-click the canvas and add a trigger, e.g. Twitch ▸ Channel point redeem.\n" +
                     "2. Add an action, e.g. Avatar ▸ Expression or Dance ▸ Play dance.\n" +
                     "3. Drag from the trigger's dot to the action to connect them.\n" +
                     "4. Click a box to change its settings here.");
            }

            if (runner.Log.Count > 0 && Foldout("nodes.log", "Activity log", true))
                foreach (var line in runner.Log.Skip(System.Math.Max(0, runner.Log.Count - 12)).Reverse()) Hint(line.Replace(Product.Home, "~"));
        }

        bool GraphRow(GraphData g)
        {
            bool sel = g == editor.graph;
            // Claims one full-width row. Taking 2 px off the height leaves a gap between rows.
            var r = GUILayoutUtility.GetRect(contentW, RowH, GUILayout.ExpandWidth(true));
            r.height -= 2;
            // The switch is 38×20, placed near the right edge and centred vertically in the row.
            var sw = new Rect(r.xMax - 46, r.y + (r.height - 20) / 2, 38, 20);
            bool hover = r.Contains(Event.current.mousePosition);
            if (sel) Fill(r, UiTheme.Surface, 5);
            else if (hover) Fill(r, UiTheme.SurfaceHover, 5);
            // The selected row also gets a thin accent bar at its left edge.
            if (sel) Fill(new Rect(r.x, r.y + 6, 3, r.height - 12), UiTheme.Accent, 1);
            GUI.Label(new Rect(r.x + 12, r.y, r.width - 64, r.height), g.name, sel ? rowLabelOn : rowLabel);
            DrawSwitch(sw, g.enabled, g.GetHashCode());
            // The switch's button is handled before the row's, with 4 px of extra hit area. It
            // returns false, so flipping a switch does not select the row.
            if (GUI.Button(new RectOffset(4, 4, 4, 4).Add(sw), GUIContent.none, GUIStyle.none))
            { app.graphs.SetEnabled(g, !g.enabled); return false; }
            // Returns true when the row is clicked anywhere outside the switch.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        void NodeInspector(GraphData g, NodeData n)
        {
            // When NodeLibrary has no entry for the type, the section is titled with the raw type
            // string and shows an error with no fields.
            var d = NodeLibrary.Get(n.type);
            Section(d?.title ?? n.type);
            if (d == null) { Status(Tone.Error, "Unknown node type " + n.type); return; }
            if (!string.IsNullOrEmpty(d.help)) Hint(d.help);

            // Draws one field for each property the node type declares.
            foreach (var p in d.props) PropField(g, n, p);

            if (d.trigger)
            {
                Gap(4);
                // Trigger nodes can be fired with a fake event, so an automation can be tested
                // without a real one.
                if (Button("Test with a fake event")) app.graphs.TestTrigger(g, n);
            }
            // The connection warnings are advisory only; testing still runs.
            if (d.category == "Twitch" && d.trigger && !app.twitch.Connected)
                Status(Tone.Warn, "Twitch isn't connected (Connect window). Testing still works.");
            if (d.category == "OBS" && !app.obs.Connected)
                Status(Tone.Warn, "OBS isn't connected (Connect window).");
        }
    }
}
