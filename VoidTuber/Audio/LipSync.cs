using System;
using System.Linq;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Native;
using VTuber.Runtime;

namespace VTuber.Audio
{
    /// <summary>Open the avatar's mouth from the microphone. Without this the avatar speaks in silence.
    ///
    /// Models without viseme shapes fall back to the generic mouth shapes (JawOpen, LipFunnel…)
    /// so every model at least moves its mouth.</summary>
    public class LipSync : MonoBehaviour
    {
        public FaceDriver face;
        /// Which microphone to listen to. Empty follows the system default.
        public string micTarget = "";
        public bool enabledLipSync = true;
        /// <summary>
        /// Gain in decibels added to the microphone level before the gate and the mapping to mouth
        /// opening.
        /// </summary>
        [Range(0f, 60f)] public float gainDb = 12f;
        [Range(-80f, 0f)] public float gateDb = -50f;
        /// How fast the mouth opens and closes, 0.01 (slow, smooth) to 1 (snaps).
        /// Snapping is what makes speech look twitchy; this is the whole answer to that.
        [Range(0.01f, 1f)] public float attack = 0.5f;
        [Range(0.01f, 1f)] public float release = 0.15f;

        public float Level { get; private set; }
        public float RawDb { get; private set; }
        public string Error { get; private set; }
        /// The vowel being shaped, or "-" while the mouth is closed.
        public string Vowel { get; private set; } = "-";

        /// One 1024-sample analysis window: at 48 kHz that's 21.3 ms.
        const int N = 1024;
        nint mic;
        AudioClip winClip;
        string winDevice;
        int winPos;
        int filled;
        float open;
        readonly float[] window = new float[N], scratch = new float[8192], re = new float[N], im = new float[N];
        float[] slice = new float[0];

        void OnEnable() => Restart();

        public void Restart()
        {
            Close();
            if (Platform.IsWindows) { OpenWindowsMic(); return; }
            try
            {
                Vtpw.vtpw_init();
                mic = Vtpw.vtpw_audio_create(micTarget, 48000);
                Error = mic == IntPtr.Zero ? "Could not open PipeWire mic" : null;
            }
            catch (DllNotFoundException e) { Error = e.Message; }
        }

        // Ears on Windows. The PipeWire path is Linux-only, so the mic is read through
        // UnityEngine.Microphone instead: a looping clip at 48 kHz, read back at the write cursor.
        // The rest of the chain (window, FFT, envelope) is platform-neutral, so LipSync doesn't
        // care where the audio came from.
        void OpenWindowsMic()
        {
            string[] devices = Microphone.devices;
            // A named microphone that is no longer connected falls back to the default device.
            winDevice = !string.IsNullOrEmpty(micTarget) && Array.IndexOf(devices, micTarget) >= 0 ? micTarget : null; // null = the default device
            if (devices.Length == 0) { Error = "No microphone found"; return; }
            Microphone.GetDeviceCaps(winDevice, out int minRate, out int maxRate);
            // maxRate 0 means the device takes any rate; otherwise 48 kHz is held within what it
            // supports, never below 8 kHz.
            int rate = maxRate == 0 ? 48000 : Mathf.Clamp(48000, Mathf.Max(minRate, 8000), maxRate);
            winClip = Microphone.Start(winDevice, true, 1, rate);
            winPos = 0;
            Error = winClip ? null : "Could not open the microphone";
            if (winClip) Debug.Log($"[LipSync] mic '{winDevice ?? "default"}' at {rate} Hz");
        }

        // Copies out the newly-captured frames since the last read into `scratch`, keeping only the latest
        // `scratch.Length` of them (trimmed to 1024 downstream). Reads two chunks when the new data
        // wraps the ring buffer's seam.
        int ReadWindowsMic()
        {
            int pos = Microphone.GetPosition(winDevice);
            int capSamples = winClip.samples;
            // Frames written since the last read, wrapped around the clip's length; zero when the
            // cursor has not moved.
            int avail = (pos - winPos + capSamples) % capSamples;
            if (avail <= 0) return 0;
            // After a long stall only the newest 8192 frames are kept.
            avail = Math.Min(avail, scratch.Length);
            int start = (pos - avail + capSamples) % capSamples;
            if (start + avail <= capSamples)
            {
                winClip.GetData(ScratchSlice(avail), start);
            }
            else
            {
                int first = capSamples - start;
                var a = new float[first];
                var b = new float[avail - first];
                winClip.GetData(a, start);
                winClip.GetData(b, 0);
                Array.Copy(a, 0, scratch, 0, first);
                Array.Copy(b, 0, scratch, first, avail - first);
                winPos = pos;
                return avail;
            }
            Array.Copy(slice, 0, scratch, 0, avail);
            winPos = pos;
            return avail;
        }

