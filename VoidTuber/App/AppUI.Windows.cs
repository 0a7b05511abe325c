using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using VTuber.Native;
using VTuber.Props;
using VTuber.Runtime;
using VTuber.Tracking;

namespace VTuber.App
{
    /// The interface.  Floating windows you can leave open, drag about, resize by the corner and roll
    /// up to their title bar, with camera previews, shortcut hints and confirmations drawn over the view.
    public partial class AppUI : MonoBehaviour
    {
        // ---- window state ----
        bool uiVisible = true;

        class Win  // one floating window
        {
            public string key;
            public string title;
            public string label;          // toolbar
            public string tip;             // toolbar hover
            public string icon;            // Resources path, no extension
            public System.Action draw;     // the window's rows, drawn in a scroll area; null if drawRaw
            public System.Action<Rect> drawRaw;   // a window that draws itself, e.g. the graph canvas
            public Rect rect;
            public bool open;
            public bool collapsed;          // rolled up to its title bar
            public float fullH;             // height to return to when un-collapsed
            public float contentH;
            public Vector2 scroll;
            public int id;
            public Vector2? resizeTo;       // size asked for by the corner grip or a roll-up
            public bool placed;
            public Vector2 minSize = new Vector2(340, 180);
            public Vector2 defaultSize = new Vector2(400, 640);
        }
        readonly List<Win> wins = new List<Win>();
        int focusWin = -1;

        // Every toolbar/overlay hit rect, so clicks on them don't reach the view behind.
        readonly List<Rect> uiRects = new List<Rect>();
        float saveWinAt = -1f;             // debounced save of where the windows are put

        // avatar + microphone selection
        string[] avatarFiles = new string[0];

        readonly RadialMenu radial = new RadialMenu();

        List<Vtpw.AudioSource> mics = new List<Vtpw.AudioSource>();
        List<WebcamTracker.Camera> cameras = new List<WebcamTracker.Camera>();
        string joinCode = "";

        float hiddenAt = -10f;               // a tap while hidden brings the tool bar back

        int styleVersion = -1;
        float contentW = 340f;
        readonly Dictionary<(string, GUIStyle, int), string> fitCache = new Dictionary<(string, GUIStyle, int), string>();

        readonly List<(string name, Tone tone, string msg)> statusItems = new List<(string name, Tone tone, string msg)>();
        readonly List<(string name, Tone tone, string msg)> watched = new List<(string name, Tone tone, string msg)>();
        readonly Dictionary<string, (Tone tone, float at)> soundState = new Dictionary<string, (Tone tone, float at)>();
        readonly Dictionary<string, Tone> announced = new Dictionary<string, Tone>();

        static readonly string[] FaceGroups = { "Face", "Eyes", "Eyebrows", "Eyelids", "Mouth", "Tongue" };

        static readonly (string key, string label)[] PropPlaces =
        {
            ("Head", "Head"), ("Neck", "Neck"), ("Chest", "Chest"), ("Hips", "Hips"),
            ("LeftHand", "Left hand"), ("RightHand", "Right hand"),
            ("LeftFoot", "Left foot"), ("RightFoot", "Right foot"), ("Scene", "Scene"),
        };

        static readonly (int w, int h, string label)[] Resolutions =
        {
            (1280, 720, "720p"), (1920, 1080, "1080p"), (2560, 1440, "1440p"), (1080, 1920, "Portrait"),
        };

        static readonly (string device, string label)[] VcamBackgrounds =
        {
            ("#00b140", "Green"), ("#000000", "Black"), ("#ffffff", "White"), ("#0047bb", "Blue"),
        };

        static readonly Dictionary<string, int> tabs = new Dictionary<string, int>();
        static readonly Dictionary<string, bool> folds = new Dictionary<string, bool>();
        static readonly Dictionary<string, Texture2D> iconCache = new Dictionary<string, Texture2D>();

        static readonly (string, string)[] Shortcuts =
        {
            ("R", "Expressions menu"), ("Ctrl+R", "Reset tracking"), ("Alt+C", "Reset camera"),
            ("Tab", "Hide interface"), ("F1", "Help"),
        };

