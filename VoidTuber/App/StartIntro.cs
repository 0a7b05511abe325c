/*
 * Plays a startup video as a full-screen overlay and can pause it partway while the avatar loads.
 * Begin stores the avatar callbacks and loads the shader. Update then moves through the phases: it
 * waits for the splash screen, prepares a VideoPlayer, plays, may hold, and ends. Every timeout,
 * error, skip or end of the clip goes through Finish. Finish starts the avatar load if that has
 * not happened yet and then destroys the component, and OnDestroy releases the player, texture and
 * material. OnGUI draws the current state through the shader on each repaint, and the static
 * Active flag shows whether the overlay is up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

namespace VTuber.App
{
    /// The animation that plays as the app starts.
    ///
    /// It starts once the engine's splash screen has finished. The video is a .webm with an
    /// alpha channel, rendered into a 1920 x 1620 texture and drawn over the whole screen by
    /// the VTLIntro shader. At HoldAt the video pauses and the avatar is loaded; playback goes
    /// on once the avatar is in and the frame rate has settled.
    public class StartIntro : MonoBehaviour
    {
        /// <summary>
        /// Holding is the only phase that goes back to Playing. Done is terminal, and Update and
        /// LateUpdate return at once while in it.
        /// </summary>
        enum Phase
        {
            WaitingForSplash,
            Preparing,
            Playing,
            Holding,
            Done
        }

        // The point in the video where it pauses while the avatar loads.
        private const float HoldAt = 2.25f;

        // If the video is not prepared after this long, the intro is given up.
        private const float PrepareTimeout = 4f;

        // If the video time stops moving for this long, the intro is given up.
        private const float StallTimeout = 3f;

        // The longest the video is held while the avatar loads.
        private const float HoldTimeout = 30f;

        /// <summary>
        /// Counted from loadedAt, the first hold frame on which the avatar is no longer loading,
        /// not from the start of the hold.
        /// </summary>
        private const float SettleTimeout = 3f;

        // After the avatar has loaded, the hold ends once this many short frames in a row show
        // that the frame rate has settled, or after SettleTimeout.
        private const float SmoothFrame = 0.05f;
        /// <summary>
        /// Any frame of 0.05 s or longer resets the run to zero, so five fast frames in a row are
        /// needed.
        /// </summary>
        private const int SmoothFramesNeeded = 5;

        /// <summary>
        /// Set in Begin and cleared in both Finish and OnDestroy, so it is also cleared if the
        /// component is destroyed from outside.
        /// </summary>
        public static bool Active { get; private set; }

        private static string VideoPath => Path.Combine(Application.streamingAssetsPath, "intro.webm");
        private Phase phase;
        private VideoPlayer video;
        private RenderTexture target;
        private Material material;
        private Action loadAvatar;
        private Func<bool> avatarLoading;
        /// <summary>
        /// -1 means the avatar has not yet been seen as loaded during the hold; Ready sets it once.
        /// </summary>
        private float loadedAt = -1f;

        /// <summary>
        /// Set once video.frame passes 0; until then OnGUI draws a black texture with _Solid set to
        /// 1.
        /// </summary>
        private bool hasFrame;

        /// <summary>
        /// Never cleared once set.
        /// </summary>
        private bool skipRequested;
        /// <summary>
        /// Reset on entry to each phase; the prepare timeout, the hold timeout and the logged hold
        /// time are measured from it.
        /// </summary>
        private float phaseStart;
        /// <summary>
        /// lastProgressAt and lastTime detect a stall, which means video.time has not changed for
        /// StallTimeout seconds.
        /// </summary>
        private float lastProgressAt;
        private double lastTime;
        private int smoothFrames;

        // A skip is acted on in the second LateUpdate after it was seen.
        private int skipFrames;

        /// <summary>
        /// Consumed only from the front. A time smaller than the one before it therefore fires
        /// right after that one, not at its own time.
        /// </summary>
        private readonly List<float> shots = new List<float>();

        private string shotPath;

        // Test hook: acts as a skip once the video reaches this time.
        private float testSkipAt;

        /// <summary>
        /// Returns false in batch mode, when the start animation is off, when the app starts
        /// hidden, when VTL_NO_INTRO is "1", or when the video file is missing.
        /// </summary>
        public static bool ShouldPlay(Settings s)
        {
            if (Application.isBatchMode) return false;
            if (!s.startAnimation) return false;
            if (s.startHidden) return false;
            if (Environment.GetEnvironmentVariable("VTL_NO_INTRO") == "1") return false;
            return File.Exists(VideoPath);
        }

        /// `load` starts loading the avatar. `loading` is true while it still is.
        public void Begin(Action load, Func<bool> loading)
        {
            loadAvatar = load;
            avatarLoading = loading;
            // Active is raised before the shader check; on a missing shader Finish clears it again
            // and starts the avatar load at once.
            Active = true;
            phaseStart = Time.unscaledTime;

            Shader shader = Resources.Load<Shader>("Shaders/VTLIntro");
            if (shader) material = new Material(shader);
            else
            {
                Debug.LogWarning("[Intro] shader missing");
                Finish();
                return;
            }

            // A missing or unparsable value leaves testSkipAt at 0, and Update treats 0 as no test
            // skip.
            float.TryParse(
                Environment.GetEnvironmentVariable("VTL_INTRO_SKIP"),
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out testSkipAt);

            // The format is path:second,second; a '%' in the path is replaced by the second
            // at which the screenshot is taken.
            string shots = Environment.GetEnvironmentVariable("VTL_INTRO_SHOTS");
            // Splitting at the last colon lets the path hold colons of its own. For example,
            // "C:\s\%.png:1.5,3" gives the path "C:\s\%.png" and the shots 1.5 and 3. Entries that
            // fail to parse are dropped.
            if (!string.IsNullOrEmpty(shots) && shots.LastIndexOf(':') > 0)
            {
                int colon = shots.LastIndexOf(':');
                shotPath = shots.Substring(0, colon);
                foreach (string t in shots.Substring(colon + 1).Split(','))
                    if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                        this.shots.Add(f);
            }
        }

        /// <summary>
        /// Called only from the WaitingForSplash branch, so the player and texture exist from the
        /// Preparing phase on.
        /// </summary>
        private void StartVideo()
        {
            // ARGB32 keeps the video's alpha channel, and the texture has no depth buffer.
            target = new RenderTexture(1920, 1620, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "StartIntro"
            };

            video = gameObject.AddComponent<VideoPlayer>();
            video.playOnAwake = false;
            video.isLooping = false;
            video.skipOnDrop = true;

            video.waitForFirstFrame = true;

            video.audioOutputMode = VideoAudioOutputMode.None;
            // Unscaled time keeps playback in step with the unscaled timers in Update, whatever
            // Time.timeScale is.
            video.timeUpdateMode = UnityEngine.Video.VideoTimeUpdateMode.UnscaledGameTime;
            video.source = VideoSource.Url;
            video.url = VideoPath;
            video.renderMode = VideoRenderMode.RenderTexture;
            video.targetTexture = target;
            video.aspectRatio = VideoAspectRatio.Stretch;

            var onError = new VideoPlayer.ErrorEventHandler((VideoPlayer _, string message) =>
            {
                Debug.LogWarning("[Intro] video error: " + message);
                Finish();
            });

            video.errorReceived += onError;

            video.prepareCompleted += new UnityEngine.Video.VideoPlayer.EventHandler((UnityEngine.Video.VideoPlayer _) =>
            {

                // A prepare that completes after a timeout or skip has already moved the phase on
                // does nothing, so playback cannot restart.
                if (phase != Phase.Preparing) return;
                phase = Phase.Playing;
                // Resetting lastProgressAt keeps the time spent preparing from counting as a
                // stall.
                phaseStart = lastProgressAt = Time.unscaledTime;
                video.Play();
            });

            var finish = new VideoPlayer.EventHandler((VideoPlayer _) => { Finish(); });
            // isLooping is false, so reaching the end of the clip ends the intro.
            video.loopPointReached += finish;


            video.Prepare();
        }

        private void Update()
        {
            if (phase == Phase.Done) return;

            float now = Time.unscaledTime;
            // The video null check covers WaitingForSplash, when the player does not exist yet.
            if (Input.anyKeyDown || (testSkipAt > 0f && video && video.time >= testSkipAt))
                skipRequested = true;

            switch (phase)
            {
                case Phase.WaitingForSplash:
                    // A skip before the video exists ends the intro at once instead of waiting for
                    // LateUpdate.
                    if (skipRequested) { Finish(); break; }
                    if (!UnityEngine.Rendering.SplashScreen.isFinished) break;
                    phase = Phase.Preparing;
                    phaseStart = now;
                    StartVideo();
                    break;

                case Phase.Preparing:
                    if (now - phaseStart > PrepareTimeout)
                    {
                        Debug.LogWarning("[Intro] the video took too long to open");
                        Finish();
                    }
                    break;

                case Phase.Playing:
                    if (video.frame > 0) hasFrame = true;
                    // Shots are taken only on frames where the video time advanced.
                    if (video.time != lastTime)
                    {
                        lastTime = video.time;
                        lastProgressAt = now;
                        TakeShots();
                    }
                    else if (now - lastProgressAt > StallTimeout)
                    {
                        Debug.LogWarning("[Intro] the video stopped");
                        Finish();
                        break;
                    }

                    // LoadAvatar nulls loadAvatar, so the hold happens at most once, and it never
                    // happens if Begin was given a null load.
                    if (loadAvatar != null && video.time >= HoldAt)
                    {
                        video.Pause();
                        phase = Phase.Holding;
                        phaseStart = now;
                        LoadAvatar();
                    }
                    break;

                case Phase.Holding:
                    // video.time is frozen during the hold, so only shots at or before the hold
                    // point can fire here.
                    TakeShots();
                    if (Ready(now))
                    {
                        Debug.Log($"[Intro] the logo held {now - phaseStart:0.00} s while the avatar loaded");
                        phase = Phase.Playing;
                        lastProgressAt = now;
                        video.Play();
                    }
                    break;
            }
        }

        /// <summary>
        /// HoldTimeout is checked first so a load that never ends still releases the hold after 30
        /// s. For example, the avatar finishes loading, the next call sets loadedAt and returns
        /// false, and five 0.016 s frames then return true. One 0.1 s frame in between restarts the
        /// count, but 3 s after loadedAt it returns true anyway.
        /// </summary>
        private bool Ready(float now)
        {
            if (now - phaseStart > HoldTimeout) return true;
            if (avatarLoading != null && avatarLoading()) return false;

            if (loadedAt < 0f)
            {
                loadedAt = now;
                smoothFrames = 0;
                return false;
            }
            smoothFrames = Time.unscaledDeltaTime < SmoothFrame ? smoothFrames + 1 : 0;
            return smoothFrames >= SmoothFramesNeeded || now - loadedAt > SettleTimeout;
        }

        private void LateUpdate()
        {
            if (phase == Phase.Done) return;
            // The first LateUpdate after a skip raises skipFrames to 1 and the second to 2, which
            // calls Finish, so one more frame is shown.
            if (skipRequested) if (++skipFrames > 1) Finish();
        }

        private void TakeShots()
        {
            // At most one screenshot per call. shotPath is always set when shots has entries,
            // because Begin fills both together.
            if (shots.Count == 0 || video.time < shots[0]) return;

            float second = shots[0];
            shots.RemoveAt(0);
            // Every '%' becomes the scheduled second with two decimals; for example, 1.5 gives
            // "1.50".
            string path = shotPath.Replace("%", second.ToString("0.00", CultureInfo.InvariantCulture));
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log($"[Intro] shot at {video.time:0.000} s: {path}");
        }

        private void LoadAvatar()
        {
            // The field is cleared before the call, so the load runs at most once even when both
            // the hold and Finish reach here.
            Action a = loadAvatar;
            loadAvatar = null;
            a?.Invoke();
        }

        private void Finish()
        {
            // Finish can be reached from several event handlers and timeouts; this guard makes
            // later calls do nothing.
            if (phase == Phase.Done) return;
            phase = Phase.Done;
            Active = false;
            // The avatar still starts loading when the intro ends early, before the hold point was
            // reached.
            LoadAvatar();
            Debug.Log("[Intro] finished" + (skipRequested ? " (skipped)" : ""));
            Destroy(this);
        }

        // ───────────────────────────────────────────────────────── drawing

        private void OnGUI()
        {
            // A lower depth draws on top, so the overlay covers other OnGUI content.
            GUI.depth = -1000;
            Event e = Event.current;
            if (e.type != EventType.Repaint)
            {
                // Input events are consumed so other GUI code under the overlay does not react to
                // them; Layout is left alone.
                if (e.type != EventType.Layout) e.Use();
                return;
            }
            if (!material) return;

            bool playing = hasFrame && target;
            material.SetFloat("_Solid", playing ? 0 : 1);
            if (playing)
            {
                float W = Screen.width, H = Screen.height;
                // The result is the larger of the scales that make 1920 x 1080 cover the screen,
                // capped by the smaller of the scales that fit 720 x 850. For example, 1280 x 720
                // gives min(0.667, 0.847) = 0.667 and a _Scale of (1, 1). A 2560 x 1080 screen
                // gives min(1.333, 1.27) = 1.27 and a _Scale of about (1.05, 0.79).
                float scale = Mathf.Min(Mathf.Max(W / 1920f, H / 1080f), Mathf.Min(W / 720f, H / 850f));
                UnityEngine.Rendering.GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
                // _Encode is 1 only on Direct3D 11 and 12.
                material.SetFloat("_Encode", (api == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 || api == UnityEngine.Rendering.GraphicsDeviceType.Direct3D12) ? 1 : 0);
                material.SetVector("_Scale", new Vector4(W / (1920 * scale), H / (1080 * scale), 0, 0));
            }
            Rect full = new Rect(0, 0, Screen.width, Screen.height);
            if (!playing)
                Graphics.DrawTexture(full, Texture2D.blackTexture, material);
            else
                Graphics.DrawTexture(full, target, material);
        }

        /// <summary>
        /// Runs after Finish's Destroy(this) or any other removal; each object is checked before it
        /// is released.
        /// </summary>
        private void OnDestroy()
        {
            Active = false;
            if (video) { video.Stop(); Destroy(video); }
            if (target) { target.Release(); Destroy(target); }
            if (material) Destroy(material);
        }
    }
}