        float[] ScratchSlice(int n)
        {
            if (slice.Length != n) slice = new float[n];
            return slice;
        }

        unsafe void Update()
        {
            int n;
            if (winClip) n = ReadWindowsMic();
            else
            {
                if (mic == IntPtr.Zero) return;
                fixed (float* p = scratch) n = Vtpw.vtpw_audio_read(mic, p, scratch.Length);
            }
            // A read of at least 1024 replaces the whole window with its newest frames; a shorter
            // one slides the window left and appends.
            if (n >= N)
            {
                Array.Copy(scratch, n - N, window, 0, N);
                filled = N;
            }
            else if (n > 0)
            {
                Array.Copy(window, n, window, 0, N - n);
                Array.Copy(scratch, 0, window, N - n, n);
                filled = Math.Min(N, filled + n);
            }

            Analyze();
            Apply();
        }

        // --- the analysis -----------------------------------------------------

        static readonly int[] VisIndex = { 10, 11, 12, 13, 14 };
        static readonly string[] VisLabel = { "aa", "E", "ih", "oh", "ou" };

        void Analyze()
        {
            double sum = 0;
            for (int i = 0; i < N; i++) sum += window[i] * window[i];
            float rms = (float)Math.Sqrt(sum / N);
            RawDb = 20f * Mathf.Log10(Mathf.Max(rms, 1e-6f));
            float db = RawDb + gainDb;
            // The gate is compared after gain on both sides, so it effectively applies to the raw
            // level. Past the gate, -40 dB maps to 0 and -6 dB to 1.
            float level = db < gateDb + gainDb ? 0f : Mathf.Clamp01((db + 40f) / 34f);

            float k = level > open ? attack : release;
            // The smoothing is scaled to frame time, so with attack 0.5 the mouth closes half the
            // gap per 1/60 s at any frame rate.
            open = Mathf.Lerp(open, level, 1f - Mathf.Pow(1f - k, Time.deltaTime * 60f));
            Level = open;

            // While nearly closed the spectrum is skipped and the visemes decay toward zero.
            if (open < 0.02f)
            {
                for (int i = 0; i < vis.Length; i++) vis[i] = Mathf.Lerp(vis[i], 0, 0.3f);
                Vowel = "-";
                return;
            }

            // Hann window + FFT (1024 points — cheap enough to do per frame in C#).
            for (int i = 0; i < N; i++)
            {
                float w = 0.5f - 0.5f * Mathf.Cos(2 * Mathf.PI * i / (N - 1));
                re[i] = window[i] * w; im[i] = 0;
            }
            Fft(re, im);
            // Each FFT bin spans 46.875 Hz at 48 kHz.
            float hz = 48000f / N;
            float Band(float lo, float hi)
            {
                float s = 0;
                // hi clamps to N/2 so the loop never reads past the last bin.
                for (int i = Mathf.Max(1, (int)(lo / hz)); i < Mathf.Min(N / 2, (int)(hi / hz)); i++) s += re[i] * re[i] + im[i] * im[i];
                return s + 1e-9f;
            }
            // Pitch and the first formant sit low, the second formant higher, sibilants at the top.
            float ac = Band(150, 700), low = Band(700, 1600), high = Band(1600, 3500), hiss = Band(4000, 9000);
            float total = ac + low + high + hiss;
            float fAC = ac / total, fLow = low / total, fHigh = high / total, fHiss = hiss / total;

            // Each vowel's weight from the bands' shares of the total, in VisLabel's order.
            var t = new[]
            {
                /*aa*/ Mathf.Clamp01(fLow * 2.2f),
                /*E */ Mathf.Clamp01(fHigh * 1.2f + fHiss * 1.5f - fLow * 0.5f),
                /*ih*/ Mathf.Clamp01(fHigh * 1.6f + fLow * 0.4f),
                /*oh*/ Mathf.Clamp01(fAC * 1.3f - fHigh),
                /*ou*/ Mathf.Clamp01(fAC * 1.6f - fLow - fHigh),
            };
            // Rules only set the shape of the mouth, not its size (normalise by the dominant one);
            // `open` is what scales it, so silence stays closed.
            float best = 1e-6f; int bi = 0;
            // Starts from a small positive value so an all-zero set of weights never divides by
            // zero and falls back to "aa".
            for (int i = 0; i < 5; i++) if (t[i] > best) { best = t[i]; bi = i; }
            // Dividing by the strongest weight makes it 1 before scaling by open, so the winning
            // vowel opens as wide as the loudness allows.
            for (int i = 0; i < 5; i++) vis[i] = Mathf.Lerp(vis[i], t[i] / best * open, 0.35f);
            Vowel = VisLabel[bi];
        }