        public enum Tone { Off, Ok, Busy, Warn, Error }

        void DrawWindow(int id)
        {
            // First throws if no window has this id. Only ids of windows in wins can be passed.
            var w = wins.First(x => x.id == id);
            float W = w.rect.width, H = w.rect.height;

            // The frame, shared with the other panels.
            var border = UiTheme.Border; border.a = UiTheme.IsLight ? 0.6f : 0.08f;
            var fill = UiTheme.Window; fill.a = UiTheme.PanelAlpha;
            UiTheme.FillRoundedScreen(GUIUtility.GUIToScreenRect(new Rect(0, 0, W, H)), 12, fill, border);

            var titleBar = new Rect(0, 0, W, TitleH);
            // The icon on the left, so a window is told apart at a glance.
            if (Icon(w.icon) is Texture2D icon && Repaint)
            {
                var prev = GUI.color; GUI.color = UiTheme.Accent;
                GUI.DrawTexture(new Rect(16, 13, 18, 18), icon, ScaleMode.ScaleToFit);
                GUI.color = prev;
            }
            GUI.Label(new Rect(TitleH, 0, W - 120, TitleH), w.title, winTitle);

            if (GUI.Button(new Rect(W - 40, 8, 28, 28), "✕", closeButton)) CloseWindow(w);
            if (GUI.Button(new Rect(W - 72, 8, 28, 28), w.collapsed ? "▢" : "–", closeButton))
                ToggleCollapse(w);

            // Double-clicking the title bar (anywhere that isn't an icon or a close button) rolls the
            // window up or back down.
            var e = Event.current;
            // This checks the same W-80 title area that the drag uses. Use() stops the second
            // click from also starting a drag.
            if (e.type == EventType.MouseDown && e.clickCount == 2 && new Rect(0, 0, W - 80, TitleH).Contains(e.mousePosition))
            { ToggleCollapse(w); e.Use(); }

            // A rolled-up window draws no body and no grip, so only the title bar drags it.
            if (w.collapsed) { GUI.DragWindow(titleBar); return; }

            UiTheme.FillRectLocal(new Rect(12, TitleH, W - 24, 1), UiTheme.Line);
            // The graph draws its own body; every other window is rows in a scroll area.
            if (w.drawRaw != null) w.drawRaw(new Rect(0, TitleH + 1, W, H - TitleH - 1));
            else
            {
                // The row width takes the margin, the scrollbar and its gaps off the window width.
                // This is stored for the rows that draw() lays out next.
                contentW = W - Margin - 6 - 14 - 18;
                w.scroll = ScrollArea(new Rect(Margin, 48, W - 16, H - TitleH - 14), w.scroll, ref w.contentH, w.draw);
            }

            // Resize by the corner.
            var grip = new Rect(W - 20, H - 20, 18, 18);
            GUI.Label(grip, "◢", gripStyle);
            // The grip gets its own passive control id, and GetTypeForControl passes MouseDrag and
            // MouseUp to it while it is hotControl, so a drag keeps resizing after the pointer
            // leaves the grip.
            int gc = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(gc))
            {
                case EventType.MouseDown:
                    if (grip.Contains(e.mousePosition)) { GUIUtility.hotControl = gc; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == gc)
                    {
                        // The new size builds on the pending resizeTo rather than on the rect, so
                        // drags that arrive before the window takes the new size are not lost. For
                        // example, W=400 with no pending size and delta.x=+12 gives 412, and a
                        // further +5 gives 417 even while rect.width still reads 400. Both axes
                        // are held at minSize.
                        w.resizeTo = new Vector2(Mathf.Max(w.minSize.x, (w.resizeTo?.x ?? W) + e.delta.x),
                                                 Mathf.Max(w.minSize.y, (w.resizeTo?.y ?? H) + e.delta.y));
                        saveWinAt = Time.unscaledTime + 1f;          // keep the size it's dropped at
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == gc) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }

            // Drag is registered last, so the buttons, the double-click and the grip see the mouse
            // first. The width W-80 matches the double-click area and leaves out both title
            // buttons.
            GUI.DragWindow(new Rect(0, 0, W - 80, TitleH));   // don't steal the buttons
        }

