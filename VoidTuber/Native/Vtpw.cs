/*
 * Declares P/Invoke bindings to the native vtpw library for video source nodes, audio source and
 * sink nodes, a virtual camera and device lists. Native objects come back as IntPtr handles, which
 * are passed to the matching push, query and destroy or close functions. Each List helper pins a
 * managed byte buffer for the native call and reads it up to the first NUL byte. It then splits
 * the UTF-8 text into newline-separated lines of tab-separated fields, skipping lines with the
 * wrong field count. On Windows, audio sources come from Unity's Microphone.devices, and the other
 * lists are empty without calling native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace VTuber.Native
{
    /// <summary>Wrapper around the native vtpw plugin, which pushes our render to PipeWire as a video
    /// source node, a virtual-mic audio source node and a virtual camera.</summary>
    public static class Vtpw
    {
        /// <summary>
        /// A bare library name; the runtime adds the platform's file prefix and extension when it
        /// loads it.
        /// </summary>
        const string Lib = "vtpw";

        [DllImport(Lib)] public static extern void vtpw_init();
        /// <summary>
        /// Private because it returns a raw pointer; Version converts it to a string.
        /// </summary>
        [DllImport(Lib)] static extern IntPtr vtpw_version();

        // Video source node.
        [DllImport(Lib)] public static extern IntPtr vtpw_video_create(string name, int width, int height, int fps);
        [DllImport(Lib)] public static extern IntPtr vtpw_video_create_ex(string name, int width, int height, int fps, int kind);
        // rgba tightly packed RGBA8, stride = byte stride.
        [DllImport(Lib)] public static unsafe extern int vtpw_video_push(IntPtr v, byte* rgba, int stride, int flipY);
        [DllImport(Lib)] public static extern int vtpw_video_is_connected(IntPtr v);
        /// <summary>
        /// Returned as an unsigned 32-bit id.
        /// </summary>
        [DllImport(Lib)] public static extern uint vtpw_video_node_id(IntPtr v);
        [DllImport(Lib)] public static extern void vtpw_video_destroy(IntPtr v);

        // Audio source node (virtual mic).
        [DllImport(Lib)] public static extern IntPtr vtpw_audio_create(string target, int sampleRate);
        [DllImport(Lib)] public static extern unsafe int vtpw_audio_read(IntPtr a, float* outBuf, int max);
        [DllImport(Lib)] public static extern float vtpw_audio_level(IntPtr a);
        [DllImport(Lib)] public static extern void vtpw_audio_destroy(IntPtr a);
        /// <summary>
        /// Extended form that adds a channel count, a captureSink flag passed as an int, and a node
        /// name and description.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr vtpw_audio_create_ex(string target, int sampleRate, int channels, int captureSink, string nodeName, string description);

        // ── Enumeration ──
        // Audio streams with serial, app name and media type.
        public struct AudioApp { public string serial; public string app; public string media; }
        /// <summary>
        /// Fills buf with text and returns an int; ListAudioApps treats zero or less as no entries.
        /// </summary>
        [DllImport(Lib)] static extern unsafe int vtpw_list_audio_apps(byte* buf, int len);

        // Webcam-capable video devices: device is the serial, label is the human-facing name.
        public struct VirtualCam { public string device; public string label; }
        [DllImport(Lib)] static extern unsafe int vtpw_list_vcams(byte* buf, int len);
        // OS audio device. Microphone.devices on Windows, PipeWire elsewhere.
        public struct AudioSource { public string name; public string description; }
        /// <summary>
        /// Used only off Windows.
        /// </summary>
        [DllImport(Lib)] static extern unsafe int vtpw_list_audio_sources(byte* buf, int len);
        public static unsafe List<AudioSource> ListAudioSources()
        {
            if (Platform.IsWindows)
            {
                var devices = new List<AudioSource>();
                foreach (var m in UnityEngine.Microphone.devices)
                    devices.Add(new AudioSource { name = m, description = m });
                return devices;
            }
            // 16 KB buffer. If the text fills it with no NUL byte, the whole buffer is decoded and
            // a cut-off last line is dropped by the field-count check.
            var buf = new byte[16 * 1024];
            int n; fixed (byte* p = buf) { n = vtpw_list_audio_sources(p, buf.Length); }
            var list = new List<AudioSource>();
            // Only the sign of n is checked; the text's end is found by the NUL byte.
            if (n <= 0) return list;
            int end = Array.IndexOf(buf, (byte)0); if (end < 0) end = buf.Length;
            foreach (var line in Encoding.UTF8.GetString(buf, 0, end).Split('\n'))
            { var f = line.Split('\t'); if (f.Length == 2) list.Add(new AudioSource { name = f[0], description = f[1] }); }
            return list;
        }
        public static unsafe List<AudioApp> ListAudioApps()
        {
            if (Platform.IsWindows) return new List<AudioApp>();
            var list = new List<AudioApp>();
            var buf = new byte[32 * 1024];
            // A plugin without this export yields an empty list instead of an exception.
            int n; try { fixed (byte* p = buf) { n = vtpw_list_audio_apps(p, buf.Length); } } catch (EntryPointNotFoundException) { return list; }
            if (n <= 0) return list;
            int end = Array.IndexOf(buf, (byte)0); if (end < 0) end = buf.Length;
            foreach (var line in Encoding.UTF8.GetString(buf, 0, end).Split('\n'))
            {
                // A line such as "42\tplayer\tMusic" gives serial "42", app "player" and media
                // "Music".
                var f = line.Split('\t'); if (f.Length != 3) continue;
                list.Add(new AudioApp { serial = f[0], app = f[1], media = f[2] });
            }
            return list;
        }

        // ---- virtual camera ----
        [DllImport(Lib)] public static extern IntPtr vtpw_vcam_open(string device, int width, int height, int fps);
        // Same RGBA contract as vtpw_video_push.
        [DllImport(Lib)] public static extern unsafe int vtpw_vcam_push(IntPtr c, byte* rgba, int stride, int flipY, uint bgRgb);
        /// <summary>
        /// Returns an int count from the native camera handle.
        /// </summary>
        [DllImport(Lib)] public static extern int vtpw_vcam_frames(IntPtr c);
        [DllImport(Lib)] public static extern void vtpw_vcam_close(IntPtr c);

        // LastError reads the message of the last failed vtpw_* call.
        [DllImport(Lib)] static extern IntPtr vtpw_last_error();
        /// <summary>
        /// Converts the native pointer as ANSI text and returns null when the pointer is zero.
        /// </summary>
        public static string LastError => Marshal.PtrToStringAnsi(vtpw_last_error());
        public static unsafe List<VirtualCam> ListVirtualCams()
        {
            var list = new List<VirtualCam>();
            if (Platform.IsWindows) return list;
            try
            {
                // 8 KB buffer read the same way as the other lists.
                var buf = new byte[8192];
                int n; fixed (byte* p = buf) { n = vtpw_list_vcams(p, buf.Length); }
                if (n <= 0) return list;
                int end = Array.IndexOf(buf, (byte)0); if (end < 0) end = buf.Length;
                foreach (var line in Encoding.UTF8.GetString(buf, 0, end).Split('\n'))
                {
                    var f = line.Split('\t'); if (f.Length != 2) continue;
                    list.Add(new VirtualCam { device = f[0], label = f[1] });
                }
                // Sorted ordinally by device serial so the order stays stable between calls.
                list.Sort((x, y) => string.CompareOrdinal(x.device, y.device));
            }
            // Thrown when the loaded plugin is an older build that doesn't export vtpw_list_vcams.
            catch (EntryPointNotFoundException) { }
            return list;
        }

        /// <summary>
        /// Asks the library again on each read.
        /// </summary>
        public static string Version { get { var p = vtpw_version(); return Marshal.PtrToStringAnsi(p); } }

        // ---------------------------------------------------------------------
        // Audio sink node
        // ---------------------------------------------------------------------
        [DllImport(Lib)] public static extern IntPtr vtpw_sink_create(string name, string description, int rate, int channels);
        /// <summary>
        /// Takes a float buffer of interleaved samples and a frame count, and returns an int.
        /// </summary>
        [DllImport(Lib)] public static extern unsafe int vtpw_sink_write(IntPtr s, float* interleaved, int frames);
        [DllImport(Lib)] public static extern int vtpw_sink_underruns(IntPtr s);
        /// <summary>
        /// Releases a handle from vtpw_sink_create.
        /// </summary>
        [DllImport(Lib)] public static extern void vtpw_sink_destroy(IntPtr s);
    }
}
