using System;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using VTuber.App;
using VTuber.Native;
using Debug = UnityEngine.Debug;

namespace VTuber.Output
{
    /// <summary>
    /// Renders the camera into a texture and publishes it: PipeWire video nodes
    /// and a virtual webcam on Linux, a Spout2 sender on Windows.
    ///
    /// Frames are read back from the camera's RenderTexture on the GPU (async),
    /// so no per-frame sync with the render thread.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class PipeWireOutput : MonoBehaviour
    {
        public string nodeName = "VTuber Avatar";
        public int width = 1920, height = 1080, fps = 60;
        /// <summary>Bit mask: 1 = Camera, 2 = Stream, 4 = Virtual webcam.</summary>
        public int kinds = 3;
        /// <summary>The camera's v4l2 device. Empty = auto: devices that aren't OBS's.</summary>
        public string vcamDevice = "";
        /// <summary>Fill colour handed to the virtual webcam with each frame.</summary>
        public Color vcamBackground = new Color(0f, 0.69f, 0.25f);

        Camera cam;
        IntPtr video;       // vtpw handles (Linux)
        IntPtr stream;
        IntPtr vcam;        // v4l2 loopback writer (Linux)
        Klak.Spout.SpoutSender spout;   // the Windows path
        static Klak.Spout.SpoutResources spoutResources;

        /// <summary>The render target that the node displays.</summary>
        public RenderTexture Texture { get; private set; }

        /// <summary>Is anything consuming the published image?</summary>
        public bool Connected => spout != null
            || (video != IntPtr.Zero && Vtpw.vtpw_video_is_connected(video) != 0)
            || (stream != IntPtr.Zero && Vtpw.vtpw_video_is_connected(stream) != 0);
        /// <summary>The camera-style node has a consumer.</summary>
        public bool CameraConnected => video != IntPtr.Zero && Vtpw.vtpw_video_is_connected(video) != 0;
        /// <summary>The Spout sender exists or the stream-style node has a consumer.</summary>
        public bool StreamConnected => spout != null
            || (stream != IntPtr.Zero && Vtpw.vtpw_video_is_connected(stream) != 0);
        public bool HasStream => stream != IntPtr.Zero || spout != null;
        public string SpoutName => spout != null ? spout.spoutName : null;
        /// <summary>The camera-style node exists (a consumer needn't be connected yet).</summary>
        public bool HasCamera => video != IntPtr.Zero;
        /// <summary>PipeWire global id — unique across renames.</summary>
        public uint NodeId => video == IntPtr.Zero ? 0 : Vtpw.vtpw_video_node_id(video);
        public string Error { get; private set; }

        void OnEnable()
        {
            cam = GetComponent<Camera>();
            Restart();
        }

        public void Restart()
        {
            Shutdown();
            // VTL_MSAA, if an integer, is clamped to 1–8; otherwise MSAA defaults to 4.
            int aa = int.TryParse(Environment.GetEnvironmentVariable("VTL_MSAA"), out var v) ? Mathf.Clamp(v, 1, 8) : 4;
            var t = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = aa };
            t.name = "VTuberOutput";
            Texture = t;
            Texture.Create();
            Debug.Log($"[PipeWire] output texture {Texture.graphicsFormat} {width}x{height} MSAA{Texture.antiAliasing}");
            cam.targetTexture = Texture;
            // Transparent black clear keeps the alpha channel usable by consumers such as the
            // Spout sender with keepAlpha.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.allowHDR = false;

            // On Windows only Spout is used; the native PipeWire library is never loaded.
            if (Platform.IsWindows) { StartSpout(); return; }

            try
            {
                Vtpw.vtpw_init();
                if ((kinds & OutputTargets.Webcam) != 0) video = Vtpw.vtpw_video_create_ex(nodeName, width, height, fps, 0);
                if ((kinds & OutputTargets.Stream) != 0) stream = Vtpw.vtpw_video_create_ex(nodeName + " (Spout)", width, height, fps, 1);
                // Error is set only when a node kind was requested and none could be created;
                // webcam failures go to VcamError.
                Error = (kinds & 3) != 0 && video == IntPtr.Zero && stream == IntPtr.Zero
                    ? "Could not create the PipeWire video output" : null;
                if ((kinds & OutputTargets.VirtualCamera) != 0) OpenVcam();
                Debug.Log($"[PipeWire] '{nodeName}' {width}x{height}@{fps}: camera-style {(video != IntPtr.Zero ? "on" : "off")}, Spout-style stream {(stream != IntPtr.Zero ? "on" : "off")} (vtpw {Vtpw.Version})");
            }
            catch (DllNotFoundException e)
            {
                Error = "libvtpw.so not found: " + e.Message;
                Debug.LogError(Error);
            }
        }

        // Read back on the GPU and push to the node. The number in flight is
        // clamped because the output thread drains at the node's rate, not ours.
        int inFlight;
        /// <summary>Steady capture clock (see LateUpdate).</summary>
        float nextFrame;