        /// A small live picture of each camera's output while there's more than one to choose between.
        void CameraThumbnails()
        {
            if (Repaint) thumbnailsSeen = true;
            // thumbnailsSeen is set before the count check, so it is true after any repaint even
            // with a single camera.
            if (app.rigs.Count < 2) return;
            const float h = 96f;
            float x = 16f;
            float y = Screen.height - h - 40;
            for (int i = 0; i < app.rigs.Count; i++)
            {
                var rig = app.rigs[i];
                var tex = rig.output.Texture;
                // The tile width keeps the output's aspect ratio. A 1920×1080 output gives
                // 96·1920/1080 ≈ 170.7 px. With no texture yet, 16:9 is assumed.
                float w = tex ? h * tex.width / tex.height : h * 16f / 9f;
                var r = new Rect(x, y, w, h);
                bool on = i == app.selectedCamera, over = r.Contains(Event.current.mousePosition);

                UiTheme.DrawShadow(r, 0.7f);
                UiTheme.DrawRounded(new RectOffset(2, 2, 2, 2).Add(r), on ? UiTheme.Accent : over ? UiTheme.SurfaceActive : UiTheme.Window, 8);
                if (Repaint)
                {
                    GUI.DrawTextureWithTexCoords(r, checker, new Rect(0, 0, r.width / 12f, r.height / 12f));
                    if (tex) GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
                }

                // A name strip under the picture, so the cameras can be told apart at a glance.
                var style = on ? rowLabelOn : rowLabel;
                // The strip is as wide as the name plus room for the dot, but never wider than the
                // tile.
                float labelW = Mathf.Min(r.width, style.CalcSize(new GUIContent(rig.def.name)).x + 30);
                var strip = new Rect(r.x, r.yMax + 5, labelW, 22);
                UiTheme.DrawRounded(strip, UiTheme.Window, 6);
                var dot = new Rect(strip.x + 8, strip.y + 7, 8, 8);
                UiTheme.DrawRounded(dot, ToneColor(rig.output.Connected || rig.output.HasVcam ? Tone.Ok : Tone.Off), 4);
                GUI.Label(new Rect(strip.x + 22, strip.y, strip.width - 24, strip.height), rig.def.name, style);

                // The invisible button over the tile is drawn after the picture, so it is the
                // click target for the whole tile.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) app.selectedCamera = i;
                uiRects.Add(new RectOffset(2, 2, 2, 27).Add(r));     // the tile and its strip
                x += w + Margin;
            }
        }

        /// The keyboard shortcuts, listed in the bottom-right corner of the view.
        void ShortcutHints()
        {
            if (!app.settings.showHints) return;
            float keyW = 0, descW = 0;
            foreach (var (k, d) in Shortcuts)
            {
                // The key column is as wide as the widest key chip plus Margin. The description
                // column is as wide as the widest description.
                keyW = Mathf.Max(keyW, chip.CalcSize(new GUIContent(k)).x + Margin);
                descW = Mathf.Max(descW, statusStyle.CalcSize(new GUIContent(d)).x);
            }
            float pad = Margin, lineH = 22;
            // The width is 24 of padding, the key column, the gap and the description column. The
            // height is 8 above and 8 below plus 22 per shortcut.
            var box = new Rect(0, 0, 24 + keyW + pad + descW, 16 + Shortcuts.Length * lineH);
            box.x = Screen.width - box.width - 14;
            box.y = Screen.height - box.height - 14;
            var bg = UiTheme.Window; bg.a = 0.82f;
            UiTheme.FillRoundedScreen(box, Margin, bg);
            for (int i = 0; i < Shortcuts.Length; i++)
            {
                var (k, d) = Shortcuts[i];
                float y = box.y + 8 + i * lineH;
                var keyR = new Rect(box.x + Margin + 2, y + 2, keyW, 18);
                UiTheme.DrawRounded(keyR, Color.clear, 4, UiTheme.Line);
                GUI.Label(keyR, k, hintKey);
                GUI.Label(new Rect(keyR.xMax + pad, y, descW + 4, lineH), d, statusStyle);
            }
        }

