using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using VTuber.Native;

namespace VTuber.Audio
{
    /// Feeds the AudioLink texture from the computer's sound, either everything or the picked programs,
    /// so avatar shaders that read it react to it.
    ///
    /// AudioLink's analysis runs inside its own shader, so this side only writes the samples
    /// (4 rows of 1023 per channel, left and right) and does the bookkeeping AudioLink keeps on the CPU:
    /// the frame rate, the network-style millisecond count and the time stamps.
    public class AudioLinkDriver : MonoBehaviour
    {
        /// Four rows of 1023 samples each.
        public const int Samples = 4092;
        /// <summary>
        /// How many frames each capture keeps; one more than Samples, so the newest 4092 always fit
        /// with the write position never overwriting a frame being shown.
        /// </summary>
        const int History = 4096;

        /// <summary>
        /// "apps" captures only the programs named in Apps; any other value listens to the whole
        /// computer's sound.
        /// </summary>
        public string source = "pc";
        public readonly List<string> Apps = new List<string>();
        public float gain = 1f;

        public bool Hearing { get; private set; }
        public float Level { get; private set; }
        public string Status { get; private set; } = "Off";

        static readonly int AudioTexture = Shader.PropertyToID("_AudioTexture");
        static readonly int[] SampleIds =
        {
            Shader.PropertyToID("_Samples0L"), Shader.PropertyToID("_Samples1L"), Shader.PropertyToID("_Samples2L"), Shader.PropertyToID("_Samples3L"),
            Shader.PropertyToID("_Samples0R"), Shader.PropertyToID("_Samples1R"), Shader.PropertyToID("_Samples2R"), Shader.PropertyToID("_Samples3R")
        };

        CustomRenderTexture crt;
        Material mat;
        readonly Dictionary<string, Capture> captures = new Dictionary<string, Capture>();
        readonly float[] framesL = new float[Samples], framesR = new float[Samples], part = new float[1023];
        /// <summary>
        /// Interleaved left/right pairs read from one capture per frame, so at most 8192 stereo
        /// frames per read.
        /// </summary>
        float[] readBuf = new float[16384];
        float nextScan;

        /// The time since this object started driving the texture, in seconds.
        double elapsed;
        /// Rolled out a frame at a time,
        /// the only way there is of knowing the rate the world is actually rendering at from in here.
        int fpsCount;
        float fpsTime;
        /// Milliseconds counted from the frame times, with the fraction carried forward,
        /// handed out as two 16-bit halves.
        int networkMs;
        double networkErr;

        readonly bool testLog = Environment.GetEnvironmentVariable("VTL_TEST_AUDIOLINK") == "1";
        float nextTestLog;
        float lastRms;

        void OnEnable()
        {
            if (!crt)
            {
                crt = Resources.Load<CustomRenderTexture>("AudioLink/rt_AudioLink");
                if (!crt || !crt.material)
                {
                    Status = "AudioLink is missing from this build";
                    enabled = false;
                    return;
                }
                crt.updateMode = CustomRenderTextureUpdateMode.OnDemand;
                crt.Initialize();
                mat = crt.material;
                // Full source volume and no spatial blend: the sound is written straight in, not heard in a room.
                mat.SetFloat("_SourceVolume", 1f);
                mat.SetFloat("_SourceSpatialBlend", 0f);
                // No media player here.
                mat.SetFloat("_MediaVolume", 1f);
                mat.SetFloat("_MediaPlaying", 0f);
            }
            Shader.SetGlobalTexture(AudioTexture, crt);
            // Right away: this is also the re-click rescan's entry, and waiting out the timer
            // there has left the old captures drawing until the next scan.
            nextScan = 0f;
            Status = "Starting…";
        }

        void OnDisable()
        {
            foreach (var c in captures.Values) Vtpw.vtpw_audio_destroy(c.handle);
            captures.Clear();
            Shader.SetGlobalTexture(AudioTexture, null);
            Hearing = false;
            Level = 0;
            Status = "Off";
        }

