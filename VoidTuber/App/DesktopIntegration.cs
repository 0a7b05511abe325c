/*
 * Keeps a Linux application menu launcher and its icon under the XDG data directory, and runs
 * native multi-select open-file dialogs. Refresh first replaces an entry left under the older id.
 * It then rewrites the current entry whenever its Exec line no longer names the running AppImage.
 * FilePicker runs the dialog on a background thread (comdlg32 on Windows, kdialog or zenity
 * elsewhere) and queues the result. The main thread must call Poll to run the callback and clear
 * Open. CopyInto brings picked files into a folder and returns their base names.
 */
using System;
using System.IO;
using System.Linq;

namespace VTuber.App
{
    /// <summary>
    /// Linux only: keeps the application menu entry pointed at the AppImage we
    /// are actually running from, so a manually-dropped update with a new name
    /// does not leave the menu launching a file that no longer exists.
    /// </summary>
    public static class DesktopIntegration
    {
        const string Id = "app.voidtuber.VoidTuber";
        const string OldId = "space.example.VTuberLinux";
        /// <summary>
        /// Uses XDG_DATA_HOME when it is set and non-empty, otherwise Home/.local/share, so an
        /// unset variable gives ~/.local/share/applications/app.voidtuber.VoidTuber.desktop.
        /// </summary>
        static string DataHome =>
            Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
            ? x : Path.Combine(Product.Home, ".local/share");
        static string DesktopPath(string id) => Path.Combine(DataHome, "applications", id + ".desktop");
        static string IconPath(string id) => Path.Combine(DataHome, "icons/hicolor/256x256/apps", id + ".png");
        static string DesktopFile => DesktopPath(Id);
        static string IconFile => IconPath(Id);

        /// <summary>
        /// True only when Updater reports an AppImage path, which is the only thing the launcher
        /// can point at.
        /// </summary>
        public static bool Available => Updater.AppImagePath != null;
        public static bool Installed => File.Exists(DesktopFile);