        /// A brief confirmation of something the user just did, fading out near the bottom of the view.
        void DrawToast()
        {
            if (toast == null || Time.unscaledTime > toastUntil) return;
            var textSize = title.CalcSize(new GUIContent(toast));
            var r = new Rect((Screen.width - textSize.x - 40) / 2f, Screen.height - 96, textSize.x + 40, 40);
            // Alpha reaches zero over the last 0.3 s. With 0.15 s left, alpha is 0.5.
            float fadeT = Mathf.Clamp01((toastUntil - Time.unscaledTime) / 0.3f);
            var prevColor = GUI.color; GUI.color = new Color(1, 1, 1, fadeT);
            UiTheme.DrawShadow(r, fadeT);
            UiTheme.DrawRounded(r, UiTheme.Window, 10, UiTheme.Line);
            GUI.Label(r, toast, toastStyle);
            GUI.color = prevColor;
        }
        void ToggleCollapse(Win w)
        {
            if (w.collapsed)
            {
                w.collapsed = false;
                // Un-rolling returns to the height saved at roll-up, but never below minSize.
                w.resizeTo = new Vector2(w.rect.width, Mathf.Max(w.minSize.y, w.fullH));
            }
            else
            {
                // fullH is taken before resizeTo shrinks the window to its title bar, so it holds
                // the full height.
                w.collapsed = true; w.fullH = w.rect.height;
                w.resizeTo = new Vector2(w.rect.width, TitleH);
            }
            // The save is pushed back one second on every toggle, so rapid toggling writes the
            // layout once.
            saveWinAt = Time.unscaledTime + 1f;            // remember it was rolled up
        }

        // ------------------------------------------------------------------ windows