        void LateUpdate()
        {
            // Without any output or texture, no readback is requested.
            if ((video == IntPtr.Zero && stream == IntPtr.Zero && vcam == IntPtr.Zero)
                || Texture == null) return;
            if (!Active) return;
            // One readback per video frame, on a clock of its own rather than
            // the render delta.
            float interval = 1f / fps;
            // Half-interval slack: at 60 fps a frame up to about 8ms early is still taken.
            if (Time.unscaledTime < nextFrame - interval * 0.5f) return;
            // Advance the clock by one interval, but never leave it more than
            // one interval behind now.
            nextFrame = Mathf.Max(nextFrame + interval, Time.unscaledTime - interval);
            // Clamp how many readbacks are in flight.
            if (inFlight >= 3) return;
            inFlight++;
            AsyncGPUReadback.Request(Texture, 0, OnReadback);
        }

        unsafe void OnReadback(AsyncGPUReadbackRequest req)
        {
            // Decrement before any early return so a failed readback doesn't permanently hold a
            // slot.
            inFlight--;
            if (req.hasError || (video == IntPtr.Zero && stream == IntPtr.Zero && vcam == IntPtr.Zero)) return;
            var data = req.GetData<byte>();
            // A readback smaller than a full width×height 4-byte frame, e.g. after a resize, is
            // dropped.
            if (data.Length < width * height * 4) return;
            byte* p = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data);
            if (CameraConnected) Vtpw.vtpw_video_push(video, p, width * 4, 1);
            if (StreamConnected) Vtpw.vtpw_video_push(stream, p, width * 4, 1);
            if (vcam != IntPtr.Zero)
            {
                Color32 bg = vcamBackground;
                Vtpw.vtpw_vcam_push(vcam, p, width * 4, 1,
                    ((uint)bg.r << 16) | ((uint)bg.g << 8) | bg.b);
            }
        }

        /// <summary>The virtual webcam is open.</summary>
        public bool HasVcam => vcam != IntPtr.Zero;
        /// <summary>The /dev/video* we're writing. Set once the device is opened.</summary>
        public string VcamDevice { get; private set; }
        /// <summary>Frames the virtual webcam has accepted.</summary>
        public int VcamFrames => vcam == IntPtr.Zero ? 0 : Vtpw.vtpw_vcam_frames(vcam);
        public string VcamError { get; private set; }

        // Windows: a Spout2 sender, with the alpha kept.
        void StartSpout()
        {
            Error = null;
            if ((kinds & OutputTargets.VirtualCamera) != 0)
                VcamError = "The virtual webcam isn't available on Windows yet — use OBS's Virtual Camera.";
            // With neither node kind requested no sender is created, but the webcam message still
            // stands.
            if ((kinds & 3) == 0) return;

            // The resources object is static, shared by every instance, and kept out of saved
            // scenes.
            if (spoutResources == null)
            {
                spoutResources = ScriptableObject.CreateInstance<Klak.Spout.SpoutResources>();
                spoutResources.hideFlags = HideFlags.DontSave;
                spoutResources.blitShader = Shader.Find("Hidden/Klak/Spout/Blit");
            }
            if (spoutResources.blitShader == null)
            {
                Error = "Spout shader missing from the build";
                Debug.LogError("[Spout] " + Error);
                return;
            }
            spout = gameObject.AddComponent<Klak.Spout.SpoutSender>();
            spout.SetResources(spoutResources);
            spout.captureMethod = Klak.Spout.CaptureMethod.Texture;
            spout.sourceTexture = Texture;
            spout.keepAlpha = true;
            spout.spoutName = nodeName;
            Debug.Log($"[Spout] sender '{nodeName}' {width}x{height} (transparent)");
        }

        void OpenVcam()
        {
            VcamError = null;
            VcamDevice = null;
            var cands = new List<string>();
            if (!string.IsNullOrEmpty(vcamDevice)) cands.Add(vcamDevice);
            else
                foreach (var c in Vtpw.ListVirtualCams())
                    if (c.label.IndexOf("OBS", StringComparison.OrdinalIgnoreCase) < 0)
                        cands.Add(c.device);
            if (cands.Count == 0) { VcamError = "No virtual webcam device yet"; return; }
            foreach (var dev in cands)
            {
                // Width is rounded down to even, e.g. 1921 becomes 1920; height is passed as is.
                vcam = Vtpw.vtpw_vcam_open(dev, width & ~1, height, fps);
                if (vcam != IntPtr.Zero) { VcamDevice = dev; Debug.Log($"[VirtualCam] '{nodeName}' → {dev}"); return; }
                // Only the last device's error is kept when every candidate fails.
                VcamError = Vtpw.LastError;
            }
            Debug.LogWarning($"[VirtualCam] {VcamError}");
        }

        void Shutdown()
        {
            // Waiting for outstanding readbacks first lets their callbacks finish before the
            // handles they push to are destroyed.
            AsyncGPUReadback.WaitAllRequests();
            if (spout) { Destroy(spout); spout = null; }
            if (video != IntPtr.Zero) { Vtpw.vtpw_video_destroy(video); video = IntPtr.Zero; }
            if (stream != IntPtr.Zero) { Vtpw.vtpw_video_destroy(stream); stream = IntPtr.Zero; }
            if (vcam != IntPtr.Zero) { Vtpw.vtpw_vcam_close(vcam); vcam = IntPtr.Zero; }
            // The camera is detached before the texture is released so it never renders into a
            // destroyed target.
            if (cam) cam.targetTexture = null;
            if (Texture) { Texture.Release(); Destroy(Texture); Texture = null; }
        }

        void OnDisable() { Shutdown(); }

        /// <summary>Frames need pushing: a consumer is connected or the virtual webcam is open.</summary>
        public bool Active => Connected || vcam != IntPtr.Zero;
    }
}
