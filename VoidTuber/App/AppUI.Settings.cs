/*
 * Draws the settings window and its background, light and sounds tabs as immediate-mode rows,
 * which read from and write straight into the app's settings object every frame. The colour editor
 * copies any other theme into one user theme, edits its public hex fields by reflection, applies
 * each change at once and writes the JSON file only after the pointer is released. The
 * virtual-camera helper runs the external helper program through pkexec, parses its output lines
 * in callbacks, and sets a flag that LateUpdate consumes on the next frame to restart the affected
 * camera outputs. The sounds tab filters the library by name and either plays a clip or edits
 * per-sound volumes, writing the library once when editing ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using VTuber.Avatar;
using VTuber.Native;

namespace VTuber.App
{
/// <summary>
/// The settings modal's rows, the colour editor, the virtual-camera helper, and the background,
/// light and sounds tabs.
/// </summary>
public partial class AppUI
{
    // ── My colours ────────────────────────────────────────────────────────────
    /// <summary>A plain colour editor for the user's own theme: per colour a swatch, a hex field,
    /// and three sliders. Any other theme is first copied into "My colours", which is saved to
    /// my-colours.json in the settings folder.</summary>
    static string MyThemePath => System.IO.Path.Combine(Settings.Dir, "themes", "my-colours.json");

    /// <summary>
    /// Shows only a copy button until the user theme is active, then one row per editable colour;
    /// the remove button deletes the file and falls back to the built-in dark theme.
    /// </summary>
    void ThemeEditor()
    {
        var s = app.settings;
        var current = UiTheme.Current;
        if (current.ThemeName != MyThemeName)
        {
            // Any other theme is never edited in place; it can only be copied into "My colours".
            if (Button("Make my own colours"))
            {
                // A JSON round trip gives a separate Theme object, so renaming and editing the
                // copy leaves the theme it came from unchanged.
                var copy = JsonUtility.FromJson<UiTheme.Theme>(JsonUtility.ToJson(current));
                copy.ThemeName = MyThemeName;
                SaveMyTheme(copy);
                UiTheme.LoadThemes();            // picks up the theme we just saved
                UiTheme.Apply(copy);
                s.uiTheme = MyThemeName;
                s.Save();
                // Opens the accent row straight away so the new theme is ready to edit.
                editingColour = "Icon";
            }
            return;
        }
        GUILayout.Label(MyThemeName, propLabel);
        ColourRow(current, "Accent", "Icon", "Buttons, switches, highlights");
        ColourRow(current, "Windows", "Panel");
        ColourRow(current, "Controls", "Component", "Rows, tabs and fields");
        ColourRow(current, "Text", "Text");
        ColourRow(current, "Behind the avatar", "Workspace", "Only in the app; OBS still gets a transparent background");
        // Edits only set themeDirty; the file is written once no control is held (hotControl 0),
        // so a slider drag costs one write when released rather than one per frame.
        if (themeDirty && GUIUtility.hotControl == 0) { themeDirty = false; SaveMyTheme(current); }
        if (Button("Remove my colours"))
        {
            // Deleting a file that is already gone is ignored, and the reset below still runs.
            try { File.Delete(MyThemePath); } catch { }
            UiTheme.LoadThemes();
            UiTheme.Apply(UiTheme.StudioDark);
            s.uiTheme = UiTheme.StudioDark.ThemeName;
            s.Save();
        }
    }

    /// <summary>
    /// The key must name a public string field of UiTheme.Theme holding a hex colour, or GetField
    /// returns null; the label and hint are display text only.
    /// </summary>
    void ColourRow(UiTheme.Theme t, string label, string key, string hint = null)
    {
        var field = typeof(UiTheme.Theme).GetField(key);
        string hex = (string)field.GetValue(t);
        // If the stored hex does not parse, col keeps its default value and the swatch and sliders
        // start from that.
        ColorUtility.TryParseHtmlString(hex, out var col);
        Rect r = GUILayoutUtility.GetRect(contentW, RowH, GUILayout.ExpandWidth(true));
        bool open = editingColour == key;
        // The row is highlighted while hovered or while its editor is open, with the open state
        // taking the stronger surface colour.
        if (r.Contains(Event.current.mousePosition) || open) Fill(r, open ? UiTheme.Surface : UiTheme.SurfaceHover, 5);
        GUI.Label(new Rect(r.x + 8f, r.y, r.width - 150f, r.height), label, rowLabel);
        // Swatch → opens the editor (it's an edit affordance, like an input box in a spreadsheet).
        Rect swatch = new Rect(r.xMax - 132f, r.y + 7f, 36f, r.height - 14f);
        if (Repaint) UiTheme.DrawRounded(swatch, col, 4, UiTheme.Line);
        // While some field holds keyboard focus the half-typed text from the last frame is kept,
        // so an incomplete entry like "FF8" is not overwritten by the stored colour; otherwise the
        // field shows the stored hex without "#" and in upper case.
        string text = hexEdits.TryGetValue(key, out var pending) && GUIUtility.keyboardControl != 0
            ? pending : hex.TrimStart('#').ToUpperInvariant();
        text = GUI.TextField(new Rect(r.xMax - 90f, r.y + 4f, 84f, r.height - 8f), text, fieldCompact);
        // Stored every frame so the next frame can show what the user is typing.
        hexEdits[key] = text;
        // Only a full six-digit entry that differs from the current colour is applied; for example
        // "ff8800" against a stored "#FF8800" compares equal through SameColour and changes
        // nothing.
        if (text.Length == 6 && ColorUtility.TryParseHtmlString("#" + text, out var typed) && !SameColour(typed, col))
            SetColour(t, field, typed);
        // The invisible button stops 96 pixels short of the right edge, which leaves the hex field
        // at xMax-90 outside it.
        if (GUI.Button(new Rect(r.x, r.y, r.width - 96f, r.height), GUIContent.none, GUIStyle.none))
            editingColour = open ? null : key;            // toggled over the label and the swatch, so the hex box still works
        if (!string.IsNullOrEmpty(hint) && open) Hint(hint);
        if (!open) return;
        // The sliders work in HSV, each in the 0 to 1 range, built from the parsed colour.
        Color.RGBToHSV(col, out var hue, out var sat, out var val);
        float nh = Slider("Hue", hue, 0f, 1f, "{0:0%}");
        float ns = Slider("Colour", sat, 0f, 1f, "{0:0%}");
        float nv = Slider("Brightness", val, 0f, 1f, "{0:0%}");
        // Exact float comparison is enough: the sliders return their input unchanged unless moved.
        // Round-tripping through HSV can still alter the hex slightly, which is why the hex path
        // above uses SameColour.
        // The row's cached hex is dropped, or a focused hex field would set the old colour back.
        if (nh != hue || ns != sat || nv != val) { SetColour(t, field, Color.HSVToRGB(nh, ns, nv)); hexEdits.Remove(key); }
        Gap(4f);
    }

    /// <summary>
    /// Compares two colours by their six-digit RGB hex, so differences below one step in a channel,
    /// and alpha, are ignored.
    /// </summary>
    static bool SameColour(Color a, Color b) => ColorUtility.ToHtmlStringRGB(a) == ColorUtility.ToHtmlStringRGB(b);

    /// <summary>
    /// Writes the colour as lower-case "#rrggbb", updates the fields derived from it, applies the
    /// theme live and marks it dirty for the deferred save in ThemeEditor.
    /// </summary>
    void SetColour(UiTheme.Theme t, System.Reflection.FieldInfo f, Color c)
    {
        string hex = "#" + ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant();
        f.SetValue(t, hex);
        // The alias fields stay in step with the colours they mirror.
        if (f.Name == "Icon") { t.Button = hex; t.ButtonText = Lum(c) > 0.6f ? "#1a1a1a" : "#ffffff"; }
        if (f.Name == "Component") t.PanelComponent = hex;
        if (f.Name == "Text") { t.PanelComponentText = hex; t.Borders = hex; }
        if (f.Name == "Panel" || f.Name == "Text")
        {
            ColorUtility.TryParseHtmlString(t.Panel, out var bg);
            ColorUtility.TryParseHtmlString(t.Text, out var fg);
            // The inner border sits 30% of the way from the panel colour to the text colour; a
            // black panel with white text gives 0.3 × 255 rounded to 77, so "#4d4d4d".
            t.InnerBorder = "#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(bg, fg, 0.30f)).ToLowerInvariant();
        }
        UiTheme.Apply(t);
        themeDirty = true;
    }

    /// <summary>
    /// Weighted sum of the linear channel values with the Rec. 709 luminance coefficients, giving 0
    /// for black and 1 for white.
    /// </summary>
    static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    /// <summary>
    /// Creates the themes folder if needed and writes indented JSON; a failure is only logged, so
    /// the live theme still applies but may not survive a restart.
    /// </summary>
    static void SaveMyTheme(UiTheme.Theme t)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MyThemePath));
            File.WriteAllText(MyThemePath, JsonUtility.ToJson(t, true));
        }
        catch (Exception e) { Debug.LogWarning("[Theme] " + e.Message); }
    }

    /// <summary>A folder on disk, its path shown home-relative, with a button that opens it.</summary>
    void FolderRow(string name, string dir)
    {
        // The whole path, full width and wrapped, so a long one isn't cut off.
        string tilde = Tilde(dir);
        // The label height is measured at the width it will be drawn at, so a long path wraps onto
        // as many lines as it needs and the row grows to fit.
        float h = small.CalcHeight(new GUIContent(tilde), contentW - 84f);
        var r = GUILayoutUtility.GetRect(contentW, 22f + h + 6f, GUILayout.ExpandWidth(true));
        GUI.Label(new Rect(r.x + 4f, r.y + 2f, r.width - 84f, 20f), name, rowLabel);
        GUI.Label(new Rect(r.x, r.y + 22f, r.width - 80f, h), tilde, small);
        if (GUI.Button(new Rect(r.xMax - 68f, r.y + 4f, 64f, 30f), "Open", secondaryButton))
            OpenFolder(tilde.StartsWith("~") ? Product.Home + tilde.Substring(1) : tilde);
    }

    /// <summary>Home → "~", so a path reads the way it would in a terminal.</summary>
    static string Tilde(string path) =>
        string.IsNullOrEmpty(path) || !path.StartsWith(Product.Home) ? path : "~" + path.Substring(Product.Home.Length);

    /// <summary>
    /// The name takes the left half and the value starts at 40% of the width, so a long name and
    /// its value can overlap by a tenth of the row.
    /// </summary>
    void InfoRow(string name, string value)
    {
        var r = GUILayoutUtility.GetRect(contentW, 24f, GUILayout.ExpandWidth(true));
        GUI.Label(new Rect(r.x + 4f, r.y, r.width * 0.5f, r.height), name, rowLabel);
        GUI.Label(new Rect(r.x + r.width * 0.40f, r.y, r.width * 0.60f - 4f, r.height), value, valueStyle);
    }

    /// <summary>
    /// The key chip is sized to its text first, and the action name gets the width that remains.
    /// </summary>
    void ShortcutRow(string name, string keys)
    {
        var r = GUILayoutUtility.GetRect(contentW, 26f, GUILayout.ExpandWidth(true));
        float w = chip.CalcSize(new GUIContent(keys)).x + 4f;
        FitLabel(new Rect(r.x + 4f, r.y, r.width - w - 16f, r.height), name, rowLabel);
        Rect cap = new Rect(r.xMax - w - 4f, r.y + 3f, w, r.height - 6f);
        Outline(cap, new Color(0, 0, 0, 0), UiTheme.Line, 4);
        GUI.Label(cap, keys, chip);
    }

    /// <summary>Installs the virtual-camera driver, or creates the camera, through pkexec since both
    /// need root. Once a camera exists, its outputs are restarted the next frame.</summary>
    void CreateVirtualWebcam(bool install)
    {
        // Looks for the helper next to the app's data folder first, then in a tools folder three
        // levels up; null means neither file exists.
        string helper = PathExt.FirstOrDefaultExisting(new[] {
            Path.Combine(Application.dataPath, "..", "vtpw-vcam-add"),
            Path.Combine(Application.dataPath, "..", "..", "..", "tools", "vtpw-vcam-add") });
        if (helper == null) { vcamCreateStatus = "The helper program (vtpw-vcam-add) is missing from the app folder."; return; }
        // vcamCreating and the status text are what the window shows while pkexec waits for the
        // password.
        vcamCreating = true; vcamCreateStatus = "Waiting for your password…";
        string copy = null;
        try
        {
            // Inside an AppImage the helper is copied out to the cache and run from there.
            if (Updater.AppImagePath != null)
            {
                // A random eight-character suffix gives each run its own copy, so runs do not
                // overwrite each other's file.
                string cp = Product.CacheFile("vtpw-vcam-add-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                File.Copy(helper, cp, true);
                ChildProcess.Chmod(cp, 0x1ED); // 0755
                // copy remembers the temporary file so the exit handler can delete it.
                helper = copy = cp;
            }
            string device = null, restart = null;
            var err = new System.Text.StringBuilder();
            // GetFullPath turns the ".." segments into an absolute path before it is handed to
            // pkexec.
            var argv = install ? new[] { Path.GetFullPath(helper), "--install", "VoidTuber" }
                               : new[] { Path.GetFullPath(helper), "VoidTuber" };
            var p = ChildProcess.Start("pkexec", argv, ChildProcess.Pipes.Stdout | ChildProcess.Pipes.Stderr);
            // The helper reports "device: ", "restart: " and "status: " lines as it works.
            p.OutputLine += l =>
            {
                // Only the prefixed lines set the device name, the restart message or the status;
                // during an install any other non-empty line becomes the status, cut to 120
                // characters plus an ellipsis.
                l = l.Trim();
                if (l.StartsWith("device: ")) device = l.Substring(8);
                else if (l.StartsWith("restart: ")) restart = l.Substring(9);
                else if (l.StartsWith("status: ")) vcamCreateStatus = l.Substring(8);
                else if (install && l.Length > 0) vcamCreateStatus = l.Length > 120 ? l.Substring(0, 120) + "…" : l;
            };
            // The error text is appended under a lock because the exit handler reads the same
            // builder.
            p.ErrorLine += l => { lock (err) err.AppendLine(l.Trim()); };
            p.Exited += () =>
            {
                System.Threading.Thread.Sleep(30);
                // This run's copy of the helper is done with.
                if (copy != null) try { File.Delete(copy); } catch { }
                string e; lock (err) e = err.ToString().Trim();
                // Only the last line of the error output is kept for the message, so "a\nb"
                // becomes "b".
                if (e.Contains("\n")) e = e.Substring(e.LastIndexOf('\n') + 1);
                // Exit code 0 reports the device, 4 shows the restart message the helper printed,
                // and any other code besides the cancel codes shows the last error line.
                vcamCreateStatus = p.ExitCode == 0
                    ? "Ready: " + device + ". Pick \"VoidTuber\" as the camera in Discord or your browser."
                    : p.ExitCode == 4 ? restart
                    : p.ExitCode == 126 || p.ExitCode == 127 ? "Cancelled."   // dismissed the password prompt
                    : (install ? "Couldn't install it: " : "Couldn't create it: ") + e;
                if (install) vcamDriver = null;                               // installed or removed: ask again next time
                vcamCreating = false; vcamsAt = -10f;
                // The outputs are not restarted from this callback; the flag hands the work to
                // LateUpdate on a later frame.
                if (p.ExitCode == 0) restartVcamOutputs = true;
            };
        }
        catch (Exception e) { vcamCreating = false; vcamCreateStatus = "Couldn't run pkexec: " + e.Message; }
    }

    /// <summary>After a camera was created, restarts the outputs of every rig that should feed it
    /// but doesn't yet.</summary>
    void LateUpdate()
    {
        // The flag is cleared before the loop, so one request restarts the outputs at most once.
        if (!restartVcamOutputs) return;
        restartVcamOutputs = false;
        foreach (var rig in app.rigs)
            if ((rig.def.outputs & CameraDef.OutVirtualWebcam) != 0 && !rig.output.HasVcam) app.RestartOutputs(rig);   // 4: the virtual-camera output
    }

    // ── Background ────────────────────────────────────────────────────────────
    void BackgroundTab(Settings s)
    {
        Section("Background");
        // "transparent" is kept apart from the sky keys; picking it or a sky writes the choice
        // straight into the settings.
        if (ListRow("Transparent", s.background == "transparent", "for OBS")) s.background = "transparent";
        foreach (var sky in app.Skies)
            if (ListRow(sky.name, s.background == sky.key)) s.background = sky.key;
        if (s.background != "transparent")
        {
            // Rotation, brightness and sky lighting only mean something for a sky.
            Gap(4f);
            // Rotation is in degrees from 0 to 360 and brightness is a multiplier from 0.2 to 2.5.
            s.skyRotation = Slider("Rotation", s.skyRotation, 0f, 360f, "{0:0}°");
            s.skyExposure = Slider("Brightness", s.skyExposure, 0.2f, 2.5f, "{0:0.0}×");
            s.skyLighting = ToggleRow("Light the avatar from the sky", s.skyLighting);
            Hint("The sky is part of every camera's picture. Pick Transparent to put the avatar over your own scene in OBS.");
        }
    }

    // ── Light ─────────────────────────────────────────────────────────────────
    void LightTab(Settings s)
    {
        Section("Light");
        // Intensity runs to 2, so the key light can be set to twice its base strength; pitch runs
        // from -10 to 90 degrees.
        s.lightIntensity = Slider("Key light", s.lightIntensity, 0f, 2f, "{0:0%}");
        s.lightYaw = Slider("Direction", s.lightYaw, 0f, 360f, "{0:0}°");
        s.lightPitch = Slider("Height", s.lightPitch, -10f, 90f, "{0:0}°");
        s.ambient = Slider("Fill light", s.ambient, 0f, 1.2f, "{0:0%}");
        Hint("Key light is the main light. Fill light brightens the shadows.");
    }

    // ── Settings ──────────────────────────────────────────────────────────────
    void SettingsWindow()
    {
        const string version = "0.2.0-alpha.10";
        var s = app.settings;
        Gap(4f);
        if (Button("Help: how to use the app  (F1)")) OpenHelp("");
        Section("Appearance");
        // Picking a theme applies it at once and saves its name, so the choice is kept across
        // restarts.
        foreach (var th in UiTheme.Available)
            if (ListRow(th.ThemeName, UiTheme.Current.ThemeName == th.ThemeName))
            {
                UiTheme.Apply(th);
                s.uiTheme = th.ThemeName;
                s.Save();
            }
        // The colour editor sits under the theme list and acts on whichever theme is current.
        ThemeEditor();
        Hint("VNyan themes in ~/vnyan/Themes show up here too.");
        Section("App");
        bool startup = ToggleRow("Start with my PC", Autostart.Enabled, "Opens the app when you log in.");
        // Autostart is read each frame and changed only when the toggle differs from it.
        if (startup != Autostart.Enabled) Autostart.Set(startup);
        s.startHidden = ToggleRow("Start with the interface hidden", s.startHidden, "Only the avatar shows; press Tab for the controls.");
        s.startAnimation = ToggleRow("Play the start animation", s.startAnimation,
            "The logo when the app opens. Any key or click skips it. It never plays when the interface starts hidden.");
        s.showHints = ToggleRow("Show shortcut hints", s.showHints, "The keys list in the bottom-right corner.");
        s.uiSounds = ToggleRow("Interface sounds", s.uiSounds, "A short sound when something goes wrong, needs a look, or connects. Not sent to OBS's VoidTuber audio.");
        if (s.uiSounds)
        {
            // Saving (and previewing) happens once the slider is let go, not on every drag frame.
            float volume = Slider("Sound volume", s.uiSoundVolume, 0.05f, 1f, "{0:0%}");
            // Approximately keeps float noise from marking the volume dirty when the slider was
            // not moved.
            if (!Mathf.Approximately(volume, s.uiSoundVolume)) { s.uiSoundVolume = volume; uiSoundDirty = true; }
            // Same release-then-save pattern as the theme editor: save, apply and play a sample
            // once no control is held.
            if (uiSoundDirty && GUIUtility.hotControl == 0)
            {
                uiSoundDirty = false; s.Save();
                app.uiSounds.volume = volume;
                // Hear the level being set, so dragging isn't guesswork.
                app.uiSounds.Play(VTuber.Audio.UiSound.Success);
            }
            // Every frame this section shows, the sound player is switched on and given the saved
            // volume, so the test buttons below are audible at the chosen level.
            app.uiSounds.on = true;
            app.uiSounds.volume = s.uiSoundVolume;
            // ButtonRow returns the index of the clicked button; any other value, such as for no
            // click, matches no case and plays nothing.
            switch (ButtonRow("Error", "Warning", "Connected"))
            {
                case 0: app.uiSounds.Play(VTuber.Audio.UiSound.Error); break;
                case 1: app.uiSounds.Play(VTuber.Audio.UiSound.Warning); break;
                case 2: app.uiSounds.Play(VTuber.Audio.UiSound.Success); break;
            }
        }
        bool discord = ToggleRow("Show what I'm doing on Discord", s.discordEnabled,
            "Your Discord profile shows \"Playing VoidTuber\" with the dance or avatar. Needs the Discord app (not the browser) running.");
        if (discord != s.discordEnabled)
        {
            // The presence flag is set and the connection restarted together, and the setting is
            // saved only on a change.
            s.discordEnabled = discord; app.discord.presenceEnabled = discord; app.discord.Restart(); s.Save();
        }
        // The status line shows only while the feature is on and not connected.
        if (s.discordEnabled && !app.discord.Connected) Status(Tone.Off, app.discord.Status);

        GUILayout.Label("Frame rate", propLabel);
        var caps = new[] { 0, 30, 60, 120 };
        // An unlisted saved rate maps to "Monitor": 45 gives IndexOf -1, raised to 0, and since
        // picking "Monitor" then equals current, the saved 45 stays until another cap is chosen.
        int current = Mathf.Max(0, System.Array.IndexOf(caps, s.frameRate));
        int picked = Segmented(new[] { "Monitor", "30", "60", "120" }, current);
        // The new cap is applied and saved only when the selection changes.
        if (picked != current) { s.frameRate = caps[picked]; app.ApplyFrameRate(); s.Save(); }
        Hint("\"Monitor\" is smoothest. A lower cap saves power and GPU time for games.");

        Section($"Dances ({app.mmd.Dances.Count})");
        Hint("Each dance is a folder in the dances folder with its MMD motion (.vmd) and music "
            + "(.wav / .ogg / .mp3), plus a camera .vmd and lyrics.json if it has them. Redeems play "
            + "them (Play dance), and chat can pick one.");
        switch (ButtonRow("Open dances folder", "Rescan"))
        {
            case 0: OpenFolder(app.mmd.Folder); break;
            // Rescanning reloads the dances folder and reports the new count in a toast.
            case 1: app.mmd.Reload(); Toast($"{app.mmd.Dances.Count} dances"); break;
        }
        // The current dance and a stop button show only while one is playing.
        if (app.mmd.Playing != null)
        {
            Status(Tone.Busy, "Dancing: " + app.mmd.Playing.title);
            if (Button("Stop the dance")) app.mmd.Stop();
        }
        s.danceVolume = Slider("Music volume", s.danceVolume, 0f, 1f, "{0:0%}");
        s.showLyrics = ToggleRow("Show lyrics", s.showLyrics, "Drawn into the picture, so OBS shows them too.");
        s.danceCamera = ToggleRow("Use the dance's camera", s.danceCamera,
            "Follows the camera motion that comes with a dance, if it has one.");

        // What lives on disk, and where.
        Section("Files");
        FolderRow("Settings & graphs", Product.ConfigDir);
        FolderRow("Avatars", AvatarLoader.AvatarDir);
        // The log folder is taken from the directory of Unity's console log file.
        FolderRow("Logs", Path.GetDirectoryName(Application.consoleLogPath));

        Section("Shortcuts");
        ShortcutRow("Help pages", "F1");
        ShortcutRow("Show / hide the interface", "Tab");
        ShortcutRow("Expressions menu", "R");
        ShortcutRow("Reset tracking", "Ctrl+R");
        ShortcutRow("Reset camera", "Alt+C");
        ShortcutRow("Orbit camera", "Right-drag");
        ShortcutRow("Pan camera", "Middle-drag");
        ShortcutRow("Zoom", "Wheel");

        Section("About");
        // The About section starts with the wordmark only when the logo texture can be loaded.
        var wordmark = Logo("wordmark");
        if (wordmark != null)
        {
            var wr = GUILayoutUtility.GetRect(0, 96f, GUILayout.ExpandWidth(true));
            // The texture is drawn only on repaint, while the rect is reserved on every event so
            // the layout stays the same.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(wr.x, wr.y + 8, wr.width, wr.height - 16f), wordmark, ScaleMode.ScaleToFit, true);
        }
        // A version string that contains "-" gets the alpha note appended.
        InfoRow("Version", version + (version.Contains("-") ? "  (alpha — expect bugs)" : ""));
        UpdateRows();
        InfoRow("Graphics", SystemInfo.graphicsDeviceType.ToString());
        InfoRow("Frame time", string.Format("{0:0.0} ms", Time.smoothDeltaTime * 1000f));
        // Called on every pass of the window, after all the rows above have written their changes.
        app.ApplyLook();
    }

    // ── Sounds ────────────────────────────────────────────────────────────────
    void SoundsWindow()
    {
        var p = app.sounds;
        var s = app.settings;
        GUILayout.BeginHorizontal();
        // The stop button shows how many sounds are playing and is highlighted only while any are.
        if (Button(p.Playing > 0 ? $"Stop all ({p.Playing})" : "Stop all", p.Playing > 0)) p.StopAll();
        if (Button(soundEdit ? "Done" : "Edit volumes", false, 120f)) { soundEdit = !soundEdit;
            // Leaving edit mode is the one point where the volume changes are written to the
            // library.
            if (!soundEdit) p.SaveLibrary(); }           // one manifest write, not one per slider tick
        GUILayout.EndHorizontal();
        float vol = Slider("Volume", s.soundVolume, 0f, 1f, "{0:0%}");
        // The master volume is applied on each real change and is not saved here.
        if (!Mathf.Approximately(vol, s.soundVolume)) { s.soundVolume = vol; app.ApplyAudio(); }
        Section($"Soundboard ({p.Sounds.Count})");
        if (p.Sounds.Count == 0)
        {
            Hint("No sounds yet. Put .wav, .ogg or .mp3 files in your sounds folder, then rescan.");
        }
        else
        {
            // The search box appears only above eight sounds, but the filter below always runs, so
            // an empty filter shows every sound.
            if (p.Sounds.Count > 8) soundFilter = SearchField(soundFilter, "Search sounds…");
            // Case-insensitive substring match on the file name: "bell" matches "Door_Bell".
            var shown = p.Sounds.Where(x => soundFilter.Length == 0 || x.name.IndexOf(soundFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (soundEdit)
            {
                foreach (var snd in shown)
                {
                    float v = Slider(Pretty(snd.name), snd.entry.volume, 0f, 2f, "{0:0%}");
                    // The per-sound volume goes from 0 to 2, so a clip can be set to twice its
                    // level.
                    if (!Mathf.Approximately(v, snd.entry.volume)) snd.entry.volume = v;   // applied live, written on Done
                }
            }
            else
            {
                // ChipGrid returns the clicked chip's index into the filtered list, or a negative
                // value when nothing was clicked.
                int i = ChipGrid(shown.Select(x => Pretty(x.name)).ToList(), _ => false, 2);
                // Plays by name at full level, and any error message from the player is shown as a
                // toast.
                if (i >= 0) p.Play(shown[i].name, 1f, e => Toast(e));
            }
        }
        Gap(6f);
        switch (ButtonRow("Open folder", "Rescan"))
        {
            case 0: OpenFolder(p.folder); break;
            case 1: p.Rescan(); break;
        }
        Hint("Sounds folder: " + Tilde(p.folder) + ". Redeems can play these by name (Redeems ▸ Media ▸ Play sound).");
    }

    /// <summary>Underscores become spaces and runs of whitespace collapse, so "hello_world" and
    /// "hello world" read alike.</summary>
    static string Pretty(string name) =>
        Regex.Replace(name.Replace('_', ' '), @"\s+", " ").Trim();
}
}