        /// Look for the picked programs now rather than at the next scan.
        public void Rescan() => nextScan = 0;

        unsafe void Update()
        {
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 2f;
                Reconcile();
            }

            float sum = 0f;
            foreach (var c in captures.Values)
            {
                int n;
                fixed (float* p = readBuf) n = Vtpw.vtpw_audio_read(c.handle, p, readBuf.Length);
                // Frames come interleaved as left, right; an odd trailing value is left unread
                // rather than split across channels.
                for (int i = 0; i + 1 < n; i += 2)
                {
                    c.l[c.pos] = readBuf[i];
                    c.r[c.pos] = readBuf[i + 1];
                    // Wraps within History, so pos always points at the oldest frame, the next one
                    // to be overwritten.
                    c.pos = (c.pos + 1) % History;
                }
            }

            // Cleared every frame because several captures are summed into these arrays; without
            // it the mix would grow frame after frame.
            System.Array.Clear(framesL, 0, Samples);
            System.Array.Clear(framesR, 0, Samples);
            foreach (var c in captures.Values)
                for (int k = 0; k < Samples; k++)
                {
                    // Adding History before the modulo keeps the index non-negative: with pos 10,
                    // texel 0 reads frame (10 - 4092 + 4096) % 4096 = 14, and texel 4091 reads
                    // frame 9, the newest.
                    int i = (c.pos - Samples + k + History) % History; // the frame this texel shows now
                    framesL[k] += c.l[i] * gain;
                    framesR[k] += c.r[i] * gain;
                }

            // Each quarter of the 4092 samples goes to its own shader array, left arrays at ids
            // 0-3 and right at 4-7 in SampleIds.
            for (int q = 0; q < 4; q++)
            {
                Array.Copy(framesL, q * 1023, part, 0, 1023);
                mat.SetFloatArray(SampleIds[q], part);
                Array.Copy(framesR, q * 1023, part, 0, 1023);
                mat.SetFloatArray(SampleIds[4 + q], part);
            }

            // How loud what the shader is getting this frame is: the cheap way to tell that the texture is actually alive.
            for (int i = 0; i < Samples; i++) sum += framesL[i] * framesL[i] + framesR[i] * framesR[i];
            // RMS over both channels' 8184 values; level reaches 1 at an RMS of 0.2.
            float rms = Mathf.Sqrt(sum / (2f * Samples)), level = Mathf.Clamp01(rms * 5f);
            // Rises at once but falls at most 0.8 per second, so the meter does not flicker
            // between frames.
            Level = level > Level ? level : Mathf.MoveTowards(Level, level, Time.unscaledDeltaTime * 0.8f);
            Hearing = rms > 0.002f;
            // With no captures, Reconcile has already set a status explaining why, so it is not
            // overwritten here.
            if (captures.Count > 0) Status = Hearing ? "Hearing sound" : "Quiet";

            // Time props are set before crt.Update so the shader pass this frame reads the current
            // counts.
            Times();
            crt.Update();
            lastRms = rms;
            if (testLog && Time.unscaledTime > nextTestLog && crt)
            {
                nextTestLog = Time.unscaledTime + 2f;
                AsyncGPUReadback.Request(crt, 0, TextureFormat.RGBAFloat, LogBands);
            }
        }

        void LogBands(AsyncGPUReadbackRequest r)
        {
            if (r.hasError) { Debug.Log("[AudioLink] readback failed"); return; }
            var px = r.GetData<Color>();
            // Reads the first column of each of the first four rows, one row per band.
            int w = crt.width;
            Debug.Log($"[AudioLink] {Status} rms={lastRms:0.000} bands: bass={px[0].r:0.00} lowmid={px[w].r:0.00} highmid={px[2 * w].r:0.00} treble={px[3 * w].r:0.00}");
        }

