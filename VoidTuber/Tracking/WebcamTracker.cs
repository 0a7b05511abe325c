/*
 * Runs and supervises the external tracker process. Launch resolves the tracker folder, builds the
 * command line and starts the process with piped stdin, stdout and stderr. While Wanted is set,
 * Update relaunches it after an exit, with a backoff that grows on quick failures. On Windows,
 * except for rgb: sources, a CameraFeed is opened first and Launch returns early; Update then
 * launches once the feed is ready. Output lines are queued under a lock and parsed in Update:
 * [status] lines fill Fps, FacePercent and related properties, and other lines go to the capped
 * Log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using VTuber.Native;
using VTuber.Util;

namespace VTuber.Tracking
{
    // Runs the bundled tracker binary with --managed: it sends webcam tracking to the
    // app's own VMC receiver over loopback.
    //
    // The OSC comes back through that receiver, so the mapping code that drives the
    // model is the same one used for any other tracking source.
    public class WebcamTracker : MonoBehaviour
    {
        // Settings.
        public string source = "pipewire";
        /// <summary>
        /// Passed to the tracker as --port; its default matches TrackingInputs.vmcPort, where the
        /// tracker's VMC output is read back.
        /// </summary>
        public int port = 39539;
        public int fps = 30;
        public string invert = "";
        public bool hands = true;
        public bool body = true;

        // Read by the settings window.
        public string Status { get; private set; } = "Off";
        public float Fps { get; private set; }
        public float FacePercent { get; private set; }
        public float HandsPercent { get; private set; }
        public float BodyPercent { get; private set; }
        public bool Calibrated { get; private set; }
        public string TrackerDir { get; private set; }
        /// <summary>
        /// Holds at most the 60 latest timestamped lines; AddLog drops the oldest.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        // Returns the prebuilt tracker directory: a saved folder, the tracker/ next to
        // the build's data, or a repo checkout's.
        public static string FindTrackerDir(string configured)
        {
            // Tried in order; the first directory holding both the executable and the face model
            // wins and is returned as a full path. Returns null when none match.
            string[] candidates = {
                configured,
                Path.Combine(Application.dataPath, "..", "tracker"),
                Path.Combine(Application.dataPath, "..", "..", "..", "tracker"),
            };
            foreach (string c in candidates)
            {
                if (!string.IsNullOrEmpty(c) && IsNative(c)) return Path.GetFullPath(c);
            }
            return null;
        }

        static string NativeExe =>
            Platform.IsWindows ? "bin/vtl-tracker.exe" : "bin/vtl-tracker";

        static bool IsNative(string dir)
        {
            return File.Exists(Path.Combine(dir, NativeExe))
                && File.Exists(Path.Combine(dir, "models", "face_landmarker.task"));
        }

        // ----- cameras ---------------------------------------------------------
        public struct Camera { public string node, description; }

        /// <summary>
        /// On Windows, names get a win: prefix that Launch strips. Elsewhere, pw-dump's JSON is
        /// scanned for Video/Source nodes backed by a V4L2 or libcamera path, with the description
        /// falling back to node.name.
        /// </summary>
        public static List<Camera> ListCameras()
        {
            List<Camera> cams = new List<Camera>();
            // Windows: Unity's webcam list, which CameraFeed opens by name.
            if (Platform.IsWindows)
            {
                foreach (var d in WebCamTexture.devices)
                    cams.Add(new Camera { node = "win:" + d.name, description = d.name });
                return cams;
            }
            try
            {
                var (code, stdout) = ChildProcess.Run("pw-dump", Array.Empty<string>(), 3000);
                // A failing command or output that is not a JSON array yields an empty list; an
                // exception is logged and whatever was collected is returned.
                if (code != 0 || !(Json.Parse(stdout) is List<object> nodes)) return cams;
                foreach (object node in nodes)
                {
                    object props = Json.Get(node, "info.props");
                    if (Json.Str(props, "media.class", "") != "Video/Source") continue;
                    if (string.IsNullOrEmpty(Json.Str(props, "api.v4l2.path", "")) &&
                        string.IsNullOrEmpty(Json.Str(props, "api.libcamera.path", ""))) continue;
                    cams.Add(new Camera { node = Json.Str(props, "node.name", ""), description = Json.Str(props, "node.description", Json.Str(props, "node.name", "")) });
                }
            }
            catch (Exception e) { Debug.LogWarning($"[Webcam] camera list: {e.Message}"); }
            return cams;
        }

        // ----- the webcam itself -------------------------------------------------
        // On Windows the webcam is read by CameraFeed and handed to the tracker over
        // TCP, unless the source is an rgb: one.
        bool UseFeed => Platform.IsWindows && !source.StartsWith("rgb:");
        CameraFeed feed;
        bool waitingForFeed;
        /// <summary>
        /// Remembers the configured directory while Launch waits for the feed.
        /// </summary>
        string pendingDir;

        // ----- process -----------------------------------------------------------
        ChildProcess proc;
        /// <summary>
        /// Volatile because it is also set from the process's Exited callback.
        /// </summary>
        volatile bool exited;
        float startedAt;
        /// <summary>
        /// Counts consecutive exits within 10 s of starting; drives the retry backoff.
        /// </summary>
        int quickFailures;
        /// <summary>
        /// A positive value is the unscaledTime of a scheduled launch; -1 means none is scheduled.
        /// </summary>
        float restartAt = -1f;
        readonly Queue<string> lines = new Queue<string>();

        // Wanted = the tracker should be running; it is relaunched when it exits.
        public bool Wanted { get; private set; }
        public bool Running => proc != null && !exited;

        public void StartTracker(string configuredDir = null)
        {
            Wanted = true;
            // A fresh start resets the backoff to its shortest wait.
            quickFailures = 0;
            Launch(configuredDir);
        }

        public void StopTracker()
        {
            // Clearing Wanted and restartAt first keeps Update from scheduling or running a
            // relaunch.
            Wanted = false;
            restartAt = -1f;
            waitingForFeed = false;
            Kill();
            if (feed) feed.Close();
            Status = "Off";
            Fps = 0; FacePercent = 0; Calibrated = false;
            HandsPercent = 0; BodyPercent = 0;
        }

        // Stop then start again, e.g. after changing the webcam source.
        public void Restart()
        {
            if (!Wanted) return;   // not running and not wanted: nothing to restart
            Kill();
            Launch(TrackerDir);
        }

        public void Recalibrate()
        {
            if (!Running) return;
            try
            {
                proc.WriteLine("recal");
                // Stays false until a later [status] line reports calibrated.
                Calibrated = false;
                AddLog("recalibrating — look at the camera");
            }
            catch (Exception e) { AddLog("recalibrate failed: " + e.Message); }
        }

        void Launch(string configuredDir)
        {
            // Killing first ensures only one tracker process runs.
            Kill();
            if (UseFeed)
            {
                if (!feed) feed = gameObject.AddComponent<CameraFeed>();
                // "win:Name" yields Name. Any other source leaves it empty, so wantChanged stays
                // false and whatever device the feed has open is accepted.
                string wantName = source.StartsWith("win:") ? source.Substring(4) : "";
                bool wantChanged = wantName != "" && feed.DeviceName != wantName;
                if (!feed.Ready || wantChanged)
                {
                    // The feed is reopened only on the first wait, a device change or after an
                    // error; otherwise the open in progress is left alone. Update calls
                    // Launch(pendingDir) once the feed is ready.
                    if (!waitingForFeed || wantChanged || feed.Error != null)
                        feed.Open(wantName, fps);
                    waitingForFeed = true;
                    pendingDir = configuredDir;
                    Status = "Starting the webcam…";
                    return;
                }
            }
            // Resolved on every launch; relaunches pass TrackerDir back as the configured folder,
            // so the same directory is tried first.
            TrackerDir = FindTrackerDir(configuredDir);
            if (TrackerDir == null)
            {
                Status = Platform.IsWindows ? "Tracker not found (needs tracker\\bin\\vtl-tracker.exe next to VoidTuber.exe)"
                       : "Tracker not found (needs tracker/bin/vtl-tracker)";
                AddLog(Status);
                return;
            }

            string exe = Path.Combine(TrackerDir, NativeExe);
            // In feed mode the tracker reads frames from the feed's TCP port at the feed's size.
            // Otherwise the source value is wrapped in quotes with its own double quotes removed.
            string args = UseFeed
                ? $"--managed --port {port} --fps {fps} --source tcp:{feed.Port} --size {feed.Width}x{feed.Height} " +
                  $"--hands {(hands ? 1 : 0)} --body {(body ? 1 : 0)}"
                : $"--managed --port {port} --fps {fps} --source \"{source.Replace("\"", "")}\" " +
                  $"--hands {(hands ? 1 : 0)} --body {(body ? 1 : 0)}";
            if (!string.IsNullOrEmpty(invert)) args += $" --invert \"{invert.Replace("\"", "")}\"";

            // GLOG_minloglevel and TF_CPP_MIN_LOG_LEVEL set to 2 suppress the info and warning
            // output of glog and TensorFlow.
            var env = new Dictionary<string, string>
            {
                ["GLOG_minloglevel"] = "2",
                ["TF_CPP_MIN_LOG_LEVEL"] = "2",
            };

            try
            {
                exited = false;
                proc = ChildProcess.Start(exe, ChildProcess.SplitArgs(args),
                    ChildProcess.Pipes.Stdin | ChildProcess.Pipes.Stdout | ChildProcess.Pipes.Stderr,
                    env, TrackerDir);
                proc.OutputLine += l => { lock (lines) lines.Enqueue(l); };
                proc.ErrorLine += l => { lock (lines) lines.Enqueue(l); };
                // Only this process's exit counts: a killed predecessor can exit after it started.
                var started = proc;
                proc.Exited += () => { if (proc == started) exited = true; };
                // Compared in Update to tell a quick failure from a normal exit.
                startedAt = Time.unscaledTime;
                Status = "Starting…";
                AddLog($"started (pid {proc.Id}) source={source}");
            }
            catch (Exception e)
            {
                proc = null;
                Status = "Couldn't start tracker: " + e.Message;
                AddLog(Status);
            }
        }

        void Kill()
        {
            if (proc == null) return;
            // proc is cleared before waiting, so Update never handles this process's exit. Closing
            // stdin asks the tracker to stop, and it is killed if it has not exited after 1500 ms.
            // Errors are ignored.
            var p = proc; proc = null;
            try
            {
                if (!p.HasExited)
                {
                    p.CloseStdin();
                    if (!p.WaitForExit(1500)) p.Kill(false);
                }
            }
            catch { }
            // Left true with proc null, so Running is false and Update's exit branch, which needs
            // proc, is not entered.
            exited = true;
        }

        void Update()
        {
            // Lines queued by the process callbacks are handled here on the main thread, under the
            // same lock.
            lock (lines)
                while (lines.Count > 0) Handle(lines.Dequeue());

            if (waitingForFeed && feed)
            {
                // If tracking was stopped meanwhile, it just stops waiting. On a feed error it
                // retries in 10 s via restartAt, and when the feed is ready it launches with the
                // saved directory.
                if (!Wanted) { waitingForFeed = false; }
                else if (feed.Error != null)
                {
                    waitingForFeed = false;
                    Status = feed.Error;
                    AddLog(feed.Error);
                    restartAt = Time.unscaledTime + 10f;   // back off, it may just be busy
                }
                else if (feed.Ready)
                {
                    waitingForFeed = false;
                    AddLog("webcam " + feed.DeviceName + " ready");
                    Launch(pendingDir);
                }
            }

            if (proc != null && exited)
            {
                int code = proc.ExitCode;
                bool quick = Time.unscaledTime - startedAt < 10f;
                // A run of at least 10 s resets the count.
                quickFailures = quick ? quickFailures + 1 : 0;
                proc = null;
                Fps = 0; FacePercent = 0;
                if (Wanted)
                {
                    // The wait is 3 * 2^(n-1) s, capped at 60: n of 0 or 1 gives 3 s, 2 gives 6, 3
                    // gives 12, 5 gives 48, and 6 or more gives 60.
                    float wait = Mathf.Min(60f, 3f * Mathf.Pow(2f, Mathf.Max(0, quickFailures - 1)));
                    Status = $"Tracker stopped (exit {code}) — retrying in {wait:0}s";
                    restartAt = Time.unscaledTime + wait;
                }
                AddLog($"exited with code {code}");
            }

            // restartAt is cleared before Launch, which may itself wait for the feed again.
            if (Wanted && proc == null && restartAt > 0 && Time.unscaledTime >= restartAt)
            {
                restartAt = -1f;
                Launch(TrackerDir);
            }
        }

        void Handle(string line)
        {
            // Space-separated key=value pairs follow the 8-character prefix. For example,
            // "[status] fps=29.5 face=80 calibrated=1" sets Fps 29.5, FacePercent 80, Calibrated
            // true and Status "Tracking". Unparseable values read as 0 and unknown keys are
            // ignored.
            if (line.StartsWith("[status]"))
            {
                foreach (var kv in line.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = kv.Split('=');
                    if (pair.Length != 2) continue;
                    float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
                    if (pair[0] == "fps") Fps = v;
                    else if (pair[0] == "face") FacePercent = v;
                    else if (pair[0] == "calibrated") Calibrated = v > 0f;
                    else if (pair[0] == "hands") HandsPercent = v;
                    else if (pair[0] == "body") BodyPercent = v;
                }
                // The first failing check wins: no frames (fps under 1), then a face seen in under
                // 5% of frames, then calibration.
                Status = Fps < 1f ? "Running — no camera frames"
                       : FacePercent < 5f ? "Running — no face found"
                       : Calibrated ? "Tracking" : "Calibrating — look at the camera";
                return;
            }
            // Start-up chatter from the logging library.
            if (line.StartsWith("WARNING: All log messages before absl") || line.StartsWith("W0000") || line.StartsWith("I0000"))
                return;
            AddLog(line);
            // The text after "camera:" is shown in the status, e.g. "camera: Front" gives
            // "Starting… Front".
            if (line.Contains("camera:"))
                Status = "Starting… " + line.Substring(line.IndexOf("camera:") + 7).Trim();
        }

        void AddLog(string s)
        {
            Log.Add(DateTime.Now.ToString("HH:mm:ss ") + s);
            if (Log.Count > 60) Log.RemoveAt(0);
            Debug.Log("[Webcam] " + s);
        }

        /// <summary>
        /// The tracker process is stopped both when the component is destroyed and on quit.
        /// </summary>
        void OnDestroy()   { Kill(); }
        void OnApplicationQuit() { Kill(); }
    }
}