        /// <summary>Migrates/renews the entry if needed.</summary>
        public static void Refresh()
        {
            if (!Available) return;
            try
            {
                // The pre-rename entry is removed whether or not the current
                // one exists, or the grid keeps two launchers after updating.
                if (File.Exists(DesktopPath(OldId)))
                {
                    File.Delete(DesktopPath(OldId));
                    if (File.Exists(IconPath(OldId))) File.Delete(IconPath(OldId));
                    // Rewriting right after the delete means a migrated user always ends up with a
                    // current entry, even if none existed before.
                    Install();
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Desktop] " + e.Message); }
            // Refresh only renews an entry the user already has and never creates one unless it is
            // migrating.
            if (!Installed) return;
            try
            {
                var content = File.ReadAllText(DesktopFile);
                // Compares against the same Quote form that Install writes, so a path with spaces
                // or quotes still matches its own Exec line.
                if (!content.Contains(Quote(Updater.AppImagePath)))
                    Install();
            }
            catch { }
        }

        /// <summary>
        /// Returns true once the .desktop file is written; the icon copy is optional and a missing
        /// icon does not fail the install.
        /// </summary>
        public static bool Install()
        {
            var image = Updater.AppImagePath;
            if (image == null) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile));
                // The icon only exists inside the mounted image; copy it out
                // so the menu can still show it.
                var appdir = Environment.GetEnvironmentVariable("APPDIR");
                // Without APPDIR no icon is copied, and the entry is still written; Icon= names
                // the id, so the theme lookup finds IconFile if an earlier install left one.
                var icon = string.IsNullOrEmpty(appdir) ? null : Path.Combine(appdir, "voidtuber.png");
                if (icon != null && File.Exists(icon))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(IconFile));
                    // Overwrite is on so a newer image replaces the icon of the previous one.
                    File.Copy(icon, IconFile, true);
                }
                // StartupWMClass lets the desktop match the running window to this launcher.
                File.WriteAllText(DesktopFile,
                    "[Desktop Entry]\n" +
                    "Type=Application\n" +
                    "Name=VoidTuber\n" +
                    "Comment=VTuber avatar app\n" +
                    "Exec=" + Quote(image) + "\n" +
                    "Icon=app.voidtuber.VoidTuber\n" +
                    "Categories=AudioVideo;Video;\n" +
                    "Terminal=false\n" +
                    "StartupWMClass=VoidTuber.x86_64\n");
                return true;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Desktop] " + e.Message); return false; }
        }

        public static void Remove()
        {
            // Deletes the launcher first; if that throws, the icon is left in place and the error
            // is swallowed.
            try { File.Delete(DesktopFile); File.Delete(IconFile); } catch { }
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled; a"b becomes "a\"b".
        /// </summary>
        static string Quote(string path) => "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>True on Windows, or when the session has a pipewire socket.</summary>
        public static bool PipeWireRunning()
        {
            if (VTuber.Native.Platform.IsWindows) return true;
            var run = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            return !string.IsNullOrEmpty(run) && File.Exists(Path.Combine(run, "pipewire-0"));
        }
    }

    /// <summary>
    /// Native open-file dialog. It runs on its own thread and hands the picked
    /// files back through the main thread.
    /// </summary>
    public static class FilePicker
    {
        /// <summary>
        /// Filled by dialog threads and drained only by Poll on the main thread, so callbacks never
        /// run on the dialog thread.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> done = new();

        #region Windows
        [System.Runtime.InteropServices.DllImport("comdlg32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool GetOpenFileNameW([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] OpenFileName ofn);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern System.IntPtr GetActiveWindow();
        /// <summary>
        /// GetActiveWindow answers for the calling thread, so the handle has to be captured on the
        /// main thread; the dialog thread would get none.
        /// </summary>
        static System.IntPtr owner;

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        class OpenFileName
        {
            /// <summary>
            /// OPENFILENAMEW layout in field order; declaring it as a class passes it by reference
            /// so the In/Out marshalling returns the dialog's updates.
            /// </summary>
            public int lStructSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OpenFileName));
            public System.IntPtr hwndOwner, hInstance;
            public string lpstrFilter, lpstrCustomFilter;
            public int nMaxCustFilter, nFilterIndex;
            public System.IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir, lpstrTitle;
            public int Flags;
            public short nFileOffset, nFileExtension;
            public string lpstrDefExt;
            public System.IntPtr lCustData, lpfnHook;
            public string lpTemplateName;
            public System.IntPtr pvReserved;
            public int dwReserved, FlagsEx;
        }

        static System.Collections.Generic.List<string> WinOpenDialog(string title, string filterName, string[] extensions)
        {
            // Extensions carry their dot, so ".png" and ".jpg" become "*.png;*.jpg".
            var patterns = string.Join(";", System.Linq.Enumerable.Select(extensions, e => "*" + e));
            // 64 KiB holds the 32768 UTF-16 characters promised in nMaxFile.
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(64 * 1024);
            try
            {
                // A leading NUL gives the dialog an empty initial file name.
                System.Runtime.InteropServices.Marshal.WriteInt16(buffer, 0);
                var ofn = new OpenFileName
                {
                    hwndOwner = owner,
                    lpstrFilter = filterName + " (" + patterns + ")\0" + patterns + "\0All files\0*.*\0\0",
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = 32768,
                    lpstrTitle = title,
                    lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Flags = 0x00000008 | 0x00080000 | 0x00001000 | 0x00000800 | 0x00000200,
                };
                // Cancel and errors both return false and give an empty list.
                if (!GetOpenFileNameW(ofn)) return new System.Collections.Generic.List<string>();
                var parts = new System.Collections.Generic.List<string>();
                // Offset counts characters: adding the string length plus the loop's +1 skips the
                // NUL. For "C:\d\0a.png\0b.png\0\0" the reads start at 0, 5 and 11, and the empty
                // string at 17 stops the loop.
                for (int offset = 0; ; offset += 1)
                {
                    var p = System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer + offset * 2);
                    if (string.IsNullOrEmpty(p)) break;
                    parts.Add(p);
                    offset += p.Length;
                }
                // A single entry is the full path of the one chosen file.
                if (parts.Count == 1) return System.Linq.Enumerable.Where(parts, File.Exists).ToList();
                // first element is the folder when several were chosen
                return System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(parts.Skip(1), f => Path.Combine(parts[0], f)), File.Exists).ToList();
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        #endregion

        /// <summary>kdialog or zenity, the one Available found; cancel gives an empty list.</summary>
        static System.Collections.Generic.List<string> UnixOpenDialog(string title, string filterName, string[] extensions)
        {
            // The Unix tools take space-separated patterns, e.g. "*.png *.jpg".
            var patterns = string.Join(" ", extensions.Select(e => "*" + e));
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // kdialog is preferred when both tools are on PATH.
            string kdialog = Find("kdialog");
            var args = kdialog != null
                ? $"--getopenfilename \"{home}\" \"{patterns}|{filterName}\" --multiple --separate-output --title \"{title}\""
                : $"--file-selection --multiple \"--title={title}\" \"--filename={home}/\" \"--file-filter={filterName} ({patterns}) | {patterns}\"";
            var (code, stdout, _) = VTuber.Native.ChildProcess.Run(kdialog ?? Find("zenity"), args, int.MaxValue);
            // kdialog prints one path a line, zenity separates them with '|'.
            return code != 0 ? new System.Collections.Generic.List<string>()
                : stdout.Split(new[] { '\n', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(File.Exists).ToList();
        }

        /// <summary>
        /// True from Pick until Poll runs the queued action, so a second Pick meanwhile opens
        /// nothing.
        /// </summary>
        public static bool Open { get; private set; }

        /// <summary>
        /// Searches PATH directories in order and returns the first hit, falling back to /usr/bin
        /// when PATH is unset.
        /// </summary>
        static string Find(string exe) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(':')
            .Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);

        public static bool Available => VTuber.Native.Platform.IsWindows || Find("kdialog") != null || Find("zenity") != null;

        /// <summary>Multiselect file dialog; the callback runs on the main thread.</summary>
        public static bool Pick(string title, string filterName, string[] extensions, Action<System.Collections.Generic.List<string>> onPicked)
        {
            // While a dialog is up, this returns true without queuing anything, so the second
            // caller's callback never runs.
            if (Open) return true;
            // No dialog here: false lets the caller fall back.
            if (!Available) return false;
            // Set before the thread starts so a Pick in the same frame is already blocked.
            Open = true;
            var thread = new System.Threading.Thread(() =>
            {
                var files = new System.Collections.Generic.List<string>();
                try
                {
                    files = VTuber.Native.Platform.IsWindows ? WinOpenDialog(title, filterName, extensions)
                                                             : UnixOpenDialog(title, filterName, extensions);
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[FilePicker] " + e.Message); }
                // Open is cleared even after a cancel or failure, but the callback runs only when
                // at least one file came back.
                done.Enqueue(() => { Open = false; if (files.Count > 0) onPicked(files); });
            }) { IsBackground = true, Name = "file dialog" };
            // COM/shell dialogs want an STA thread.
            if (VTuber.Native.Platform.IsWindows) thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return true;
        }

        /// <summary>
        /// Call every frame from the main thread; it also captures the dialog owner there on
        /// Windows.
        /// </summary>
        public static void Poll()
        {
            if (VTuber.Native.Platform.IsWindows) CaptureOwner();
            while (done.TryDequeue(out var action)) action();
        }

        public static void CaptureOwner()
        {
            // The first non-zero handle is kept for every later dialog.
            if (owner == System.IntPtr.Zero) owner = GetActiveWindow();
        }

        /// <summary>
        /// Returns names without extension, including files already in the folder; a file that
        /// fails is logged and left out. Two sources with the same file name land on one target,
        /// the later one winning, and both ids are added.
        /// </summary>
        public static System.Collections.Generic.List<string> CopyInto(System.Collections.Generic.IEnumerable<string> files, string folder)
        {
            Directory.CreateDirectory(folder);
            var ids = new System.Collections.Generic.List<string>();
            foreach (var file in files)
            {
                try
                {
                    var target = Path.Combine(folder, Path.GetFileName(file));
                    // A file already in place is not copied onto itself.
                    if (Path.GetFullPath(file) == Path.GetFullPath(target)) { ids.Add(Path.GetFileNameWithoutExtension(file)); continue; }
                    // Copying to a .part name first means a failed copy never leaves a
                    // half-written file under the real name.
                    File.Copy(file, target + ".part", true);
                    // File.Move without the overwrite flag throws if the target exists, hence the
                    // delete.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(target + ".part", target);
                    ids.Add(Path.GetFileNameWithoutExtension(file));
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[FilePicker] " + file + ": " + e.Message); }
            }
            return ids;
        }
    }
}
