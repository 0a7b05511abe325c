/*
 * Scans a dance folder for subfolders that hold a VMD body motion and an audio file, then plays a
 * chosen one on the loaded humanoid avatar. Reload builds the sorted Dances list. Play stops
 * anything already running and starts a coroutine that loads the motion with merged facial morphs,
 * the camera track, the whole audio clip and any lyrics, adds a Dancer to the avatar and starts
 * the music. After that, each LateUpdate turns music time (or clock time if the audio did not
 * start) into a 30 fps frame and drives the dancer, face overrides, dance camera and lyric line,
 * stopping at the end of the track. Stop undoes all of this, and it raises Finished only when a
 * dance had actually started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using VTuber.App;
using VTuber.Audio;
using VTuber.Avatar;
using VTuber.Native;
using VTuber.Runtime;
using Vtpw = VTuber.Native.Vtpw;

namespace VTuber.Mmd
{
    /// <summary>Plays a dance bundle on the loaded avatar + drives lyrics and the dance camera.</summary>
    [DefaultExecutionOrder(200)]
    public class MmdPlayer : MonoBehaviour
    {
        /// <summary>A folder-based dance bundle: motion.vmd + music + optional camera.vmd / facial.vmd /
        /// lyrics.json. Files are matched by name keywords so any dance pack style works.</summary>
        [Serializable] public class Dance
        {
            /// <summary>
            /// Guess sets title to the same folder name as name, and Reload sorts Dances by title.
            /// </summary>
            public string name, title;                 // title = folder name
            /// <summary>
            /// These are full paths. Guess always fills motion and music, and sets camera and
            /// subtitles to "" when no matching file exists.
            /// </summary>
            public string motion, camera, music, subtitles;
            /// <summary>
            /// Paths of facial VMDs whose morph tracks PlayRoutine merges into the body motion's
            /// morphs; this is empty when the folder has none.
            /// </summary>
            public string[] facial = new string[0];
            public int index;
        }

        /// <summary>
        /// Reload clears and refills this list, sorted by title ignoring case.
        /// </summary>
        public List<Dance> Dances { get; } = new List<Dance>();
        /// <summary>
        /// Progress or error text for the UI. Stop clears it only when it starts with "Dancing", so
        /// load errors stay visible.
        /// </summary>
        public string Status { get; private set; } = "";
        /// <summary>
        /// Set only once the music has been started; it is null while loading and after Stop.
        /// </summary>
        public Dance Playing { get; private set; }

        public bool showLyrics = true;
        public bool useDanceCamera = true;
        /// <summary>
        /// Copied to the music source only when a dance starts, so a change during a dance takes
        /// effect on the next one.
        /// </summary>
        public float volume = 0.8f;

        /// <summary>Fires when a dance starts.</summary>
        public event Action<Dance> Started;
        // Fires once when a started dance stops.
        public event Action<Dance> Finished;
        /// <summary>
        /// Motion of the current dance with its facial morphs merged in; LateUpdate uses lastFrame
        /// from it when there is no clip.
        /// </summary>
        Vmd vmd;
        // Music playback progress (0..1).
        public float Time01 => musicSource && musicSource.clip ? musicSource.time / musicSource.clip.length : 0f;
        // Bus the dance music is routed to.
        public AudioBus MusicBus { get => musicTap ? musicTap.bus : null; set { if (musicTap) musicTap.bus = value; } }
        /// <summary>
        /// Seconds into the clip by the audio source. In clock-fallback mode this still reads the
        /// source, not the clock.
        /// </summary>
        public float Elapsed => musicSource && musicSource.clip ? musicSource.time : 0f;
        public float Length => musicSource && musicSource.clip ? musicSource.clip.length : 0f;
        /// <summary>
        /// When clockFallback is set, dance time is Time.time minus clockStart, which is Time.time
        /// at the moment music playback was requested.
        /// </summary>
        bool clockFallback; float clockStart;
        Dancer dancer; AppController app; AudioSource musicSource;
        AudioBusTap musicTap;
        /// <summary>
        /// Starts as the motion VMD's camera and is replaced by a separate camera file's track when
        /// one loads; it is null whenever no dance is running.
        /// </summary>
        CameraTrack camTrack; // effective camera track (bundle or VMD's own)

        /// <summary>
        /// Shape read from lyrics.json by JsonUtility; start and end are seconds compared against
        /// the dance time.
        /// </summary>
        [Serializable] class SubFile { public string dance; public SubLine[] lines = new SubLine[0]; }
        [Serializable] class SubLine { public float start, end; public string text; }
        /// <summary>
        /// Null when the dance has no lyrics file or the file failed to parse; LateUpdate then
        /// shows nothing.
        /// </summary>
        SubFile subs;
        /// <summary>
        /// Built lazily by SetLyric on the first non-empty line.
        /// </summary>
        Text lyricText;

        public string Folder
        {
            get
            {
                // A non-empty mmdDanceDir setting wins; otherwise dances live in a "dances" folder
                // under the product data directory.
                var mmd = app.settings.mmdDanceDir;
                if (!string.IsNullOrEmpty(mmd)) return mmd;
                return Path.Combine(Product.DataDir, "dances");
            }
        }

        void Awake()
        {
            // Folder and the playback code read app.settings, app.loader, app.face and app.pose,
            // so an AppController is expected on the same object.
            app = GetComponent<AppController>();
            var go = new GameObject("DanceMusic"); go.transform.SetParent(transform, false);
            // The music has its own child object with a 2D source (spatialBlend 0) plus a bus tap,
            // so MusicBus can reroute it.
            musicSource = go.AddComponent<AudioSource>();
            musicSource.playOnAwake = false; musicSource.spatialBlend = 0f;
            musicTap = go.AddComponent<AudioBusTap>();
            // Runs at once so Dances is filled before any UI reads it.
            Reload();
        }

        public void Reload()
        {
            Dances.Clear();
            var folder = Folder;
            // If creation fails, the exception is swallowed and the Exists check below leaves
            // Dances empty.
            try { Directory.CreateDirectory(folder); } catch { }
            if (!Directory.Exists(folder)) return;
            // Only immediate subfolders become dances. A folder that throws is logged and skipped,
            // so one bad pack does not hide the rest.
            foreach (var dir in Directory.GetDirectories(folder))
            {
                try { var d = Guess(dir); if (d != null) Dances.Add(d); }
                catch (Exception ex) { Debug.LogWarning("[MMD] " + Path.GetFileName(dir) + ": " + ex.Message); }
            }
            Dances.Sort((a, b) => string.Compare(a.title, b.title, StringComparison.OrdinalIgnoreCase));
            Debug.Log("[MMD] " + Dances.Count + " dances in " + folder);
        }

        static Dance Guess(string dir)
        {
            // The search is recursive, so packs with nested motion/ or sound/ folders are still
            // found.
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            var vmds = files.Where(f => f.EndsWith(".vmd", StringComparison.OrdinalIgnoreCase)).ToList();
            // Takes the first wav, ogg or mp3 in enumeration order; the format is chosen later by
            // extension.
            var audio = files.FirstOrDefault(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase));
            // Body motion: not camera/facial/lip; prefer "character" files, then the shortest path.
            var motion = vmds.Where(f => !LowerFileName(f).Contains("camera") && !LowerFileName(f).Contains("facial") && !LowerFileName(f).Contains("lip"))
                .OrderByDescending(i => LowerFileName(i).Contains("character")).ThenBy(i => i.Length).FirstOrDefault();
            // Example: with camera.vmd, Miku_Character.vmd and m.vmd, camera is excluded, and
            // Miku_Character.vmd wins over the shorter path because it contains "character".
            // Without a body VMD or an audio file the folder is not a dance.
            if (motion == null || audio == null) return null;
            return new Dance
            {
                name = Path.GetFileName(dir), title = Path.GetFileName(dir),
                motion = motion, music = audio,
                camera = vmds.FirstOrDefault(f => LowerFileName(f).Contains("camera")) ?? "",
                facial = vmds.Where(f => LowerFileName(f).Contains("facial")).ToArray(),
                subtitles = files.FirstOrDefault(f => LowerFileName(f) == "lyrics.json") ?? "",
            };
        }

        /// <summary>
        /// Keywords are matched on the file name only, so a folder called "camera" does not exclude
        /// the motions inside it.
        /// </summary>
        internal static string LowerFileName(string f) => Path.GetFileName(f).ToLowerInvariant();

        // ---------------------------------------------------------------------
        public void Play(Dance d) { Stop(); StartCoroutine(PlayRoutine(d)); }

        /// <summary>
        /// Every early exit before the Dancer is added only sets Status, leaving the avatar
        /// untouched. Play has already called Stop, so the previous clip is gone.
        /// </summary>
        IEnumerator PlayRoutine(Dance d)
        {
            var avatar = app.loader.Current;
            if (!avatar || !app.loader.Animator || !app.loader.Animator.isHuman)
            { Status = "Load a humanoid avatar first"; yield break; }
            Status = "Loading " + d.title + "…";

            try
            {
                // Morph tracks already in the body motion are kept. Between facial files, the
                // first one to supply a key wins.
                vmd = Vmd.Load(d.motion);
                foreach (var f in d.facial ?? new string[0])
                    if (File.Exists(f)) foreach (var kv in Vmd.Load(f).morphs) if (!vmd.morphs.ContainsKey(kv.Key)) vmd.morphs[kv.Key] = kv.Value;
            }
            catch (Exception ex) { Status = "VMD error: " + ex.Message; yield break; }
            camTrack = vmd.camera;
            // A missing or broken camera file only logs a warning and keeps the motion's own
            // track; a file with no camera track also keeps it.
            if (!string.IsNullOrEmpty(d.camera) && File.Exists(d.camera))
            { try { camTrack = Vmd.Load(d.camera).camera ?? camTrack; } catch (Exception ex) { Debug.LogWarning("[MMD] camera: " + ex.Message); } }

            // Audio: load fully, no streaming.
            var type = d.music.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? AudioType.MPEG
                     : d.music.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(d.music).AbsoluteUri, type))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Status = "Music error: " + req.error; yield break; }
                musicSource.clip = DownloadHandlerAudioClip.GetContent(req);
            }
            subs = null;
            if (!string.IsNullOrEmpty(d.subtitles) && File.Exists(d.subtitles))
            { try { subs = JsonUtility.FromJson<SubFile>(File.ReadAllText(d.subtitles)); } catch { } }

            // Any running action ends before the pose system is switched into dancing mode and
            // sent to rest.
            if (app.action) app.action.EndNow();
            app.pose.dancing = true;
            // Head weight is zeroed so the face driver does not steer the head while the VMD moves
            // it. On setup failure it is restored right here, because Stop restores it only once
            // started is true.
            savedHeadWeight = app.face.headWeight; app.face.headWeight = 0f;
            app.pose.GoToRest();
            dancer = avatar.AddComponent<Dancer>();
            // Stop runs while started is still false, so it neither restores the view nor raises
            // Finished.
            if (!dancer.Setup(vmd)) { Status = "Avatar skeleton not supported for MMD"; app.face.headWeight = savedHeadWeight; Stop(); yield break; }
            dancer.CenterOnSpot();
            dancer.frame = 0;

            // The view is saved before any framing changes so Stop can put it back. Without a
            // camera track, or with the dance camera off, a fixed full-body frame is used instead.
            SaveView();
            if (camTrack == null || !useDanceCamera) FullBodyView();

            // started is set just before playback begins, and LateUpdate does nothing until it is
            // true.
            Playing = d; started = true; musicSource.volume = volume;
            musicSource.Play();
            // If the source is not playing right after Play, the dance is timed by the clock from
            // this frame.
            clockFallback = !musicSource.isPlaying;
            clockStart = Time.time;
            if (clockFallback) Debug.LogWarning("[MMD] audio didn't start — timing the dance by the clock");
            Status = "Dancing: " + d.title;
            Started?.Invoke(d);
            Debug.Log(string.Format("[MMD] {0}: {1} bone keys, {2} frames, morphs [{3}], camera {4}, scale {5:0.0000}, head {6:0.000}, root scale {7}",
                d.title, vmd.boneFrameCount, vmd.lastFrame, string.Join(",", vmd.morphs.Keys),
                camTrack == null ? "none" : camTrack.frames.Length + " keys", dancer.Scale, dancer.HeadHeight,
                avatar.transform.lossyScale));
        }

        /// <summary>
        /// VMD keys are counted in 30 fps frames; for example, t = 2.5 s gives frame 75.
        /// </summary>
        const float FPS = 30f;

        void LateUpdate()
        {
            // The idle path still clears the lyric, so a line left from a stopped dance
            // disappears.
            if (!started || dancer == null)
            {
                SetLyric("");
                return;
            }
            // If the clip stops right after starting, time the dance by the clock instead.
            if (!clockFallback && !musicSource.isPlaying && musicSource.time == 0f && Time.time - clockStart < 1.5f)
            { clockFallback = true; Debug.LogWarning("[MMD] audio stopped immediately — timing the dance by the clock"); }
            float t = clockFallback ? Time.time - clockStart : musicSource.time;
            dancer.frame = t * FPS;
            ApplyMorphs(dancer.frame);
            if (CameraActive) ApplyCamera(dancer.frame);

            if (showLyrics && subs != null)
            {
                // A line stays up 0.4 s past its end, so a line from 10 to 12 s shows until 12.4
                // s. If lines overlap, the earlier one in the file wins.
                var line = subs.lines.FirstOrDefault(l => t >= l.start && t <= l.end + 0.4f);
                var text = line?.text?.Trim() ?? "";
                SetLyric(text);
            }
            else SetLyric("");

            // In clock mode, the dance ends when elapsed time reaches the clip length. Otherwise
            // it ends when the source has stopped with its time at 0 or within 0.05 s of the end.
            bool done = clockFallback ? (musicSource.clip != null && t >= musicSource.clip.length)
                      : !musicSource.isPlaying && (musicSource.clip == null || musicSource.time == 0 || musicSource.time >= musicSource.clip.length - 0.05f);
            // With no clip at all, the dance stops 15 frames (0.5 s) past the motion's last key.
            if (done || (musicSource.clip == null && dancer.frame > vmd.lastFrame + 15)) Stop();
        }

        /// <summary>VMD face keys → avatar blend shapes, driven through the face driver's override layer.
        /// Vowel keys prefer the avatar's own viseme shapes.</summary>
        readonly HashSet<string> morphKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys written last frame are removed first, so a morph absent from this frame's mapping
        /// does not stick. Values are clamped to 0..1, and when several presets hit the same shape
        /// the largest wins: Blink 0.3 and BlinkL 0.8 give EyeClosedLeft 0.8.
        /// </summary>
        void ApplyMorphs(float frame)
        {
            var face = app.face;
            var info = face ? face.info : null;
            if (!info) return;
            foreach (var k in morphKeys) face.Overrides.Remove(k);
            morphKeys.Clear();
            foreach (var kv in vmd.morphs)
            {
                float v = Mathf.Clamp01(kv.Value.Sample(frame));
                foreach (var key in MorphTargets(kv.Key, info))
                {
                    morphKeys.Add(key);
                    face.Overrides[key] = face.Overrides.TryGetValue(key, out float o) ? Mathf.Max(o, v) : v;
                }
            }
        }

        IEnumerable<string> MorphTargets(string preset, VTAvatar info)
        {
            // Uses the avatar's viseme shape at slot i only if the array is long enough, the name
            // is non-empty and the face has that shape; otherwise it returns the fallback name.
            string Viseme(int i, string fallback)
            {
                var n = info.visemeBlendShapes != null && info.visemeBlendShapes.Length > i ? info.visemeBlendShapes[i] : null;
                return !string.IsNullOrEmpty(n) && app.face.HasShape(n) ? n : fallback;
            }
            // Matching is case-sensitive. Any other preset passes through unchanged as a shape
            // name, and one preset can yield two shapes, as Blink does.
            switch (preset)
            {
                case "A": yield return Viseme(10, "JawOpen"); break;
                case "I": yield return Viseme(12, "I"); break;
                case "U": yield return Viseme(14, "LipPucker"); break;
                case "E": yield return Viseme(11, "E"); break;
                case "O": yield return Viseme(13, "LipFunnel"); break;
                case "Blink": yield return "EyeClosedLeft"; yield return "EyeClosedRight"; break;
                case "BlinkL": yield return "EyeClosedLeft"; break;
                case "BlinkR": yield return "EyeClosedRight"; break;
                default: yield return preset; break;
            }
        }

        public void Stop()
        {
            // Captured before the reset so Finished reports the dance that was actually playing.
            var was = started ? Playing : null;
            // This also cancels a PlayRoutine still loading, so calling Play during a load
            // abandons the earlier dance.
            StopAllCoroutines();
            // The clip is destroyed because each dance loads a fresh one.
            if (musicSource) { musicSource.Stop(); if (musicSource.clip) { Destroy(musicSource.clip); musicSource.clip = null; } }
            if (dancer) Destroy(dancer);
            dancer = null;
            if (app.face)
            {
                foreach (var k in morphKeys) app.face.Overrides.Remove(k);
                // Head weight goes back only if playback had begun; the setup-failure path
                // restores it itself.
                if (started) app.face.headWeight = savedHeadWeight;
            }
            morphKeys.Clear();
            camTrack = null;
            if (app.pose) app.pose.dancing = false;
            // View is restored only after a started dance, since SaveView ran only on that path.
            if (started) RestoreView();
            started = false; Playing = null;
            SetLyric("");
            if (Status.StartsWith("Dancing")) Status = "";
            if (was != null) Finished?.Invoke(was);
        }

        /// <summary>True while a dance owns the camera.</summary>
        public bool CameraActive => started && dancer != null && camTrack != null && useDanceCamera;
        /// <summary>
        /// One-line state dump; clock shows whether timing has fallen back to the clock.
        /// </summary>
        public string CameraDebug => $"started={started} dancer={dancer != null} track={camTrack != null} use={useDanceCamera} clock={clockFallback}";

        void ApplyCamera(float frame)
        {
            // tl is the camera target, ang holds Euler angles in radians, dist is the distance
            // from the target and fov is the field of view.
            camTrack.Sample(frame, out var tl, out var ang, out var dist, out var fov);
            // VMD camera: angle in radians.
            var rot = Quaternion.AngleAxis(-ang.x * Mathf.Rad2Deg, Vector3.right)
                    * Quaternion.AngleAxis(-ang.y * Mathf.Rad2Deg, Vector3.up)
                    * Quaternion.AngleAxis(-ang.z * Mathf.Rad2Deg, Vector3.forward);
            // The camera sits dist along the rotated forward axis from the target; x and z of this
            // offset are negated below, as are those of the target.
            var off = rot * new Vector3(0, 0, dist);
            // With a head height of 1.6, each vertical VMD unit becomes 0.1; below 0.01 the
            // dancer's Scale is used instead.
            var heightScale = dancer.HeadHeight > 0.01f ? dancer.HeadHeight / 16f : dancer.Scale;
            var localPos = new Vector3(-tl.x * dancer.Scale, tl.y * heightScale, -tl.z * dancer.Scale)
                         + new Vector3(dancer.Shift.x, 0, dancer.Shift.z)
                         + new Vector3(-off.x, off.y, -off.z) * heightScale;
            var dancerT = dancer.transform;
            // Position and rotation are taken into the dancer's local space, and the 180° turn
            // about Y faces the camera toward the dancer.
            app.cam.transform.SetPositionAndRotation(dancerT.TransformPoint(localPos),
                                                     dancerT.rotation * Quaternion.Euler(0, 180, 0) * rot);
            // Clamped to 1..150 degrees so a bad key cannot produce a degenerate projection.
            app.cam.fieldOfView = Mathf.Clamp(fov, 1f, 150f);
            // Ease the mesh pivot down by the dancer's sink amount.
            var mp = dancer.MeshPivot;
            // Eases at a rate of 3 per second toward -Sink, so the pivot settles over several
            // frames rather than jumping.
            mp.localPosition = Vector3.Lerp(mp.localPosition, new Vector3(0, -dancer.Sink, 0), Time.deltaTime * 3f);
        }

        // Whole-body framing for dances without a dance camera.
        public void FullBodyView()
        {
            var c = app.settings.Main;
            var head = app.loader.Animator.GetBoneTransform(HumanBodyBones.Head);
            // hy is the head top estimate: the head bone plus 0.25, or 1.7 when there is no head
            // bone.
            float hy = head ? head.position.y + 0.25f : 1.7f;
            c.pivot = new Vector3(0, hy * 0.52f, 0); c.pitch = 0; c.yaw = 0;
            float half = c.fov * 0.5f * Mathf.Deg2Rad;
            // Fits 0.62·hy into half the vertical field of view; for example, hy = 1.8 and fov =
            // 30° give 1.116 / tan 15° ≈ 4.17.
            c.distance = hy * 0.62f / Mathf.Tan(half);
            app.ApplyLook();
        }

        /// <summary>
        /// Keeps a copy of the main camera settings; RestoreView copies only the framing back and
        /// then clears it, so a second restore does nothing.
        /// </summary>
        public void SaveView() { savedView = app.settings.Main.Clone(); }
        public void RestoreView()
        {
            if (savedView == null) return;
            app.settings.Main.CopyFramingFrom(savedView);
            app.ApplyLook(); savedView = null;
        }
        CameraDef savedView;

        void SetLyric(string text)
        {
            if (lyricText == null)
            {
                // Nothing is built while the text is empty, so dances without lyrics never create
                // the canvas.
                if (string.IsNullOrEmpty(text)) return;
                var go = new GameObject("Lyrics");
                go.transform.SetParent(transform);
                var canvas = go.AddComponent<Canvas>();
                // The canvas is drawn 0.3 in front of the app camera and scales against the
                // 1080-pixel height of the 1920×1080 reference.
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = app.cam;
                canvas.planeDistance = 0.3f;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 1f;
                var lineGo = new GameObject("Line");
                lineGo.transform.SetParent(go.transform, false);
                lyricText = lineGo.AddComponent<Text>();
                lyricText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                lyricText.fontSize = 46;
                lyricText.alignment = TextAnchor.LowerCenter;
                lyricText.color = Color.white;
                lyricText.horizontalOverflow = HorizontalWrapMode.Wrap;
                var outline = lineGo.AddComponent<Outline>();
                outline.effectColor = new Color(0, 0, 0, 0.85f);
                outline.effectDistance = new Vector2(2, -2);
                var rt = lyricText.rectTransform;
                // The lyric box spans 10%–90% of the width and 4%–20% of the height, with text
                // anchored to its bottom centre.
                rt.anchorMin = new Vector2(0.1f, 0.04f);
                rt.anchorMax = new Vector2(0.9f, 0.2f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            // The text is assigned only when it changes, since LateUpdate calls this every frame.
            if (lyricText.text != text) lyricText.text = text;
        }

        // ---------------------------------------------------------------------
        bool started;                       // audio playback committed (finish detection)
        /// <summary>
        /// Written in PlayRoutine just before head weight is zeroed; the default of 1 is used if
        /// Stop restores before any save.
        /// </summary>
        float savedHeadWeight = 1f;         // FaceDriver.headWeight is 0 during dancing, restored afterwards
    }
}
