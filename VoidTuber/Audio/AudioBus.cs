using System;
using UnityEngine;
using VTuber.Native;

namespace VTuber.Audio
{
    /// <summary>
    /// A PipeWire playback stream that audio can be sent to instead of the
    /// output the app plays through, so it can be picked up on its own by
    /// other programs.
    ///
    /// Blocks written during one DSP tick are mixed to stereo; the mix is
    /// clamped and handed to the stream when the next tick begins.
    /// </summary>
    public class AudioBus : IDisposable
    {
        public readonly string id, label;
        readonly object gate = new object();
        IntPtr sink;
        /// <summary>
        /// Holds the dspTime of the tick being mixed; -1 makes the first Write start a new mix.
        /// </summary>
        double tick = -1;
        float[] mix = new float[0];
        int mixFrames;

        public AudioBus(string id, string label) { this.id = id; this.label = label; }

        /// <summary>True while audio is going to PipeWire instead of the app.</summary>
        public bool Separate { get; private set; }
        /// <summary>
        /// Reports 0 while there is no stream.
        /// </summary>
        public int Underruns { get { lock (gate) return sink != IntPtr.Zero ? Vtpw.vtpw_sink_underruns(sink) : 0; } }

        public void SetSeparate(bool on)
        {
            // Asking to turn it on when it is already on but the stream is missing tries to create
            // it again.
            if (on == Separate && (!on || sink != IntPtr.Zero)) return;
            if (!Platform.HasPipeWire) { Separate = false; return; }
            lock (gate)
            {
                // An existing stream is always destroyed first, so turning on again builds a fresh
                // one.
                if (sink != IntPtr.Zero) { Vtpw.vtpw_sink_destroy(sink); sink = IntPtr.Zero; }
                if (on)
                {
                    try { sink = Vtpw.vtpw_sink_create(id, label, AudioSettings.outputSampleRate, 2); }
                    catch (Exception e) { Debug.LogWarning("[Audio] " + label + ": " + e.Message); }
                    if (sink == IntPtr.Zero)
                        Debug.LogWarning("[Audio] couldn't create the '" + label + "' stream; playing through the app instead");
                }
                // If creation fails, Separate stays false and the audio keeps playing through the
                // app.
                Separate = sink != IntPtr.Zero;
            }
        }

        /// <summary>Add an interleaved block (Unity's OnAudioFilterRead layout) to this DSP tick's mix.</summary>
        public bool Write(float[] data, int channels)
        {
            lock (gate)
            {
                if (sink == IntPtr.Zero || channels <= 0) return false;
                int n = data.Length / channels;
                double now = AudioSettings.dspTime;
                // All taps in one DSP tick see the same dspTime. A new value means the earlier
                // tick's mix is complete.
                if (now != tick)
                {
                    // The previous tick is complete: every source on this bus has had its chance.
                    Flush();
                    tick = now;
                    mixFrames = n;
                    // Stereo, two floats per frame; the buffer only grows, never shrinks.
                    if (mix.Length < n * 2) mix = new float[n * 2];
                    Array.Clear(mix, 0, n * 2);
                }
                // The first block in the tick sets the frame count, and longer later blocks are
                // cut to it.
                int frames = Math.Min(n, mixFrames);
                for (int f = 0; f < frames; f++)
                {
                    // Mono is copied to both sides; channels past the second are dropped.
                    float l = data[f * channels], r = channels > 1 ? data[f * channels + 1] : l;
                    mix[f * 2] += l; mix[f * 2 + 1] += r;
                }
                // Always report success while a sink exists: to Unity's mixer this bus now adds nothing.
                return true;
            }
        }

        unsafe void Flush()
        {
            // mixFrames is zeroed after writing, so each tick is written out only once.
            if (mixFrames <= 0 || sink == IntPtr.Zero) return;
            // Several sources summed can pass ±1, and clamping keeps the stream within the float
            // sample range.
            for (int i = 0; i < mixFrames * 2; i++) mix[i] = Mathf.Clamp(mix[i], -1f, 1f);
            fixed (float* p = mix) Vtpw.vtpw_sink_write(sink, p, mixFrames);
            mixFrames = 0;
        }

        public void Dispose() { SetSeparate(false); }
    }

    /// <summary>
    /// Put this next to an AudioSource playing the bus's clip. OnAudioFilterRead runs on
    /// the DSP thread; while the bus takes the audio, the source itself is silenced.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioBusTap : MonoBehaviour
    {
        public AudioBus bus;

        void OnAudioFilterRead(float[] data, int channels)
        {
            // The source is silenced only when the bus accepted the block; otherwise it plays
            // normally.
            if (bus != null && bus.Write(data, channels)) Array.Clear(data, 0, data.Length);
        }
    }
}
