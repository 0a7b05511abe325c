using System;
using System.Collections;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace VTuber.App
{
    /// <summary>How the app updates itself.
    ///
    /// Every few hours it fetches the small, signed update record. That record
    /// holds the version, the download, its size and its hash. The app uses the
    /// record only when the signature matches.
    ///
    /// Windows — the app downloads the zip into the app folder, checks it and
    /// unpacks it to <c>_update</c> inside the app folder. Closing the app starts
    /// the update helper, which swaps the folders. If you press [Restart now] the
    /// helper gets <c>--restart</c> and starts the new version after the swap.
    ///
    /// Linux — the app downloads the new AppImage next to the old one, makes it
    /// executable and puts it in place, keeping the old file as a backup.</summary>
    public class Updater : MonoBehaviour
    {
        public enum State { Off, Idle, Checking, UpToDate, Available, Downloading, Installing, Ready, Error }
        public State state = State.Off;
        public Manifest Latest { get; private set; }
        public string Status { get; private set; } = "";
        public float Progress { get; private set; }
        public ReleaseInfo Release { get; private set; }
        public bool Enabled => Release != null;

        const string PublicKeyXml = "<RSAKeyValue><Modulus>3WrSFEPcabUsESCF6E0I4GmCsW0NrqfFg98vK7a0rZ+fXbQHTNdEckyTOWVdAuh7ZwnSZ2lcs8e/7yDugP4lBvL3oRxg3r/oBte5bFGuuH4a1V9y8FRR25fCC1qc+qJCks9hEKv1MKpD5/FvDvxNRKksAzC46wJjAEBaUr4D3+BzgRYfbcw1mGmI9NcPeRPeWgrJ6JYgAprYh4oEa9T5gD0j6Q8ac0N+/OPdzVDOlvyrhARZQwO0FsceC4TfMNcsVHkL7blx2cLGztDEAIPcSPu8fSou48DADcfjCNhD4+02DoZrfoWyPuIPlo97BXLR0UgsspJLQQuAKmMRQNiOZ39X/jcCn6AsugQmKy7aecMKRxaQmTCKB4DG5KElypeaD/uSYM99MCgZafx29SLhNhwktvQMorF+HN3J3jrFjsZFtd474Ddz42HriyOkFF0K63zPFfkZMR5PJ3aF6bVsgFUIgmH2u3CWpp39oVBi8+RS1uK1+k2AP//XEttT5lAr</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Three numeric parts of one to four digits each, plus an optional tag after a dash. For
        /// example, "0.2.0-alpha.7" matches, but "1.2" and "v1.2.3" do not.
        /// </summary>
        static readonly Regex VersionRx = new Regex(@"^\d{1,4}\.\d{1,4}\.\d{1,4}(-[0-9A-Za-z.]{1,32})?$");
        /// <summary>
        /// The file name may contain no slashes. It is appended straight to the update URL and
        /// names the download, so it cannot reach another path on the server.
        /// </summary>
        static readonly Regex FileRx = new Regex(Windows ? @"^[0-9A-Za-z._-]{1,128}\.zip$" : @"^[0-9A-Za-z._-]{1,128}\.AppImage$");
        /// <summary>
        /// 2L &lt;&lt; 30 is 2 × 2^30 = 2,147,483,648 bytes (2 GiB). A record that claims a larger
        /// size is refused before any download starts.
        /// </summary>
        const long MaxDownload = 2L << 30;

        /// <summary>
        /// This flag makes StartHelper run at most once, even though both Restart and
        /// OnApplicationQuit can call it during the same shutdown.
        /// </summary>
        bool helperStarted;

        // 6 hours
        static readonly TimeSpan Every = TimeSpan.FromHours(6);

        [Serializable]
        public class ReleaseInfo { public string version, channel, updateUrl; }

        [Serializable]
        public class Manifest
        {
            public string version, channel, released, notes;
            public string file; public string sha256; public long size;
        }

        /// <summary>Split a version like `0.2.0-alpha.7` into its numbers and
        /// its tag. Everything after the `-` is the tag.</summary>
        internal static string[] Parts(string v, out string pre)
        {
            // Only the first dash splits the version. In "1.0.0-rc-2", the tag is "rc-2".
            int dash = v.IndexOf('-');
            pre = dash < 0 ? null : v.Substring(dash + 1);
            // With no dash, the whole string is split. The caller treats a missing or unparsable
            // part as 0.
            return (dash < 0 ? v : v.Substring(0, dash)).Split('.');
        }

        // ---- Windows ---------------------------------------------------

        static bool Windows => Native.Platform.IsWindows;
        static string AppDir => System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, ".."));
        static string Staging => System.IO.Path.Combine(AppDir, "_update");

        /// <summary>Absolute path of the AppImage, or null. <c>$APPIMAGE</c> is
        /// the real file — <c>Application.dataPath</c> points inside a read-only
        /// mount.</summary>
        public static string AppImagePath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("APPIMAGE");
                // An empty or stale APPIMAGE counts as "not an AppImage", so the Linux updater
                // stays off rather than writing into a wrong place.
                return p != null && p.Length > 0 && System.IO.File.Exists(p) ? p : null;
            }
        }

        // ---- life ------------------------------------------------------

        void Start()
        {
            // release.json is only present in packaged builds.
            try
            {
                string p = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "release.json"));
                if (System.IO.File.Exists(p)) Release = JsonUtility.FromJson<ReleaseInfo>(System.IO.File.ReadAllText(p));
            }
            catch (Exception e) { Debug.LogWarning("[Update] release.json: " + e.Message); }
            // Updates stay Off unless a packaged release.json provides an update URL. When Release
            // is left null, Enabled is false, and CheckNow does nothing.
            if (Release == null || string.IsNullOrEmpty(Release.updateUrl))
            {
                Release = null; state = State.Off; Status = "Development build — updates are off";
                return;
            }
            if (!Release.updateUrl.StartsWith("https://") && !Release.updateUrl.StartsWith("file://"))
            {
                Release = null; state = State.Off; Status = "Update address must be https"; return;
            }
            // On Linux, the AppImage file itself is replaced. Without that file there is nothing
            // to install into, so updates stay off.
            if (!Windows && AppImagePath == null)
            {
                Release = null; state = State.Off; Status = "Updates work when the app runs as its AppImage"; return;
            }
            state = State.Idle; Status = "Not checked yet";
            StartCoroutine(Loop());
        }

        IEnumerator Loop()
        {
            yield return new WaitForSecondsRealtime(8f);                    // let the app settle first
            while (true)
            {
                // No re-check happens during a download or install, or once an update is Ready. A
                // new check would overwrite Latest and state while they are still in use.
                if (state != State.Downloading && state != State.Installing && state != State.Ready) yield return Check();
                yield return new WaitForSecondsRealtime((float)Every.TotalSeconds);
            }
        }

        public void CheckNow()
        {
            // Like the timed loop, no check runs while an update is Ready: it would set the state
            // back to Available and the staged update would not be applied at quit.
            if (Enabled && state != State.Checking && state != State.Downloading && state != State.Installing && state != State.Ready)
                StartCoroutine(Check());
        }

        /// <summary>Ask the server for the latest record and whether it's newer.
        ///
        /// Downloads the record and its signature, checks the signature, then
        /// validates the fields. A record for another channel is ignored; one
        /// that fails the checks leaves <c>Latest</c> as it was before.</summary>
        IEnumerator Check()
        {
            state = State.Checking; Status = "Checking for updates…";
            string baseUrl = Release.updateUrl.TrimEnd('/');
            byte[] body = null; byte[] sig = null;
            using (var req = UnityWebRequest.Get(baseUrl + "/latest.json"))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Fail("Couldn't reach the update server (" + req.error + ")"); yield break; }
                body = req.downloadHandler.data;
            }
            using (var req = UnityWebRequest.Get(baseUrl + "/latest.json.sig"))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Fail("Update signature missing"); yield break; }
                // The signature file is base64 text. Surrounding whitespace, such as a trailing
                // newline, is trimmed before decoding.
                try { sig = Convert.FromBase64String(req.downloadHandler.text.Trim()); }
                catch { Fail("Update signature unreadable"); yield break; }
            }
            // The record is capped at 64 KiB (65,536 bytes) and is never parsed until the RSA
            // signature over its exact bytes has passed.
            if (body == null || body.Length > 64 * 1024 || !Verify(body, sig))
            {
                Fail("The update isn't signed by the developer — ignored"); yield break;
            }
            Manifest m;
            try { m = JsonUtility.FromJson<Manifest>(Encoding.UTF8.GetString(body)); }
            catch { m = null; }
            // Each field is validated after the signature check. The hash must be exactly 64
            // lowercase hex characters, because it is compared as a string with Sha256's lowercase
            // output.
            if (m == null || !VersionRx.IsMatch(m.version ?? "") || !FileRx.IsMatch(m.file ?? "")
                || m.size <= 0 || m.size > MaxDownload || !Regex.IsMatch(m.sha256 ?? "", "^[0-9a-f]{64}$"))
            {
                Fail("Update information is invalid"); yield break;
            }
            // The channel filter only applies when both sides name a channel. If either is empty,
            // any channel is accepted.
            if (!string.IsNullOrEmpty(m.channel) && !string.IsNullOrEmpty(Release.channel) && m.channel != Release.channel)
            {
                state = State.UpToDate; Status = "Up to date"; yield break;        // wrong channel, ignore quietly
            }
            // Latest is set even when the record is not newer, so the UI can show what the server
            // offers.
            Latest = m;
            if (Compare(m.version, Product.Version) > 0)
            {
                state = State.Available; Status = "Version " + m.version + " is available";
                Debug.Log("[Update] " + m.version + " available (running " + Product.Version + ")");
            }
            else { state = State.UpToDate; Status = "Up to date (" + Product.Version + ")"; }
        }

        public void DownloadAndInstall()
        {
            // An install only starts from a verified, newer record. This also blocks starting
            // twice while one is already running.
            if (state != State.Available) return;
            StartCoroutine(Windows ? InstallWindows() : Install());
        }

        // ---------------- Windows ----------------

        /// <summary>Download to <c>_update.zip</c> in the app folder, check size
        /// and hash, unpack on a worker thread. The running app is never
        /// touched — the helper swaps folders after it exits.</summary>
        IEnumerator InstallWindows()
        {
            var m = Latest;
            string appDir = AppDir;
            // The zip is downloaded into the app folder itself. This doubles as the write-access
            // test just below.
            string part = System.IO.Path.Combine(appDir, "_update.zip");
            if (!System.IO.File.Exists(System.IO.Path.Combine(appDir, "vtl-update.exe")))
            { Fail("Can't update: vtl-update.exe is missing from the app folder"); yield break; }
            // can we write there at all? (Program Files)
            try { System.IO.File.WriteAllText(part, ""); System.IO.File.Delete(part); }
            catch { Fail("Can't update: no write access to " + appDir + " — move the VoidTuber folder somewhere in your user folder"); yield break; }
            state = State.Downloading; Progress = 0; Status = "Downloading " + m.version + "…";
            using (var req = new UnityWebRequest(Release.updateUrl.TrimEnd('/') + "/" + m.file, "GET"))
            {
                req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    Progress = req.downloadProgress;
                    // This cap stops a server that sends more bytes than the signed size. The
                    // exact size and hash are checked afterwards.
                    if ((long)req.downloadedBytes > m.size) { req.Abort(); break; }
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                { try { System.IO.File.Delete(part); } catch { } Fail("Download failed (" + req.error + ")"); yield break; }
            }
            state = State.Installing; Status = "Checking the download…";
            // A frame is yielded so the "Checking" status is drawn before hashing blocks the main
            // thread.
            yield return null;
            // Both size and SHA-256 must match the signed record, or the file is deleted and
            // nothing is unpacked.
            if (new System.IO.FileInfo(part).Length != m.size || Sha256(part) != m.sha256)
            { try { System.IO.File.Delete(part); } catch { } Fail("The download doesn't match the signed update — not installed"); yield break; }
            Status = "Unpacking…";
            // Extraction runs off the main thread. The main thread polls the task every frame
            // until it finishes.
            var unpack = Task.Run(() => Unpack(part, Staging));
            while (!unpack.IsCompleted) yield return null;
            try { System.IO.File.Delete(part); } catch { }
            // Unpack reports an error by returning a message, or by throwing. In both cases the
            // partial staging folder is removed, so the helper never sees it.
            if (unpack.IsFaulted || unpack.Result != null)
            {
                try { if (System.IO.Directory.Exists(Staging)) System.IO.Directory.Delete(Staging, true); } catch { }
                Fail("Couldn't unpack the update: " + (unpack.Exception?.InnerException?.Message ?? unpack.Result));
                yield break;
            }
            state = State.Ready;
            Status = "Version " + m.version + " is ready — it's installed when you restart or close the app";
            Debug.Log("[Update] unpacked " + m.version);
        }

        /// <summary>Extract into <paramref name="dest"/>, refusing anything that
        /// points outside it (zip-slip). Returns null on success, an error
        /// message on failure. Worker thread.</summary>
        static string Unpack(string zip, string dest)
        {
            // Any earlier staging folder is wiped first, so files from an older update cannot mix
            // with this one.
            if (System.IO.Directory.Exists(dest)) System.IO.Directory.Delete(dest, true);
            System.IO.Directory.CreateDirectory(dest);
            // A trailing separator is added so that a sibling such as "_update2" cannot pass the
            // prefix check.
            string root = System.IO.Path.GetFullPath(dest) + System.IO.Path.DirectorySeparatorChar;
            using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
                foreach (var e in z.Entries)
                {
                    string n = e.FullName.Replace('\\', '/');
                    int slash = n.IndexOf('/');
                    // Entries are expected inside one top folder. For example, "VoidTuber/Data/x"
                    // becomes "Data/x", and a root-level file is skipped.
                    if (slash < 0) continue;                 // top-level item (the folder itself)
                    string rel = n.Substring(slash + 1);     // strip the top folder
                    if (rel.Length == 0 || rel.EndsWith("/")) continue;
                    string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(dest, rel));
                    // The full resolved path must stay under the staging root. An entry containing
                    // ".." that escapes it stops the whole unpack.
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "a file points outside the app folder";
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    e.ExtractToFile(path, true);
                }
            // The exe check rejects a zip with the wrong layout, for example one missing the top
            // folder.
            if (!System.IO.File.Exists(System.IO.Path.Combine(dest, "VoidTuber.exe"))) return "VoidTuber.exe isn't in it";
            return null;
        }

        /// <summary>Start the helper against the staged update. The helper exe
        /// is copied to temp first — it replaces the original.</summary>
        bool StartHelper(bool restart)
        {
            if (helperStarted) return true;
            try
            {
                string appDir = AppDir;
                string src = System.IO.Path.Combine(appDir, "vtl-update.exe");
                // The temp name includes this process id, so two instances do not overwrite each
                // other's helper copy.
                string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    $"vtl-update-{System.Diagnostics.Process.GetCurrentProcess().Id}.exe");
                System.IO.File.Copy(src, tmp, true);
                var args = new System.Collections.Generic.List<string>
                    { System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), Staging, appDir };
                if (restart) args.Add("--restart");
                Native.ChildProcess.Start(tmp, args, Native.ChildProcess.Pipes.None);
                helperStarted = true;
                Debug.Log("[Update] helper started" + (restart ? " (restart)" : ""));
                return true;
            }
            catch (Exception e) { Fail("Couldn't start the update helper: " + e.Message); return false; }
        }

        /// <summary>Normal close: the helper waits for the process to exit,
        /// then swaps the folders — an unpacked update is never lost.</summary>
        void OnApplicationQuit()
        {
            // The helper is started only for a fully unpacked update. A failed unpack sets Error
            // and deletes the staging folder, so nothing happens then.
            if (Windows && state == State.Ready && System.IO.Directory.Exists(Staging)) StartHelper(false);
        }

        // ---------------- Linux ----------------

        IEnumerator Install()
        {
            var m = Latest;
            string target = AppImagePath;
            if (target == null) { Fail("Not running as an AppImage"); yield break; }
            string dir = System.IO.Path.GetDirectoryName(target);
            // The download is kept as a dot-file in the same directory, so the final rename stays
            // on one filesystem.
            string part = System.IO.Path.Combine(dir, "." + System.IO.Path.GetFileName(target) + ".update");
            string previous = System.IO.Path.Combine(dir, "." + System.IO.Path.GetFileName(target) + ".previous");
            // can we write there at all?
            try { System.IO.File.WriteAllText(part, ""); System.IO.File.Delete(part); }
            catch { Fail("Can't update: no write access to " + dir); yield break; }
            state = State.Downloading; Progress = 0; Status = "Downloading " + m.version + "…";
            using (var req = new UnityWebRequest(Release.updateUrl.TrimEnd('/') + "/" + m.file, "GET"))
            {
                req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    Progress = req.downloadProgress;
                    if ((long)req.downloadedBytes > m.size) { req.Abort(); break; }   // hard cap
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success) { try { System.IO.File.Delete(part); } catch { } Fail("Download failed (" + req.error + ")"); yield break; }
            }
            state = State.Installing; Status = "Checking the download…";
            yield return null;
            // The same size and hash check as on Windows is done before the file is made
            // executable or moved.
            if (new System.IO.FileInfo(part).Length != m.size || Sha256(part) != m.sha256)
            { try { System.IO.File.Delete(part); } catch { } Fail("The download doesn't match the signed update — not installed"); yield break; }
            // executable (octal 0755), then swap — keep the old file as <name>.previous
            bool ok = Native.ChildProcess.Chmod(part, 493);
            // A failed backup is only logged. The swap still goes ahead.
            try { System.IO.File.Copy(target, previous, true); }
            catch (Exception e) { Debug.LogWarning("[Update] backup: " + e.Message); }
            // The rename is skipped if chmod failed, so a non-executable file never replaces the
            // app.
            ok = ok && Native.ChildProcess.Rename(part, target);
            if (!ok) { try { System.IO.File.Delete(part); } catch { } Fail("Couldn't replace the app file"); yield break; }
            state = State.Ready; Status = "Version " + m.version + " is installed — restart to use it";
            Debug.Log("[Update] installed " + m.version);
        }

        /// <summary>Start the (new) AppImage and close this process: the new one
        /// is already running when the old one quits.</summary>
        public void Restart()
        {
            if (Windows)
            {
                // The update was downloaded and checked already — start the helper now,
                // which waits for this process to exit, swaps the folders and, with
                // --restart, starts the new version.
                if (state == State.Ready && System.IO.Directory.Exists(Staging) && StartHelper(true))
                    Application.Quit();
                return;
            }
            string target = AppImagePath;
            if (target == null) { Fail("App file not found"); return; }
            // The new process is started before quitting. If starting it throws, the app keeps
            // running and shows the error.
            try { Native.ChildProcess.StartDetached(target, null); Application.Quit(); }
            catch (Exception e) { Fail("Couldn't restart: " + e.Message); }
        }

        void Fail(string why) { state = State.Error; Status = why; Debug.LogWarning("[Update] " + why); }

        // ---- crypto ------------------------------------------

        static bool Verify(byte[] data, byte[] sig)
        {
            if (sig == null) return false;
            try
            {
                // The PublicKeyXml key is loaded, and the signature is verified against the data's
                // SHA-256 digest (RSA PKCS#1 v1.5).
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch (Exception e) { Debug.LogWarning("[Update] signature check: " + e.Message); return false; }
        }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = System.IO.File.OpenRead(path))
                return string.Concat(sha.ComputeHash(f).Select(b => b.ToString("x2")));
        }

        /// <summary>Semver — three numbers compare numerically, then a pre-release
        /// tag against the release version is lower.</summary>
        public static int Compare(string a, string b)
        {
            // A null version counts as "0", which compares as 0.0.0.
            var aParts = Parts(a ?? "0", out string aTag); var bParts = Parts(b ?? "0", out string bTag);
            for (int i = 0; i < 3; i++)
            {
                // A missing or non-numeric part counts as 0. For example, "1.2.3" against "1.10.0"
                // gives 2 < 10, so -1.
                int x = i < aParts.Length && int.TryParse(aParts[i], out var px) ? px : 0;
                int y = i < bParts.Length && int.TryParse(bParts[i], out var py) ? py : 0;
                if (x != y) return x.CompareTo(y);
            }
            // A release ranks above any of its tags. For example, 1.0.0-rc.1 < 1.0.0.
            if (aTag == null || bTag == null) return aTag != null ? -1 : bTag != null ? 1 : 0;   // a tag is lower than the release
            var sa = aTag.Split('.'); var sb = bTag.Split('.');
            for (int i = 0; i < Math.Max(sa.Length, sb.Length); i++)
            {
                // A shorter tag ranks lower when the shared fields are equal. For example, alpha <
                // alpha.1.
                if (i >= sa.Length) return -1;
                if (i >= sb.Length) return 1;
                bool na = int.TryParse(sa[i], out var pa), nb = int.TryParse(sb[i], out var pb);
                // Numeric fields compare as numbers and rank below text fields. Text fields
                // compare ordinally. For example, alpha.2 < alpha.10, and 1 < beta.
                int c = na && nb ? pa.CompareTo(pb) : na ? -1 : nb ? 1 : string.CompareOrdinal(sa[i], sb[i]);
                if (c != 0) return c;
            }
            return 0;
        }
    }
}
