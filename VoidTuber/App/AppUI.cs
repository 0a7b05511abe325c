/*
 * Draws the avatar, collab and Twitch connection panels of the IMGUI editor, as one part of the
 * AppUI class. They read state from the shared AppController in app and send every change back
 * through it. Each panel method runs on every IMGUI pass and lays itself out with the class's
 * shared helpers, such as Section, Slider, ToggleRow, Button and Hint. Anything that must last
 * beyond one pass, such as dirty flags, edit buffers, search filters and cached file details, is
 * kept in fields. CollabSendDialog differs from the other panels: it places controls at absolute
 * rects and returns the height it used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Collab;
using VTuber.Graph;
using VTuber.Props;
using VTuber.Runtime;
using VTuber.Twitch;

namespace VTuber.App
{
    /// <summary>
    /// A cute little editor pretending to be an operating system. A small bar under the viewport
    /// lists everything that can be open; the ones you click float on top as draggable, resizable,
    /// closable windows. IMGUI all the way down, sized for the painting.
    /// </summary>
    public partial class AppUI : MonoBehaviour
    {
        /// <summary>
        /// Set while the size slider has applied a scale that is not saved yet. It is cleared, and
        /// the scale saved, on the first pass where no control is held.
        /// </summary>
        bool avatarSizeDirty;
        /// <summary>
        /// When false, the Face tab hides clips that SplitClip puts under "Other".
        /// </summary>
        bool showAllClips;
        /// <summary>
        /// Keeps the Twitch client-secret field open. It also opens by itself when a secret is
        /// already stored.
        /// </summary>
        bool showSecret;
        float audioAppsAt;
        bool gainDirty;
        bool updateDialogHidden, pipewireDialogHidden;
        bool desktopChecked;
        float modalH;
        string renameBuf;
        GraphData renameFor;
        bool confirmDelete;
        string choiceOpenKey;
        string capturingKey;
        PropManager.Placed selProp;
        PropManager.LibItem addingProp;
        bool propsDirty;
        string camNameEdit;
        AppController.CameraRig camNameFor;
        string vcamCreateStatus;
        bool vcamCreating;
        bool confirmRemoveCam;
        static bool? vcamDriver;
        volatile bool restartVcamOutputs;
        bool uiSoundDirty;
        const string MyThemeName = "My colours";
        string editingColour;
        bool themeDirty;
        bool soundEdit;

        Texture2D accent, meterBg;
        GUIStyle box, label, small, header, title, bigTitle, rowLabel, rowLabelOn, valueStyle,
                 statusText, foldStyle, serviceName, chip, chipOn, placeholderStyle, propLabel, field;
        GUIStyle tabLabel, tabLabelOn, hintKey;
        GUIStyle toastStyle;

        GUIStyle primaryButton, secondaryButton, button, row, selected, tabOn, tabOff;
        GUIStyle menuButton, menuLabel, menuKey;
        GUIStyle tabGroup, windowStyle, contentPad, winTitle, closeButton, toolbarStyle,
                 toolbarLabel, toolbarLabelOn;
        GUIStyle tooltipStyle, gripStyle, statusStyle, fieldCompact, linkStyle;
        GUIStyle rowLabelWrap;
        GUIStyle tabLabelSmall, tabLabelOnSmall, chipSmall, chipOnSmall;
        GUIStyle sliderTrack, sliderThumb, sliderHit, scrollV, scrollThumb;

        /// <summary>
        /// Height of a standard row, used by labels and by the absolutely placed dialog buttons.
        /// </summary>
        const float RowH = 34f;

        string hoverTip, hoverTipNext;
        Vector2 hoverTipAt;

        AppController app;
        Win nodesWin;
        Win settingsWin;
        Rect toolbarRect;
        Texture2D checker;
        float nextRefresh;
        GraphEditor editor;

        const float ToolbarH = 60f;
        const float TitleH = 44f, Margin = 10f;
        bool thumbnailsSeen;
        string toast; float toastUntil;

        Material copyMaterial;
        bool copyLogged;

        string tip;
        Rect tipFor;

        bool wasLoading;
        Vector2 nodesScroll;
        float nodesContentH;
        GraphData framedGraph;

        void AvatarWindow()
        {
            // Tabs returns the selected index. Index 0, and any value other than 1 or 2, falls
            // through to the Avatar tab.
            int tab = Tabs("avatar", new[] { "Avatar", "Toggles", "Face" });
            if (tab == 1) { AvatarToggles(); return; }
            if (tab == 2) { FaceWindow(); return; }
            AvatarTab();
        }

        void AvatarTab()
        {
            var loader = app.loader;
            Section("Current");
            // While loading, only the loader's status is shown. If there is no animator after
            // loading, the load failed or nothing is loaded.
            if (loader.Loading) Status(Tone.Busy, loader.Status);
            else if (!loader.Animator) Status(Tone.Off, loader.Status);
            else
            {
                // The title is the file name without extension when a path is known, otherwise the
                // loader's status text.
                Title(string.IsNullOrEmpty(loader.CurrentPath) ? loader.Status : Path.GetFileNameWithoutExtension(loader.CurrentPath));
                // Text after " — " in the status is shown as a warning. IndexOf + 3 skips the
                // space, dash and space, so "Loaded — missing shaders" becomes "Missing shaders"
                // after Capitalise.
                string detail = loader.Status.Contains(" — ")
                    ? loader.Status.Substring(loader.Status.IndexOf(" — ") + 3) : null;
                if (detail != null) Status(Tone.Warn, Capitalise(detail));
                // Size goes to disk only when you let go, so a drag doesn't write the file every frame.
                float current = app.AvatarScale;
                float asked = Slider("Size", current, 0.1f, 3f, "{0:0.00}×");
                // The small threshold stops float noise from the slider re-applying the scale on
                // every pass.
                if (Mathf.Abs(asked - current) > 0.001f)
                {
                    // Values near 1 snap to exactly 1. For example, a drag ending at 0.98 becomes
                    // 1, and so does 1.02.
                    if (Mathf.Abs(asked - 1f) < 0.03f) asked = 1f;
                    app.SetAvatarScale(asked, save: false);
                    avatarSizeDirty = true;
                }
                // hotControl is 0 only when no IMGUI control is being dragged. The scale is
                // therefore written once, after the drag ends.
                if (avatarSizeDirty && GUIUtility.hotControl == 0)
                {
                    avatarSizeDirty = false;
                    app.SetAvatarScale(app.AvatarScale, save: true);
                }
                // The reset button appears only when the scale differs from 1. It saves straight
                // away.
                if (Mathf.Abs(current - 1f) > 0.001f && Button("Normal size")) app.SetAvatarScale(1f, save: true);
                Hint("Saved for this avatar. Collab partners see it too. Move the camera (right-drag, scroll) to reframe.");
            }

            Section($"Your avatars ({avatarFiles.Length})");
            if (avatarFiles.Length == 0) Hint("None yet. Put a .vsfavatar file in the avatar folder, or export a VRChat avatar from its Unity project with Tools ▸ VoidTuber ▸ Avatar Exporter.");
            // ListRow returns true when the row is clicked. A load starts only for a different
            // file, and never while another load is running.
            foreach (var f in avatarFiles)
                if (ListRow(Path.GetFileNameWithoutExtension(f), f == loader.CurrentPath, AvatarDetail(f)) &&
                    f != loader.CurrentPath && !loader.Loading) loader.Load(f);
            Gap(6);
            if (Button(FilePicker.Open ? "Choosing a file…" : "Add an avatar file…", avatarFiles.Length == 0))
                AddFiles("avatar", ".vtav .vsfavatar", AvatarLoader.AvatarDir, Refresh);
            // ButtonRow returns the index of the clicked button. Any other value does nothing.
            switch (ButtonRow("Open folder", "Rescan"))
            {
                case 0: OpenFolder(AvatarLoader.AvatarDir); break;
                case 1: Refresh(); break;
            }
            Hint("Exported on another computer (Windows)? Add the .vtav file here and it's copied into the avatars folder.");
        }

        // File size and date, per file, computed once — the list redraws several times a second
        // and shouldn't stat every avatar every time.
        string AvatarDetail(string f)
        {
            // The detail string is computed once per path and then read from avatarDetails.
            if (avatarDetails.TryGetValue(f, out var d)) return d;
            try
            {
                var fi = new FileInfo(f);
                // Dividing by 1048576 turns bytes into megabytes. For example, 52428800 bytes is
                // shown as "50 MB", followed by the last-write day and month.
                d = $"{fi.Length / 1048576f:0} MB · {fi.LastWriteTime:d MMM}";
            }
            catch { d = ""; }
            return avatarDetails[f] = d;
        }

        /// <summary>
        /// Null and empty strings are returned unchanged. Otherwise only the first character is
        /// upper-cased, using the invariant culture.
        /// </summary>
        static string Capitalise(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // The avatar's expressions-menu controls, as plain controls. Toggles are on/off; the rest slide.
        void AvatarToggles()
        {
            var fx = app.fx;
            // Both the fx component and a loaded animator are needed. Without an animator there
            // are no parameters to drive.
            if (!fx || !app.loader.Animator) { Hint("Load an avatar to see its toggles."); return; }
            // Missing data or an empty menu list both mean the export carried no expressions menu.
            if (!fx.data || fx.data.menus.Length == 0)
            {
                Status(Tone.Warn, "This avatar was exported without its Expressions Menu.");
                Hint("Re-export it with the latest exporter to get its toggles (VRCFury included).");
                return;
            }

            Gap(4);
            using (new GUILayout.HorizontalScope())
            {
                // The label follows the radial menu's current state. The same button both opens
                // and closes it.
                if (Button(radial.Open ? "Close expressions menu" : "Expressions menu  (R)", primary: true))
                    radial.Toggle();
                if (Button("Reset all", width: 96)) fx.ResetToDefaults();
            }
            if (app.action && app.action.Current)
                Status(Tone.Busy, "Playing " + app.action.Current.name);

            Gap(4);
            toggleFilter = SearchField(toggleFilter, "Search toggles…");
            string group = null;
            int hidden = 0;
            foreach (var (path, c) in fx.AllControls())
            {
                // Unnamed controls aren't things you'd switch on by name.
                if (string.IsNullOrWhiteSpace(FxAnimator.Plain(c.name))) continue;
                // The filter matches against the whole menu path, so searching for a sub-menu's
                // name lists every control inside it.
                if (toggleFilter.Length > 0 &&
                    path.IndexOf(toggleFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool isToggle = c.type == VTAnimatorData.ControlType.Toggle;
                // Besides toggles, only the Chain control type is drawn, and only when it has at
                // least one sub-parameter, because its slider drives subParams[0].
                bool isChain = (int)c.type == Chain && c.subParams.Length > 0;
                // Every other type that passes the filter is counted, so the note below can say
                // how many were left out.
                if (!isToggle && !isChain) { hidden++; continue; }   // buttons and puppets

                // The path is split at its last slash. For example, "Clothes/Hats/Cap" gives the
                // heading "Clothes › Hats" and the row "Cap", and "Glasses" goes under "Main".
                int cut = path.LastIndexOf('/');
                // Sub-menus are shown as "A › B", on their own heading above the first control.
                string g = cut > 0 ? path.Substring(0, cut).Replace("/", " › ") : "Main";
                string name = cut > 0 ? path.Substring(cut + 1) : path;
                // A heading is written only when the group changes. If one group's controls are
                // not consecutive in AllControls, its heading appears again.
                if (g != group) { group = g; Section(g); }

                if (isToggle)
                {
                    // ToggleRow returns the clicked state. On any change the control is sent
                    // "toggle" with 1, and fx decides the new value.
                    bool was = fx.ControlOn(c), now = ToggleRow(name, was);
                    if (now != was) fx.SetControl(c, "toggle", 1f);
                }
                else
                {
                    // The slider shows and writes the first sub-parameter, from 0 to 1, displayed
                    // as a percent.
                    float was = fx.Get(c.subParams[0]);
                    float now = Slider(name, was, 0f, 1f, "{0:0%}");
                    // Approximately keeps the parameter from being written on every pass when
                    // nothing moved.
                    if (!Mathf.Approximately(was, now)) fx.Set(c.subParams[0], now);
                }
            }
            if (hidden > 0)
            {
                Gap(8);
                Hint($"{hidden} more control{(hidden == 1 ? "" : "s")} (buttons, puppets) — use the expressions menu.");
            }
        }

        /// <summary>
        /// A raw control-type number, compared with the cast ControlType in AvatarToggles.
        /// </summary>
        const int Chain = 203;

        void FaceWindow()
        {
            var face = app.face;
            // Needs the face component and a loaded animator, like the toggles tab.
            if (!face || !app.loader.Animator) { Hint("Load an avatar to use its expressions."); return; }
            if (face.Clips.Count == 0)
            {
                Status(Tone.Warn, "This avatar has no baked expressions.");
                Hint("Re-export it with the latest exporter.");
                return;
            }
            Hint("Click to hold an expression; click again to release. These come from " +
                 "the avatar's own animations.");
            clipFilter = SearchField(clipFilter, "Search expressions…");

            // Expressions carry a prefix naming the part they act on — Eye_, Mouth_, Hand_ — so
            // put those together instead of running one smile straight into a wink.
            var all = face.Clips.Where(c => !c.name.EndsWith("@start"))
                                .Select(c => (name: c.name, parts: SplitClip(c.name)))
                                .Where(x => showAllClips || x.parts.group != "Other")
                                .Where(x => clipFilter.Length == 0 ||
                                            x.name.IndexOf(clipFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                                .Take(300)
                                .ToList();
            // Groups follow their order in FaceGroups, with "Other" given 99 so it comes last.
            // SplitClip only ever returns a FaceGroups entry or "Other", so IndexOf never sees an
            // unknown key.
            foreach (var g in all.GroupBy(x => x.parts.group).OrderBy(g => g.Key == "Other" ? 99 : Array.IndexOf(FaceGroups, g.Key)))
            {
                Section(g.Key);
                var items = g.ToList();
                // A chip shows as on only when the clip has an override weight above 0. ChipGrid
                // returns the clicked index, or a negative number when nothing was clicked.
                int clicked = ChipGrid(items.Select(x => x.parts.sub).ToList(),
                    i => face.Overrides.TryGetValue(items[i].name, out var w) && w > 0f,
                    // "Show every animation" mixes facial expressions with everything else, so
                    // those chips go one per row instead of two.
                    (showAllClips && g.Key == "Other") ? 1 : 2);
                // A click removes the override when the key exists, even if its weight is 0.
                // Otherwise it holds the clip at weight 1.
                if (clicked >= 0)
                {
                    var name = items[clicked].name;
                    if (face.Overrides.ContainsKey(name)) face.Overrides.Remove(name);
                    else face.Overrides[name] = 1f;
                }
            }
            if (all.Count == 0) Hint("Nothing matches.");

            Section("Options");
            showAllClips = ToggleRow("Show every animation", showAllClips,
                "Includes toggles, locomotion and other clips that aren't facial expressions.");

            // Only clips with a positive override weight are counted. With none, the button is
            // disabled, and GUI.enabled is restored afterwards so later controls are not greyed.
            int heldCount = face.Clips.Count(c => face.Overrides.TryGetValue(c.name, out var w) && w > 0f);
            GUI.enabled = heldCount > 0;
            if (Button(heldCount > 0 ? $"Release all ({heldCount})" : "Release all"))
                foreach (var c in face.Clips) face.Overrides.Remove(c.name);
            GUI.enabled = true;
        }

        // Names start with the part they act on, written Eyes_Blink or Eye_Look_Left. Put the
        // part first and take it off, so "Mouth_Smile/Mouth_Frown" don't scatter under M.
        static (string group, string sub) SplitClip(string clip)
        {
            // For example, "Mouth_Big_Smile" splits at index 5 into ("Mouth", "Big Smile") when
            // Mouth is in FaceGroups. With no underscore, or one at index 0, the result is
            // ("Other", clip) unchanged.
            int u = clip.IndexOf('_');
            if (u <= 0) return ("Other", clip);
            string part = clip.Substring(0, u), rest = clip.Substring(u + 1).Replace('_', ' ');
            if (part == "Eye") part = "Eyes";           // old exports named it Eye_*
            // An unknown prefix keeps the whole name under "Other", with underscores turned into
            // spaces.
            if (!FaceGroups.Contains(part)) return ("Other", clip.Replace('_', ' '));
            return (part, rest);
        }

        // Collab status and the controls, whether or not a session exists yet.
        void CollabWindow()
        {
            var c = app.collab;
            var s = app.settings;
            // Without a collab component the window draws nothing.
            if (!c) return;

            switch (c.state)
            {
                // The off state and the pending send question both show the same start/join form.
                case CollabSession.State.Off:
                case CollabSession.State.AskingToSend:
                    Section("Your name in collabs");
                    // The placeholder is the loaded avatar's name when there is one.
                    string newName = TextField(s.collabName,
                        app.loader.Info ? app.loader.Info.avatarName : "Your name");
                    // A changed name goes to the settings and to the live session, and is saved on
                    // every change, which means on each keystroke.
                    if (newName != s.collabName) { s.collabName = newName; c.DisplayName = newName; s.Save(); }

                    Section("Start a collab");
                    Hint("You get an invite code to send to the people you want in it (up to 16).");
                    if (Button("Start a collab", primary: true)) c.StartNew();

                    Section("Join a collab");
                    joinCode = TextField(joinCode, "Paste the invite code (VTL-…)");
                    // Join is called with whatever text is in the field. Any error comes back
                    // through c.Status, shown below.
                    if (Button("Join")) c.Join(joinCode);
                    if (!string.IsNullOrEmpty(c.Status)) Status(Tone.Error, c.Status);

                    Gap(6);
                    Hint("Everyone's avatar appears in everyone's scene and moves live. Movement goes " +
                         "directly between your apps when possible, encrypted with the invite code; nobody else can read it.");
                    break;

                case CollabSession.State.Connecting:
                    Status(Tone.Warn, c.Status);
                    if (Button("Cancel")) c.Leave();
                    break;

                case CollabSession.State.Error:
                    Status(Tone.Error, c.Status);
                    if (Button("Close")) c.Leave();
                    break;

                case CollabSession.State.InCollab:
                    // Members excludes you, hence the + 1. For example, two members gives "3
                    // people".
                    Status(Tone.Ok, c.Members.Count == 0 ? "Waiting for people to join" :
                        $"{c.Members.Count + 1} people in the collab");

                    Section("Invite code");
                    var code = c.Invite.ToString();
                    // A plain label, so the code stays readable.
                    GUILayout.Label(code, small);
                    if (Button("Copy invite code"))
                    {
                        GUIUtility.systemCopyBuffer = code;
                        Toast("Invite code copied");
                    }
                    Hint("Anyone with this code can join and see the avatars. Send it privately.");

                    // A negative UploadProgress means no upload is running. Otherwise its 0–1
                    // value is shown as a percent.
                    if (c.UploadProgress >= 0f)
                        Meter("Sending your avatar", c.UploadProgress, $"{c.UploadProgress * 100f:0}%");
                    else if (!c.SendAvatar)
                        Hint("You chose not to send your avatar: people who don't already have it see nothing for you.");

                    Section("People");
                    if (c.Members.Count == 0) Hint("Nobody else yet.");
                    foreach (var m in c.Members.Values)
                    {
                        string route = "";
                        // A route is shown only when the network layer exists and has a link for
                        // this member. Direct links add their round-trip time.
                        if (c.Net != null && c.Net.Links.TryGetValue(m.id, out var link))
                            route = link.Direct ? $"direct · {link.rttMs:0} ms" : "through the server";
                        // Tone: no avatar is Off, an avatar receiving data is Ok, and an avatar
                        // that is present but silent is Warn and replaces the member's status
                        // text.
                        Status(m.avatar ? (m.avatar.Receiving ? Tone.Ok : Tone.Warn) : Tone.Off,
                            m.name + " — " + (m.avatar && !m.avatar.Receiving ? "not moving (connection?)" : m.status));
                        if (route.Length > 0) Hint(route);
                        // A negative progress hides the meter. Size is in bytes, so 15728640 is
                        // shown as "15.0 MB".
                        float dl = m.DownloadProgress(c);
                        if (dl >= 0f) Meter("Downloading their avatar", dl,
                            m.size > 0 ? $"{dl * 100f:0}% of {m.size / 1048576f:0.0} MB" : $"{dl * 100f:0}%");
                        if (m.avatar)
                        {
                            if (m.rig && Button("Headpat " + m.name))
                                app.props.Headpat(m.rig);
                            // These sliders write straight into the partner avatar's placement on
                            // every pass: ±3 m sideways, ±2 m depth and ±180° turn.
                            m.avatar.placement.x = Slider("Left / right", m.avatar.placement.x, -3f, 3f, "{0:0.0} m");
                            m.avatar.placement.z = Slider("Forward / back", m.avatar.placement.z, -2f, 2f, "{0:0.0} m");
                            m.avatar.facing = Slider("Turn", m.avatar.facing, -180f, 180f, "{0:0}°");
                        }
                        Gap(6f);
                    }

                    Section("Props");
                    var hp = app.props.Headpatting;
                    bool partners = ToggleRow("Partners can headpat me", hp.partnersCanPat);
                    // Props are saved only when the toggle actually changes.
                    if (partners != hp.partnersCanPat) { hp.partnersCanPat = partners; app.props.Save(); }
                    Hint("Props on your avatar, throws, drops and headpats show up for everyone in the " +
                         "collab. Pictures, GIFs and .glb models are sent; .gltf files aren't.");

                    Gap(4);
                    if (Button("Leave the collab")) c.Leave();
                    break;
            }
        }

        float CollabSendDialog(float w)
        {
            float y = DialogText(w, "Send your avatar to this collab?",
                "The others need your avatar file to see you. It's sent encrypted, only to " +
                "people with the invite code, and deleted from the server when the collab ends. " +
                "They keep it only while the collab lasts — but anyone you send a file to could in " +
                "principle copy it.");
            // Each button is half of the width left after 28 px margins on both sides and an 8 px
            // gap. For example, w = 400 gives (400 − 56 − 8) / 2 = 168.
            float half = (w - 2 * 28 - 8) / 2f;
            if (GUI.Button(new Rect(28, y, half, RowH), "Send it", primaryButton)) app.collab.Answer(true);
            if (GUI.Button(new Rect(28 + half + 8, y, half, RowH), "Don't send", secondaryButton)) app.collab.Answer(false);
            // The Cancel row starts TitleH below the two answer buttons.
            y += TitleH;
            if (GUI.Button(new Rect(28, y, w - 2 * 28, 28), "Cancel", secondaryButton)) app.collab.Cancel();
            // The returned height is the Cancel row's top plus one RowH and 18 px of padding.
            return y + RowH + 18f;
        }

        void ConnectWindow()
        {
            Gap(4);
            // The calls run top to bottom in the window, so their order here is the order of the
            // service blocks.
            ObsBlock();
            TwitchBlock();
            VrchatBlock();
            AudioLinkBlock();
            WebApiBlock();
        }

        void TwitchBlock()
        {
            var t = app.twitch;
            var cfg = t.config;
            var s = app.settings;

            void LoginButton()
            {
                // Login stays disabled until a client ID is known. GUI.enabled is reset right
                // after, so the rest of the block stays active.
                GUI.enabled = t.ClientId.Length > 0;
                if (Button("Log in with Twitch", primary: true)) t.Login();
                GUI.enabled = true;
            }

            // Busy is worked out from the prefix of the status text. Renaming those status
            // messages changes what counts as connecting.
            bool busy = t.Status.StartsWith("Reconnecting") || t.Status.StartsWith("Connecting") || t.Status.StartsWith("Subscribing");
            // Checked in order: a pending device code wins, then the logged-out state, then
            // connected, busy, and finally disconnected.
            var (tone, text) = !string.IsNullOrEmpty(t.DeviceCode) ? (Tone.Busy, "Logging in")
                : !t.LoggedIn ? (Tone.Off, string.IsNullOrEmpty(t.ClientId) ? "Not set up" : "Not logged in")
                : t.Connected ? (Tone.Ok, "Connected")
                : busy ? (Tone.Busy, "Connecting")
                : (Tone.Off, "Disconnected");
            // When ServiceHeader returns false, the block returns before EndService is reached.
            if (!ServiceHeader("svc.twitch", "Twitch", tone, text)) return;

            // During device-code login, the URL sits in a text field so it can be selected and
            // copied, and the code is shown large.
            if (!string.IsNullOrEmpty(t.DeviceCode))
            {
                Hint("Your browser should have opened. If not, go to:");
                GUILayout.TextField(t.DeviceUrl ?? "", field);
                Hint("and enter this code:");
                GUILayout.Label(t.DeviceCode, new GUIStyle(bigTitle) { fontSize = 26 });
                if (Button("Cancel")) t.CancelLogin();
            }
            else if (!t.LoggedIn)
            {
                Hint("Channel point redeems, chat commands, bits, follows, subs and raids can start your " +
                     "automations (Redeems).");
                // bundled decides whether the login button comes before or after the setup
                // foldout, and how the foldout is titled and opened.
                bool bundled = !string.IsNullOrEmpty("YOUR_TWITCH_CLIENT_ID");
                if (bundled) LoginButton();
                // The foldout starts open when nothing is bundled, or when a custom client ID is
                // already entered.
                if (Foldout("twitch.setup",
                            bundled ? "Use my own Twitch app" : "One-time setup",
                            defaultOpen: !bundled || cfg.clientId.Length > 0))
                {
                    Hint((bundled ? "Optional — leave the Client ID empty to use VoidTuber's.\n" : "") +
                         "1. Open the Twitch developer console and register an application: any name, " +
                         "OAuth Redirect URL http://localhost, category Application Integration, client type Public." +
                         "\n2. Paste its Client ID below and log in.");
                    if (Button("Open dev.twitch.tv/console"))
                        Application.OpenURL("https://dev.twitch.tv/console/apps/create");
                    var id = TextField(cfg.clientId, "Client ID");
                    // The ID is trimmed and saved only when the text differs from the stored
                    // value.
                    if (id != cfg.clientId) { cfg.clientId = id.Trim(); cfg.Save(); }
                    // The toggle reads as on whenever a secret is stored, so the secret field
                    // cannot be hidden while one exists.
                    showSecret = ToggleRow("My app is Confidential", showSecret || cfg.clientSecret.Length > 0);
                    if (showSecret)
                    {
                        // The secret is masked while typed, then trimmed and saved when it
                        // changes.
                        var secret = GUILayout.PasswordField(cfg.clientSecret, '•', field, GUILayout.Height(32));
                        if (secret != cfg.clientSecret)
                        { cfg.clientSecret = secret.Trim(); cfg.Save(); }
                    }
                }
                if (!bundled) LoginButton();
            }
            else
            {
                Status(tone, t.Status);
                using (new GUILayout.HorizontalScope())
                {
                    // Disconnect also shows while a connection is still being made, so that
                    // attempt can be stopped.
                    if (t.Connected || busy) { if (Button("Disconnect")) t.Disconnect(); }
                    else if (Button("Connect", primary: true)) t.Connect();
                    if (Button("Log out", width: 90)) t.Logout();
                }
                // Written straight into the settings object on every pass.
                s.twitchAutoConnect = ToggleRow("Connect when the app starts", s.twitchAutoConnect);
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label($"{t.RewardTitles.Count} channel point rewards", small, GUILayout.Height(RowH));
                    if (Button("Refresh", width: 80)) t.FetchRewards();
                }
            }

            // Shows at most the last six log lines, newest first: Skip drops all but six, and
            // Reverse flips their order.
            if (t.Log.Count > 0 && Foldout("twitch.log", "Recent events", defaultOpen: false))
                foreach (var line in t.Log.Skip(Math.Max(0, t.Log.Count - 6)).Reverse()) Hint(line);

            EndService();
        }
    }
}