        void Apply()
        {
            if (!face || !face.info) return;
            var info = face.info;

            bool viseme = false;
            for (int i = 0; i < 5; i++)
            {
                // Viseme indices 10-14 are taken from the avatar's viseme list when present;
                // otherwise the vrc.v_ names are used.
                string key = info.visemeBlendShapes != null && info.visemeBlendShapes.Length > VisIndex[i]
                    ? info.visemeBlendShapes[VisIndex[i]] : null;
                if (string.IsNullOrEmpty(key)) key = "vrc.v_" + VisLabel[i].ToLowerInvariant();
                if (!face.HasShape(key)) continue;
                viseme = true;
                // Turning lip sync off removes the overrides so the face returns to its other
                // drivers.
                if (enabledLipSync) face.Overrides[key] = vis[i];
                else face.Overrides.Remove(key);
            }
            if (viseme) return;

            // No viseme shapes: JawOpen as the base opening, LipFunnel/LipPucker for rounded vowels,
            // MouthStretch+smile for wide ones.
            // Clear the shapes first or the avatar keeps the last mouth to the end of time.
            foreach (var k in FallbackKeys) face.Overrides.Remove(k);
            if (!enabledLipSync) return;

            float aa = vis[0], E = vis[1], ih = vis[2], oh = vis[3], ou = vis[4];
            RaiseShape("JawOpen", aa * 0.8f + oh * 0.5f + E * 0.35f + ih * 0.25f + ou * 0.2f);
            RaiseShape("LipFunnel", oh * 0.6f);
            RaiseShape("LipPucker", ou * 0.8f);
            RaiseShape("MouthStretchLeft", E * 0.4f); RaiseShape("MouthStretchRight", E * 0.4f);
            RaiseShape("MouthSmileLeft", ih * 0.25f); RaiseShape("MouthSmileRight", ih * 0.25f);
        }

        // Raises (never lowers) a shape something else has already set.
        void RaiseShape(string k, float v)
        {
            if (v <= 0.001f) return;
            face.Overrides[k] = face.Overrides.TryGetValue(k, out var o) ? Mathf.Max(o, v) : v;
        }

        static readonly string[] FallbackKeys =
        {
            "JawOpen", "LipFunnel", "LipPucker", "MouthStretchLeft", "MouthStretchRight", "MouthSmileLeft", "MouthSmileRight",
        };

        /// Smoothed 0..1 state per viseme, and the live mouth driver.
        readonly float[] vis = new float[5];

        /// <summary>
        /// In-place radix-2 FFT; the length must be a power of two. First a bit-reversal reorder,
        /// then butterfly passes of doubling length.
        /// </summary>
        static void Fft(float[] re, float[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                float ang = -2 * Mathf.PI / len;
                float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    float wr = 1, wi = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        // Twiddle factors come from rotating by a fixed angle each step rather
                        // than calling Cos and Sin per bin.
                        float tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                        float nwr = wr * cos - wi * sin;
                        wi = wr * sin + wi * cos;
                        wr = nwr;
                    }
                }
            }
        }

        /// <summary>Let go of the microphone; Restart opens it again.</summary>
        void Close()
        {
            if (mic != IntPtr.Zero) { Vtpw.vtpw_audio_destroy(mic); mic = IntPtr.Zero; }
            if (winClip) { Microphone.End(winDevice); Destroy(winClip); winClip = null; }
        }

        void OnDisable() => Close();
    }
}