        Vector2 ScrollArea(Rect area, Vector2 scroll, ref float contentH, System.Action draw)
        {
            var e = Event.current;
            float maxScroll = Mathf.Max(0, contentH - area.height);
            if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
            {
                float wheel = Input.mouseScrollDelta.y;
                // With no wheel amount, only the sign of the pixel delta is used, so such a wheel
                // moves exactly one step.
                if (Mathf.Abs(wheel) < 0.01f) wheel = -Mathf.Sign(e.delta.y);        // some wheels only report a pixel delta
                // One wheel notch scrolls by ToolbarH pixels.
                scroll.y -= wheel * ToolbarH;
                e.Use();
            }
            // This clamps against the previous repaint's content height. After content shrinks,
            // the scroll position settles one frame later.
            scroll.y = Mathf.Clamp(scroll.y, 0, maxScroll);

            GUILayout.BeginArea(area);
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, scrollV);
            GUILayout.BeginVertical(contentPad);
            draw();
            GUILayout.EndVertical();
            // Layout rects hold real values only during Repaint, so the height is measured then.
            // Wheel and clamp handling in the next event use this value.
            if (e.type == EventType.Repaint) contentH = GUILayoutUtility.GetLastRect().yMax;
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            return scroll;
        }

        // ------------------------------------------------------------------ Redeems

        /// Redeem configuration: the graphs, and the node being edited in one of them.  Two panes
        /// side by side, because building a graph and pointing at the nodes it runs belong together.
        void RedeemsWindow(Rect r)
        {
            // The graph the canvas shows, and the node being edited if it has one.  `selected` can only
            // be a node of that graph, so an edit can never be written to another graph.
            if (editor.graph == null || !app.graphs.Graphs.Contains(editor.graph))
            {
                // When there are no graphs this leaves graph null. The selection is cleared, so a
                // node from a removed graph is never kept.
                editor.graph = app.graphs.Graphs.FirstOrDefault();
                editor.selected = null;
            }
            // The left pane is 30% of the width, held between 280 and 340. For example, a width of
            // 1000 gives 300, and a width of 600 gives 280.
            float leftW = Mathf.Clamp(r.width * 0.30f, 280, 340);
            contentW = leftW - Margin - 6 - 14 - 18;            // leaves room for the scrollbar and its margin
            nodesScroll = ScrollArea(new Rect(r.x + Margin, r.y + 4, leftW - 12, r.height - 12), nodesScroll, ref nodesContentH, NodesWindow);

            // The canvas is enclosed in a group, so GraphEditor works in its own coordinates (0,0 at
            // the canvas' top-left).
            var canvasRect = new Rect(r.x + leftW, r.y + 8, r.width - leftW - 12, r.height - 20);
            // These are reset before every canvas draw, so this window never carries over values
            // left in the editor.
            editor.blockers = null;
            editor.leftInset = 0;
            GUI.BeginGroup(canvasRect);
            editor.DrawCanvas(new Rect(0, 0, canvasRect.width, canvasRect.height));
            GUI.EndGroup();

            // The first time this graph is shown, fit the camera to the whole graph; after that the
            // pan and zoom are the user's.
            if (editor.graph != framedGraph && Event.current.type == EventType.Repaint)
            {
                framedGraph = editor.graph;
                editor.FrameAll();
            }
        }

        // ------------------------------------------------------------------ empty state

        void EmptyState()
        {
            var r = new Rect(0, 0, Mathf.Min(480, Screen.width - 32), 0);
            string msg =
                app.loader.Loading ? app.loader.Status
                : avatarFiles.Length == 0 ? "Put a VNyan or VSeeFace avatar (.vsfavatar) in the avatar folder, or export a VRChat avatar from its Unity project with Tools ▸ TelbeNex ▸ Avatar Exporter. It shows up here by itself."
                : app.loader.Status == "No avatar loaded" ? "Pick one of your avatars to start." : app.loader.Status;
            float msgH = small.CalcHeight(new GUIContent(msg), r.width - 56);
            // The height is 58 for the title, plus the message, plus either 20 of padding while
            // loading or 106 for the two buttons and the help link.
            r.height = 58 + msgH + (app.loader.Loading ? 20 : 106);   // the buttons show with nothing to load
            r.x = (Screen.width - r.width) / 2f;
            r.y = (Screen.height - r.height) / 2f;

            uiRects.Add(r);                                  // it's on top of the view: the avatar must not turn
            UiTheme.DrawShadow(r);
            var border = UiTheme.Border; border.a = UiTheme.IsLight ? 0.6f : 0.08f;
            UiTheme.FillRoundedScreen(r, 12, UiTheme.Window, border);

            GUI.Label(new Rect(r.x + 28, r.y + 24, r.width - 56, 28), app.loader.Loading ? "Loading avatar…" : "No avatar loaded", bigTitle);
            GUI.Label(new Rect(r.x + 28, r.y + 56, r.width - 56, msgH), msg, small);
            // While loading, only the title and the status are shown, so nothing can start a
            // second load.
            if (app.loader.Loading) return;

            // The two paths a new user takes: eight of them would each be a decision to get wrong.
            float buttonY = r.y + 56 + msgH + 18;
            float buttonW = (r.width - 56 - 8) / 2f;
            if (GUI.Button(new Rect(r.x + 28, buttonY, buttonW, RowH), avatarFiles.Length == 0 ? "Add an avatar file…" : "Choose avatar", primaryButton))
            {
                // The "Choose avatar" path relies on wins having at least one window.
                if (avatarFiles.Length == 0) AddFiles("avatar", ".vtav .vsfavatar", VTuber.Avatar.AvatarLoader.AvatarDir, Refresh);
                else OpenWindow(wins[0]);
            }
            if (GUI.Button(new Rect(r.x + 28 + buttonW + 8, buttonY, buttonW, RowH), avatarFiles.Length == 0 ? "Open avatar folder" : "Rescan", secondaryButton))
            {
                if (avatarFiles.Length == 0) OpenFolder(VTuber.Avatar.AvatarLoader.AvatarDir);
                else Refresh();
            }
            if (GUI.Button(new Rect(r.x + 28, buttonY + RowH + 8, r.width - 56, 24), "New here? Read how to get started  (F1)", linkStyle))
                OpenHelp();
        }

        /// Open the help guide in the browser — a per-feature page when the caller knows where it is.
        void OpenHelp(string page = "")
        {
            Application.OpenURL("https://help.example/docs/" + page);
            Toast("Help opened in your browser");
        }

        /// Open a native file dialog to add files, copy them into the given folder, then rescan.
        void AddFiles(string what, string extensions, string folder, System.Action after)
        {
            // Extensions are split on single spaces, so the caller must separate them with exactly
            // one space.
            string[] exts = extensions.Split(' ');
            // Pick returns false when it cannot show a dialog. Otherwise the callback runs later
            // with the chosen paths.
            if (!FilePicker.Pick("Add " + (what == "avatar" ? "an avatar" : "a prop") + " file",
                what == "avatar" ? "Avatars" : "Props", exts, paths =>
                {
                    var added = FilePicker.CopyInto(paths, folder);
                    // The rescan runs before the toast, so the list already shows the new files
                    // when the message appears.
                    after?.Invoke();
                    Toast(added.Count == 0 ? "Nothing was added"
                        : added.Count == 1 ? "Added " + added[0]
                        : $"Added {added.Count} files");
                }))
            {
                // No dialog on this build: leave the folder open in the file manager with instructions.
                OpenFolder(folder);
                Toast("Copy the " + what + " file into this folder");
            }
        }

        static void OpenFolder(string dir)
        {
            // The folder is created first so there is something to open. A failure here is ignored
            // and the open is still tried.
            try { Directory.CreateDirectory(dir); } catch { }
            // On Windows, backslashes become slashes and three slashes go before the drive letter.
            // Elsewhere the absolute path already starts with a slash.
            Application.OpenURL(Platform.IsWindows ? "file:///" + dir.Replace('\\', '/') : "file://" + dir);
        }

        void OnDisable()
        {
            // Window places are saved only once windows exist. Settings are saved whenever app is
            // set.
            if (app != null && wins.Count > 0) SaveWindows();      // where the windows are left, for next time
            app?.settings.Save();
        }
    }

    /// The state behind the toolbar's windows.
    public partial class AppUI
    {
        readonly Dictionary<string, string> portEdits = new Dictionary<string, string>();

        readonly Dictionary<string, string> avatarDetails = new Dictionary<string, string>();
        string toggleFilter = "";
        string clipFilter = "";

        string soundFilter = "";

        float savedMusicVolume = -1;                // what it was, while being turned off for a game

        List<Vtpw.AudioApp> audioApps = new List<Vtpw.AudioApp>();
        readonly Dictionary<string, string> hexEdits = new Dictionary<string, string>();

        List<Vtpw.VirtualCam> vcams = new List<Vtpw.VirtualCam>();
        float vcamsAt = -10;
        int choiceOpenFor = -1;

        readonly Dictionary<int, float> switchAnim = new Dictionary<int, float>();
    }

    static class PathExt
    {
        /// The first of the paths that exists as a file, or null.
        public static string FirstOrDefaultExisting(this string[] paths)
        {
            // The first path that exists wins, so the order of the array is the order of
            // preference. An empty array gives null.
            foreach (var p in paths)
                if (File.Exists(p)) return p;
            return null;
        }
    }

    /// <summary>
    /// Start with Windows, through the current user's Run key.
    /// </summary>
    static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// This is the full path of the running process's main module, as written to the Run key.
        /// </summary>
        static string Exe => System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

        public static bool Enabled
        {
            get
            {
                try
                {
                    using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                    // This checks only that the value exists, not that it points at the running
                    // executable.
                    return k?.GetValue("TelbeNex") is not null;
                }
                catch { return false; }
            }
        }

        public static void Set(bool on)
        {
            try
            {
                // CreateSubKey opens the key if it exists, and makes it otherwise. Any registry
                // failure is logged, not thrown.
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                // The path is quoted so that an install path with spaces still starts as one
                // command.
                if (on) k.SetValue("TelbeNex", "\"" + Exe + "\"");
                else if (k.GetValue("TelbeNex") is not null) k.DeleteValue("TelbeNex");
            }
            catch (System.Exception ex) { Debug.LogWarning("[Autostart] " + ex.Message); }
        }
    }
}
