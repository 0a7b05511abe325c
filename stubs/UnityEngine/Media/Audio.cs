// Stand-in of the Unity engine (not Unity's code): AudioClip (samples in memory), AudioSource (playback
// clock and mixing, run by AudioEngine), AudioSettings, AudioListener, Microphone (no devices).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public partial class AudioClip : Object
    {
        [SerializeField] int m_Samples, m_Channels = 1, m_Frequency = 44100;
        [SerializeField] float[] m_Data = new float[0];   // interleaved, m_Samples * m_Channels
        bool m_Unloaded;

        internal AudioClip() { }
        internal AudioClip(string name, float[] data, int channels, int frequency)
        {
            this.name = name; m_Data = data; m_Channels = channels; m_Frequency = frequency;
            m_Samples = data.Length / channels;
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? m_Samples / (float)m_Frequency : 0f;
        /// <summary>
        /// In this stub loadState only ever reports Unloaded or Loaded, because LoadAudioData and
        /// UnloadAudioData just flip a flag and always return true; Unity can also report Loading
        /// while a clip loads in the background, and Failed.
        /// </summary>
        public AudioDataLoadState loadState => m_Unloaded ? AudioDataLoadState.Unloaded : AudioDataLoadState.Loaded;
        internal float[] Data => m_Unloaded ? null : m_Data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            { Debug.LogError("AudioClip.Create: length, channels and frequency must be positive"); return null; }
            return new AudioClip(name, new float[(long)lengthSamples * channels], channels, frequency);
        }

        public bool LoadAudioData() { m_Unloaded = false; return true; }
        public bool UnloadAudioData() { m_Unloaded = true; return true; }

        /// <summary>Copies interleaved samples out from sample frame <paramref name="offsetSamples"/>, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, false);
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);

        bool Copy(float[] data, int offsetSamples, bool write)
        {
            if (data == null || m_Unloaded || m_Samples == 0 || offsetSamples < 0) return false;
            int total = m_Data.Length, at = (int)((long)offsetSamples % m_Samples) * m_Channels, done = 0;
            int n = Math.Min(data.Length, total);
            while (done < n)
            {
                int run = Math.Min(n - done, total - at);
                if (write) Array.Copy(data, done, m_Data, at, run); else Array.Copy(m_Data, at, data, done, run);
                done += run; at = 0;
            }
            return true;
        }
    }

    public partial class AudioListener : Behaviour { }

    public sealed partial class AudioSettings
    {
        internal const int Rate = 48000, BlockFrames = 1024;
        /// <summary>
        /// Always 48000 here, whatever the machine has; Unity reports the sample rate of the actual
        /// output device.
        /// </summary>
        public static int outputSampleRate => Rate;
        static double s_Dsp;
        public static double dspTime { get => System.Threading.Volatile.Read(ref s_Dsp); internal set => System.Threading.Volatile.Write(ref s_Dsp, value); }
    }

    /// <summary>No microphones on this machine.</summary>
    public static partial class Microphone
    {
        public static string[] devices => new string[0];
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;
        public static void End(string deviceName) { }
        public static int GetPosition(string deviceName) => 0;
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
    }

    /// <summary>Plays its clip on the stand-in's clock: AudioEngine mixes it in blocks and advances
    /// time; nothing is heard.</summary>
    public partial class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        /// <summary>
        /// spatialBlend, bypassEffects, priority and the output mixer group are only stored in this
        /// stub, and Mix never reads them; Unity uses them for 3D attenuation, effects, voice
        /// priority and mixer routing.
        /// </summary>
        [SerializeField] float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend;
        [SerializeField] bool m_Mute, m_Loop, m_PlayOnAwake = true, m_BypassEffects;
        [SerializeField] int m_Priority = 128;
        [SerializeField] Audio.AudioMixerGroup m_Output;

        public AudioSource() { AudioEngine.Register(this); }

        public AudioClip clip { get => m_Clip; set { if (!ReferenceEquals(m_Clip, value)) { m_Clip = value; m_Pos = 0; m_Playing = m_Paused = false; } } }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public bool bypassEffects { get => m_BypassEffects; set => m_BypassEffects = value; }
        public int priority { get => m_Priority; set => m_Priority = Math.Clamp(value, 0, 256); }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }

        // Playback state: position in sample frames of the clip, plus fire-and-forget one-shots.
        bool m_Playing, m_Paused;
        double m_Pos;
        internal bool m_WasActive;
        class Shot { public AudioClip clip; public double pos; public float gain; }
        readonly List<Shot> m_Shots = new List<Shot>();

        public bool isPlaying => (m_Playing && !m_Paused) || m_Shots.Count > 0;
        public float time
        {
            get => m_Clip && m_Clip.frequency > 0 ? (float)(m_Pos / m_Clip.frequency) : 0f;
            set { if (m_Clip) m_Pos = Math.Clamp(value * (double)m_Clip.frequency, 0, Math.Max(0, m_Clip.samples - 1)); }
        }

        public void Play()
        {
            AudioEngine.Register(this);
            if (!m_Clip) { m_Playing = false; return; }
            if (m_Playing) m_Pos = 0;
            m_Playing = true; m_Paused = false;
        }
        public void Stop() { m_Playing = m_Paused = false; m_Pos = 0; m_Shots.Clear(); }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            AudioEngine.Register(this);
            if (!clip) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            m_Shots.Add(new Shot { clip = clip, gain = volumeScale });
        }

        /// <summary>Adds <paramref name="frames"/> stereo frames of this source's output at <paramref name="rate"/>
        /// to <paramref name="buf"/> and moves the playback position on.</summary>
        internal void Mix(float[] buf, int frames, int rate)
        {
            if (m_Playing && !m_Paused)
            {
                bool more = Render(m_Clip, ref m_Pos, m_Pitch, m_Loop, m_Mute ? 0f : m_Volume, buf, frames, rate);
                if (!more) { m_Playing = false; m_Pos = 0; }
            }
            for (int i = m_Shots.Count - 1; i >= 0; i--)
            {
                var s = m_Shots[i];
                if (!Render(s.clip, ref s.pos, m_Pitch, false, m_Mute ? 0f : m_Volume * s.gain, buf, frames, rate)) m_Shots.RemoveAt(i);
            }
        }

        // Linear-interpolated resampling of a clip into stereo; false when a non-looping clip ended.
        static bool Render(AudioClip c, ref double pos, float pitch, bool loop, float gain, float[] buf, int frames, int rate)
        {
            if (!c || c.samples <= 0) return false;
            float[] d = c.Data;
            int n = c.samples, ch = c.channels;
            double step = c.frequency * (double)pitch / rate;
            for (int f = 0; f < frames; f++)
            {
                if (pos >= n || pos < 0)
                {
                    if (!loop) return false;
                    pos = ((pos % n) + n) % n;
                }
                if (d != null && gain != 0f)
                {
                    int i0 = (int)pos, i1 = i0 + 1 < n ? i0 + 1 : (loop ? 0 : i0);
                    float t = (float)(pos - i0);
                    float l = d[i0 * ch] + (d[i1 * ch] - d[i0 * ch]) * t;
                    float r = ch > 1 ? d[i0 * ch + 1] + (d[i1 * ch + 1] - d[i0 * ch + 1]) * t : l;
                    buf[f * 2] += l * gain; buf[f * 2 + 1] += r * gain;
                }
                pos += step;
            }
            if (!loop && (pos >= n || pos < 0)) return false;
            return true;
        }
    }
}