        void Reconcile()
        {
            if (!Platform.HasPipeWire)
            {
                Status = "Listening to the computer's sound: Not available on Windows yet.";
                Hearing = false; Level = 0;
                return;
            }

            // What should be open, keyed so a programme that left comes down
            // and toggling back on catches it again without touching the others.
            var want = new Dictionary<string, (string serial, bool whole, string name)>();
            if (source == "apps")
            {
                foreach (var a in Vtpw.ListAudioApps())
                    if (Apps.Any(n => string.Equals(n, a.app, StringComparison.OrdinalIgnoreCase)))
                        want[a.serial] = (a.serial, false, a.app);
            }
            else want["pc"] = ("", true, "everything");

            // Materialised with ToList because captures is modified inside the loop.
            foreach (var k in captures.Keys.Where(k => !want.ContainsKey(k)).ToList())
            { Vtpw.vtpw_audio_destroy(captures[k].handle); captures.Remove(k); }
            foreach (var w in want)
            {
                // Already-open captures are left running so toggling one program does not
                // interrupt the others.
                if (captures.ContainsKey(w.Key)) continue;
                var h = Vtpw.vtpw_audio_create_ex(w.Value.serial, 48000, 2, w.Value.whole ? 1 : 0, "vtuber-linux-audiolink", "VoidTuber AudioLink");
                // A capture that fails to open is not stored, so the next scan, two seconds on,
                // tries it again.
                if (h != IntPtr.Zero) captures[w.Key] = new Capture { handle = h };
                else Debug.LogWarning($"[AudioLink] couldn't listen to {w.Value.name}");
            }

            if (captures.Count == 0)
            {
                Status = source == "apps"
                    ? (Apps.Count == 0 ? "No programs picked" : "None of the picked programs is playing")
                    : "Can't listen to the computer's sound";
                Hearing = false; Level = 0;
            }
        }

        /// The bookkeeping AudioLink does on the CPU rather than in the texture:
        /// <c>_VersionNumberAndFPSProperty</c>, read with <c>UnpackVersionNumber</c> and <c>UnpackFPS</c>,
        /// and the timestamps in <c>_AdvancedTimeProps0/1</c>.
        void Times()
        {
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            fpsCount++;
            // Sends the frame count once per second of elapsed time; fpsTime advances by exactly 1
            // so the windows stay aligned even if a frame overshoots.
            if (elapsed >= fpsTime)
            {
                // Rendered frames over the second they took.
                mat.SetVector("_VersionNumberAndFPSProperty", new Vector4(3.02f, 3f, fpsCount, 1.02f));
                // No players here: the player count and data stay zero.
                mat.SetVector("_PlayerCountAndData", Vector4.zero);
                fpsCount = 0;
                fpsTime += 1f;
            }

            // Whole milliseconds per frame, with the fraction that falls between them
            // gathered up and added back once it reaches a full millisecond.
            double ms = dt * 1000.0;
            int step = (int)ms;
            networkErr += ms - step;
            // Carries the fractional milliseconds: at 60 fps each frame adds 16 and 0.667 is
            // carried, so every third frame adds 17, keeping the count near real time.
            if (networkErr > 1.0) { networkErr -= 1; step++; }
            networkMs += step;
            // Elapsed is split into seconds within a 1024 block and a block count, keeping each
            // float small enough to stay precise.
            mat.SetVector("_AdvancedTimeProps0", new Vector4((float)(elapsed % 1024.0),
                                                             (float)Math.Floor(elapsed / 1024.0),
                                                             (float)DateTime.Now.TimeOfDay.TotalSeconds));
            double utc = DateTime.UtcNow.Ticks / 1e7 - 62135596800.0; // ticks to seconds since the Unix Epoch
            // The millisecond count is split into its low and high 16 bits so each half fits
            // exactly in a float.
            mat.SetVector("_AdvancedTimeProps1", new Vector4(networkMs & 0xFFFF, networkMs >> 16,
                                                             (float)Math.Floor(utc / 86400.0), (float)(utc % 86400.0)));
        }

        /// One open capture and the last frames it delivered.
        class Capture { public IntPtr handle; public readonly float[] l = new float[History], r = new float[History]; public int pos; }
    }
}
