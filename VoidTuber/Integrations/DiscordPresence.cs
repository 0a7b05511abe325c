/*
 * Keeps a Discord Rich Presence activity in sync with what the avatar is doing, over Discord's
 * local IPC channel: a Unix socket on Linux or a named pipe on Windows. Update drives everything.
 * While disconnected it calls TryConnect every 10 s (15 s after a failure). Once connected it
 * calls Pump each frame to read and dispatch incoming frames, and after READY it calls
 * SendActivity every 5 s. All traffic is framed by Write as an 8-byte {op, length} header plus
 * UTF-8 JSON. Close and Fail reset the shared state (fd, ready, Connected) so that the next Update
 * starts a fresh handshake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using VTuber.App;
using VTuber.Native;
using VTuber.Util;

namespace VTuber.Integrations
{
    /// Discord Rich Presence: shows what the avatar is doing (dancing, emoting,
    /// tracking) on your profile. Talks Discord's local IPC pipe directly
    /// (no Discord game SDK, no dll) and only while Discord is running —
    /// the connect just fails quietly otherwise and retries every 10 s.
    ///
    /// SETUP (once): create an application at discord.com/developers, set
    /// its name to "VoidTuber" (Discord titles your activity after the app!),
    /// then put its Application ID into Id below.
    public class DiscordPresence : MonoBehaviour
    {
        static string Id => "YOUR_DISCORD_APPLICATION_ID";

        /// <summary>
        /// When false, Update closes any open connection on the next frame and reports "Off".
        /// </summary>
        public bool presenceEnabled = true;
        /// <summary>
        /// Human-readable connection state; Update, TryConnect, Handle and Fail overwrite it as the
        /// connection moves through its stages.
        /// </summary>
        public string Status { get; private set; } = "Off";

        // ----- IPC transport ---------------------------------------------------

        int fd = -1;                       // >=0 = connected
        public bool Connected { get; private set; }
        /// <summary>
        /// Time.unscaledTime before which Update will not try to reconnect; Restart sets it to 0 so
        /// the next frame tries at once.
        /// </summary>
        float retryAt;
        /// <summary>
        /// Time.unscaledTime of the next SendActivity; READY resets it to 0 so the first activity
        /// goes out on the next frame.
        /// </summary>
        float nextUpdate;
        /// <summary>
        /// Fixed at Start, so the "start" timestamp is identical in every payload and does not
        /// defeat the lastPayload comparison.
        /// </summary>
        long startUnix;
        string lastPayload;                 // skip sends when nothing changed
        /// <summary>
        /// Receive scratch buffer; Pump copies each chunk into pending before any frame parsing.
        /// </summary>
        readonly byte[] rx = new byte[64 * 1024];
        /// <summary>
        /// Bytes received but not yet consumed as complete frames; a frame split across reads waits
        /// here until its remaining bytes arrive.
        /// </summary>
        readonly List<byte> pending = new List<byte>();
        bool ready;                         // READY received
        AppController app;
        NamedPipeClientStream pipe;
        Socket sock;                        // off Windows: the Unix socket

        /// <summary>
        /// Used only on Windows, to ask how many bytes the pipe holds without blocking, so Recv
        /// never stalls the Unity main thread.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "PeekNamedPipe", SetLastError = true)]
        static extern bool PeekNamedPipe(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, System.IntPtr buffer, uint size,
                                         System.IntPtr read, out uint available, System.IntPtr left);

        /// <summary>
        /// Opens the first reachable IPC endpoint and sets fd to 1, which serves only as a
        /// connected flag. Returns false if nothing answers.
        /// </summary>
        bool OpenTransport()
        {
            if (!Platform.IsWindows)        // elsewhere: the first Unix socket SocketPaths names
            {
                // SocketPaths yields candidates lazily, so the search stops at the first path that
                // accepts a connection.
                foreach (var path in SocketPaths())
                {
                    var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    try { s.Connect(new UnixDomainSocketEndPoint(path)); }
                    catch { s.Dispose(); continue; }
                    sock = s; fd = 1;
                    return true;
                }
                return false;
            }
            // Tries pipes discord-ipc-0 to discord-ipc-9 with a 5 ms connect timeout each. If pipe
            // 0 fails, the method returns false without trying the higher numbers.
            for (int i = 0; i < 10; i++)    // Windows: named pipe \\.\pipe\discord-ipc-N
            {
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i,
                    PipeDirection.InOut);
                try { p.Connect(5); }
                catch { p.Dispose(); if (i == 0) return false; continue; }
                pipe = p; fd = 1;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Never blocks. It returns the byte count, -2 when no data is waiting, 0 when the peer has
        /// closed, and -1 on an exception.
        /// </summary>
        int Recv(byte[] buf)            // -1 error, -2 empty, 0 closed
        {
            // A socket polls instead; readable with nothing to read means closed (0).
            if (sock != null)
            {
                // Poll(0) returns immediately. A readable socket whose Receive yields 0 bytes has
                // been closed by Discord, and Pump treats that 0 as closed.
                try { return sock.Poll(0, SelectMode.SelectRead) ? sock.Receive(buf) : -2; }
                catch { return -1; }
            }
            if (pipe == null) return -1;
            try
            {
                // A failed peek is reported as 0 (closed) rather than -1, so Pump reports "closed
                // the connection" instead of an error.
                if (!PeekNamedPipe(pipe.SafePipeHandle, System.IntPtr.Zero, 0, System.IntPtr.Zero, out uint avail, System.IntPtr.Zero))
                    return 0;
                if (avail == 0) return -2;
                // Reading at most the available byte count keeps Read from waiting for more data
                // than the pipe holds.
                return pipe.Read(buf, 0, (int)Math.Min(avail, (uint)buf.Length));
            }
            catch { return -1; }
        }
        bool Send(byte[] buf)
        {
            // The pipe is flushed after each write so the whole frame is handed over before the
            // next Update.
            try { if (sock != null) sock.Send(buf); else { pipe.Write(buf, 0, buf.Length); pipe.Flush(); } return true; }
            catch { return false; }
        }
        /// <summary>
        /// Disposes whichever transport exists and nulls both fields, so Recv and Send see no stale
        /// handle afterwards.
        /// </summary>
        void CloseTransport() { try { pipe?.Dispose(); sock?.Dispose(); } catch { } pipe = null; sock = null; }

        static int Pid => System.Diagnostics.Process.GetCurrentProcess().Id;

        void Start()
        {
            app = GetComponent<AppController>();
            startUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Forces an immediate reconnect attempt: Close resets the connection, and retryAt = 0 lets
        /// the next Update call TryConnect.
        /// </summary>
        public void Restart() { Close(); retryAt = 0; Status = "Connecting…"; }



        // Discord's IPC socket locations vary by install type (native, flatpak, snap, vesktop…).
        static IEnumerable<string> SocketPaths()
        {
            // When XDG_RUNTIME_DIR is unset, the runtime directory is rebuilt from the UID
            // environment variable.
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (string.IsNullOrEmpty(runtime)) runtime = "/run/user/" + Environment.GetEnvironmentVariable("UID");
            var tmp = Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp";
            // Five directories with ten indices each give 50 candidate paths, tried in this order.
            string[] dirs = { runtime, Path.Combine(runtime, "app/com.discordapp.Discord"),
                              Path.Combine(runtime, "snap.discord"), Path.Combine(runtime, "app/dev.vencord.Vesktop"), tmp };
            foreach (var d in dirs)
                for (int i = 0; i < 10; i++)
                    yield return Path.Combine(d, "discord-ipc-" + i);
        }

        void Update()
        {
            if (!presenceEnabled || string.IsNullOrWhiteSpace(Id))
            {
                if (fd >= 0) Close();
                Status = string.IsNullOrWhiteSpace(Id) ? "Needs a Discord Application ID" : "Off";
                return;
            }
            if (fd < 0)
            {
                // Throttles connection attempts so a missing Discord costs one failed connect
                // every 10 s rather than one every frame.
                if (Time.unscaledTime < retryAt) return;
                retryAt = Time.unscaledTime + 10;       // quiet retry loop while Discord is closed
                TryConnect();
                return;
            }
            Pump();
            // Activity is sent only after READY. Before that, Pump keeps draining frames so the
            // READY event can arrive.
            if (ready && Time.unscaledTime >= nextUpdate)
            {
                nextUpdate = Time.unscaledTime + 5;
                SendActivity();
            }
        }

        void TryConnect()
        {
            if (!OpenTransport())
            {
                // Discord not running
                Status = "Discord isn't running (no IPC socket) — retrying";
                return;
            }
            // Clearing lastPayload makes the first activity after a reconnect go out even if it
            // matches the last one sent on the old connection.
            ready = false; pending.Clear(); lastPayload = null;
            // Op 0 is the handshake frame. Discord replies with a READY event, or with an op 2
            // close if the client_id is rejected.
            Write(0, Json.Write(new Dictionary<string, object> { ["v"] = 1, ["client_id"] = Id }));
            Status = "Handshaking with Discord…";
        }

        /// <summary>
        /// Drains every byte currently available, then dispatches each complete frame in arrival
        /// order. A 0 from Recv is remembered rather than acted on at once, so frames that arrived
        /// just before the close (such as an op 2 reason) are still handled.
        /// </summary>
        void Pump()
        {
            bool closed = false;
            while (true)
            {
                int n = Recv(rx);
                if (n == 0) { closed = true; break; }
                if (n == -2) break;
                if (n < 0) { Fail("Discord connection error"); return; }
                for (int i = 0; i < n; i++) pending.Add(rx[i]);
            }
            // Frames: 8 header bytes {op,len} + UTF-8 JSON. Process all complete ones.
            while (pending.Count >= 8)
            {
                // Copies pending to read the header. For example, with 30 bytes pending and len =
                // 40, the frame is incomplete and the loop waits for 18 more bytes.
                var arr = pending.ToArray();
                int op = BitConverter.ToInt32(arr, 0), len = BitConverter.ToInt32(arr, 4);
                if (pending.Count < 8 + len) break;
                string json = System.Text.Encoding.UTF8.GetString(arr, 8, len);
                pending.RemoveRange(0, 8 + len);
                Handle(op, json);
                // Handle may have called Fail, which closed the transport and left the remaining
                // bytes meaningless, so parsing stops here.
                if (fd < 0) return;
            }
            if (closed) Fail("Discord closed the connection");
        }

        /// <summary>
        /// Dispatches one incoming frame: op 2 ends the session, op 3 is answered with op 4 echoing
        /// the same JSON, and on other ops the "evt" field selects READY or ERROR handling. JSON
        /// that fails to parse leaves msg null.
        /// </summary>
        void Handle(int op, string json)
        {
            object msg = null;
            try { msg = Json.Parse(json); } catch { }
            if (op == 2) { Fail("Discord: " + Json.Str(msg, "message", "closed") + " (check the Application ID)"); return; }
            if (op == 3) { Write(4, json); return; }  // PING → PONG
            if (Json.Str(msg, "evt", "") == "READY")
            {
                ready = true;
                Connected = true;
                // Setting nextUpdate to 0 makes Update send the first activity on the next frame
                // rather than up to 5 s later.
                nextUpdate = 0;
                Status = "Connected as " + Json.Str(msg, "data.user.username", "you");
            }
            else if (Json.Str(msg, "evt", "") == "ERROR")
                Debug.LogWarning("[Discord] " + Json.Str(msg, "data.message", json));
        }

        /// <summary>
        /// Builds details and state from the avatar's current activity, in priority order: an MMD
        /// dance that is playing, then an emote, then idle or webcam tracking.
        /// </summary>
        void SendActivity()
        {
            string details, state;
            if (app.mmd && app.mmd.Playing != null) { details = "Dancing: " + app.mmd.Playing.title; state = "MMD dance"; }
            else if (app.action && app.action.Current)   { details = "Emote: " + app.action.Current.name; state = AvatarName(); }
            else                                         { details = "As " + AvatarName();
                                                           state = app.webcam && app.webcam.Running ? "Webcam tracking" : Platform.IsWindows ? "VTubing" : "VTubing on Linux"; }
            var activity = new Dictionary<string, object> {
                ["details"] = Clip(details),
                ["state"] = Clip(state),
                ["timestamps"] = new Dictionary<string, object> { ["start"] = startUnix },
                ["assets"] = new Dictionary<string, object> { ["large_image"] = "logo", ["large_text"] = "VoidTuber" },
            };
            var payload = Json.Write(activity);
            // Only the activity JSON is compared. The packet's nonce is a new Guid each time, so
            // comparing whole packets would never match.
            if (payload == lastPayload) return;
            lastPayload = payload;
            var pkt = new Dictionary<string, object> {
                ["cmd"] = "SET_ACTIVITY",
                ["nonce"] = Guid.NewGuid().ToString(),
                ["args"] = new Dictionary<string, object> { ["pid"] = Pid, ["activity"] = activity },
            };
            Write(1, Json.Write(pkt));
        }

        string AvatarName()
            => app.loader && app.loader.CurrentPath != null
                ? Path.GetFileNameWithoutExtension(app.loader.CurrentPath)
                : "an avatar";

        /// <summary>
        /// Empty text becomes "…", a single character is padded with a space to length 2, and
        /// anything over 120 characters is cut to 120; for example, "A" becomes "A ".
        /// </summary>
        static string Clip(string s)
            => string.IsNullOrEmpty(s) ? "…" : (s.Length < 2) ? s + " " : s.Length > 120 ? s.Substring(0, 120) : s;

        /// <summary>
        /// Frames one message as op (bytes 0–3) and body length (bytes 4–7), then the body. A
        /// 20-byte JSON body becomes a 28-byte frame. Nothing is sent when disconnected.
        /// </summary>
        void Write(int op, string json)
        {
            if (fd < 0) return;
            var body = System.Text.Encoding.UTF8.GetBytes(json);
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            // While Close is sending its goodbye, a failed write must not call Fail, because Fail
            // calls Close again.
            if (!Send(frame) && !closing) Fail("Discord write failed");
        }

        void Fail(string why)
        {
            Status = why;
            Debug.Log("[Discord] " + why);
            Close();
            // Fail waits 15 s before the next attempt, longer than the 10 s used when Discord
            // simply isn't found.
            retryAt = Time.unscaledTime + 15;
        }

        /// <summary>
        /// True only while Close is running; Write checks it to avoid re-entering Fail.
        /// </summary>
        bool closing;
        void Close()
        {
            if (fd >= 0)
            {
                closing = true;
                // SET_ACTIVITY with no activity argument is sent only after READY, so the profile
                // is cleared before the transport closes.
                try { if (ready) { Write(1, Json.Write(new Dictionary<string, object> { ["cmd"] = "SET_ACTIVITY", ["nonce"] = "bye", ["args"] = new Dictionary<string, object> { ["pid"] = Pid } })); } }
                catch { }
                CloseTransport();
            }
            // These reset even when fd was already negative, so Connected and ready are always
            // false after Close.
            fd = -1; ready = false; Connected = false;
            closing = false;
        }

        void OnDestroy() { Close(); }
        void OnApplicationQuit() { Close(); }
    }
}
