using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace VTuber.Tracking
{
    /// <summary>
    /// Captures the webcam and serves its video to a local tracker.
    ///
    /// This opens a loopback listener for the tracker to connect to. Each new webcam
    /// frame is copied to a render target 640 pixels wide, read back from the GPU,
    /// and sent down the socket as raw RGB, top row first. The picture never leaves
    /// the machine. Without a connected tracker nothing is read back.
    /// </summary>
    public class CameraFeed : MonoBehaviour
    {
        public int Port { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// True only after the first usable frame has sized the feed and opened the listener; Open
        /// alone does not make it ready.
        /// </summary>
        public bool Ready => Width > 0 && listener != null;
        public bool Connected => client != null;
        public string Error { get; private set; }
        public string DeviceName =>
            cam ? cam.deviceName : (testPicture ? "test picture" : "");

        Texture2D testPicture;       // test mode: serve this instead of a camera
        float nextTestFrame;

        public void Open(string device, int fps)
        {
            Close();
            stopping = false;
            Error = null;

            // VTL_TEST_FEED=<image>: serve a picture instead of a camera.
            string file = Environment.GetEnvironmentVariable("VTL_TEST_FEED");
            if (!string.IsNullOrEmpty(file))
            {
                testPicture = new Texture2D(2, 2);
                testPicture.LoadImage(System.IO.File.ReadAllBytes(file));
                startedAt = Time.unscaledTime;
                testFps = fps;
                Debug.Log($"[Camera] test picture {file} {testPicture.width}x{testPicture.height}");
                return;
            }

            var devices = WebCamTexture.devices;
            if (devices.Length == 0) { Error = "No webcam found"; return; }
            if (string.IsNullOrEmpty(device) || Array.FindIndex(devices, d => d.name == device) < 0)
                device = devices[0].name;

            cam = new WebCamTexture(device, 1280, 720, fps);
            cam.Play();
            startedAt = Time.unscaledTime;
            Debug.Log($"[Camera] opening {device}");
        }

        public void Close()
        {
            stopping = true;
            // Closing the socket makes a blocked write in the sender throw, which ends SendLoop.
            try { client?.Close(); } catch { }   // unblocks a tracker read
            try { listener?.Stop(); } catch { }  // and an accept
            client = null;
            listener = null;

            if (cam)
            {
                cam.Stop();
                Destroy(cam);
                cam = null;
            }
            if (testPicture) { Destroy(testPicture); testPicture = null; }
            if (rt) { rt.Release(); Destroy(rt); rt = null; }
            Width = Height = 0;
            Port = 0;
            // Wakes the sender so it sees stopping instead of waiting out its timeout.
            lock (gate) { latest = null; Monitor.PulseAll(gate); }
        }

        void OnDestroy() => Close();

        // --- capture ---

        WebCamTexture cam;
        RenderTexture rt;
        TcpListener listener;
        volatile TcpClient client;
        Thread acceptThread;
        volatile bool stopping;

        readonly object gate = new object();
        byte[] latest;             // newest RGB frame
        byte[] sending;            // frame the sender thread is writing
        bool readbackPending;
        float startedAt;

        void Update()
        {
            // The webcam's picture, or the test image, whichever is live.
            Texture src = cam ? (Texture)cam : testPicture;
            if (!src || stopping) return;

            if (Width == 0)
            {
                // First frame: decide the size and open the tracker port.
                if (src.width <= 16) { if (Time.unscaledTime - startedAt > 10) Error = "The webcam doesn't deliver pictures (in use by another program?)"; return; }
                Width = 640;
                // Keeps the source aspect at 640 wide, at least 120 rows, rounded down to even. A
                // 1280x720 webcam gives 640*720/1280 = 360 rows.
                Height = Mathf.Max(120, Mathf.RoundToInt(Width * src.height / (float)src.width)) & ~1;
                rt = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32);
                // Port 0 lets the OS pick a free port; only loopback callers can connect.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "camera feed accept" };
                acceptThread.Start();
                Debug.Log($"[Camera] {DeviceName} {src.width}x{src.height} → tracker {Width}x{Height} on port {Port}");
            }

            // A new webcam frame, or the test picture's own clock.
            bool fresh = cam ? cam.didUpdateThisFrame : Time.unscaledTime >= nextTestFrame;
            // Only one readback is in flight at a time, and none is issued without a connected
            // tracker, so GPU work stays idle with no consumer.
            if (client == null || readbackPending || !fresh) return;
            // The test picture has no frame events of its own, so it is re-sent on a timer at the
            // requested fps, never below 5.
            if (!cam) nextTestFrame = Time.unscaledTime + 1f / Mathf.Max(5, testFps);
            Graphics.Blit(src, rt);
            readbackPending = true;
            // Decided here and captured by the callback, since the camera may be gone by the time
            // the readback completes.
            bool flip = !cam || !cam.videoVerticallyMirrored;
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, r => OnFrame(r, flip));
        }

        int testFps = 30;

        // A readback of the whole render target as RGBA32 bytes. The tracker wants RGB,
        // with the rows flipped unless the webcam delivers them mirrored.
        void OnFrame(AsyncGPUReadbackRequest r, bool flip)
        {
            // Cleared first so a failed readback doesn't block all later frames.
            readbackPending = false;
            if (r.hasError || client == null) return;
            var data = r.GetData<byte>();

            int w = Width, h = Height;
            byte[] buf;
            // Reuses an unsent frame's buffer when the size still matches, avoiding a new
            // allocation per frame. It is taken out of latest, so the sender can't write it to the
            // socket while it is refilled.
            lock (gate) { buf = (latest != null && latest.Length == w * h * 3) ? latest : null; latest = null; }
            if (buf == null) buf = new byte[w * h * 3];

            for (int row = 0; row < h; row++)
            {
                // Source rows are 4 bytes per pixel; flipping reads bottom-up so the tracker gets
                // the top row first.
                int srcRow = (flip ? h - 1 - row : row) * w * 4;
                int dst = row * w * 3;
                for (int x = 0; x < w; x++, srcRow += 4, dst += 3)
                {
                    buf[dst] = data[srcRow];
                    buf[dst + 1] = data[srcRow + 1];
                    buf[dst + 2] = data[srcRow + 2];
                }
            }
            // Replaces any unsent frame: the tracker always gets the newest one, and older ones
            // are dropped rather than queued.
            lock (gate) { latest = buf; Monitor.PulseAll(gate); }
        }

        // --- the tracker's TCP side: accept a connection, then stream frames ---

        void AcceptLoop()
        {
            while (!stopping)
            {
                try
                {
                    var c = listener.AcceptTcpClient();
                    c.NoDelay = true;
                    client = c;
                    // Only one tracker is served at a time; the next accept waits until this one
                    // disconnects.
                    SendLoop();             // runs until the tracker disconnects
                    try { c.Close(); } catch { }
                }
                catch (Exception e)
                {
                    if (!stopping) Debug.LogWarning($"[Camera] accept: {e.Message}");
                    // Any accept failure ends the loop, including the one Close causes by stopping
                    // the listener.
                    break;
                }
            }
        }

        void SendLoop()
        {
            // This connection's own client: after a Close and a new Open, it is no longer the
            // current one and the loop ends without touching the new tracker's.
            var c = client;
            try
            {
                var stream = c.GetStream();
                while (!stopping && client == c)
                {
                    byte[] buf;
                    lock (gate)
                    {
                        while (latest == null && !stopping && client == c) Monitor.Wait(gate, 500);
                        buf = latest;
                        // Swaps buffers so OnFrame can refill the previously sent array; latest is
                        // then cleared so the same frame isn't sent twice.
                        latest = sending;
                        sending = buf;
                        latest = null;
                    }
                    if (buf != null) stream.Write(buf, 0, buf.Length);
                }
            }
            catch (Exception e)
            {
                if (!stopping) Debug.LogWarning($"[Camera] tracker connection: {e.Message}");
            }
            // Clearing this stops Update from reading back frames until a new tracker connects.
            if (client == c) client = null;
        }
    }
}
