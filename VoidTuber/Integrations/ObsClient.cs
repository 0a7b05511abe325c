/*
 * Connects to OBS's built-in websocket server, logs in, tracks the scene list and the current
 * program scene, and sends scene and source-visibility requests. Connect starts ConnectAsync,
 * which reads OBS's config file for the port and password. It then performs the Hello/Identify
 * handshake, starts ReceiveLoop and loads the scenes. Requests are matched to replies through the
 * pending map: Request stores a TaskCompletionSource per requestId, and ReceiveLoop completes it.
 * When a connection attempt or the receive loop fails, a retry time is set, and Update starts a
 * new ConnectAsync once that time passes, as long as want is still true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VTuber.Util;

namespace VTuber.Integrations
{
    /// Minimal obs-websocket v5 client: toggle scenes and show/hide sources directly
    /// over OBS's own websocket server (ws://…:4455, built into OBS 28+).
    /// The port and password are read straight from OBS's own config file (~/.config/obs-studio/
    /// plugin_config/obs-websocket/config.json) so there's nothing to copy by hand.
    public class ObsClient : MonoBehaviour
    {
        public string host = "127.0.0.1";
        /// <summary>
        /// A positive value overrides the port found in OBS's config file.
        /// </summary>
        public int port = 0;                    // 0 = read from OBS's own config file
        /// <summary>
        /// A non-empty value overrides the password found in OBS's config file.
        /// </summary>
        public string password = "";            // empty = read from OBS's own config file
        public string Status { get; private set; } = "Not connected";
        public bool Connected { get; private set; }
        public string CurrentScene { get; private set; } = "";
        /// <summary>
        /// Kept in the order shown in OBS's own scene list; RefreshScenes reverses the server's
        /// order to achieve this.
        /// </summary>
        public List<string> Scenes { get; } = new List<string>();

        ClientWebSocket ws;
        CancellationTokenSource cts;
        /// <summary>
        /// In-flight requests keyed by requestId. Close completes every entry with null so no
        /// awaiting caller is left hanging.
        /// </summary>
        readonly Dictionary<string, TaskCompletionSource<object>> pending = new Dictionary<string, TaskCompletionSource<object>>();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, and requests can come from several async
        /// callers, so every send waits on this lock.
        /// </summary>
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        int nextId;
        /// <summary>
        /// Whether the user wants a connection. Failure handlers schedule a retry only while it is
        /// true.
        /// </summary>
        bool want;
        int failures;
        /// <summary>
        /// Values at or below 0 mean no retry is scheduled; a positive value is the
        /// Time.unscaledTime of the next attempt.
        /// </summary>
        float retryAt = -1;
        public event System.Action<string> SceneChanged;

        /// <summary>
        /// Resetting failures restarts the backoff at 5 s for an explicit connect.
        /// </summary>
        public void Connect() { want = true; failures = 0; _ = ConnectAsync(); }
        /// <summary>
        /// Clearing want and retryAt before Close ensures that neither a running ConnectAsync
        /// failure nor ReceiveLoop schedules another attempt.
        /// </summary>
        public void Disconnect() { want = false; retryAt = -1; Close(); Status = "Disconnected"; }

        void Update()
        {
            // ws == null means no attempt is currently in flight, because ConnectAsync assigns ws
            // before awaiting anything.
            if (want && !Connected && ws == null && retryAt > 0 && Time.unscaledTime >= retryAt)
            {
                retryAt = -1;
                _ = ConnectAsync();
            }
        }

        // obs-websocket v5 handshake:
        //   1. open ws://host:port, receive op 0 {Hello} (+ challenge/salt if auth required)
        //   2. send op 1 {Identify} (+ auth string if required)
        //   3. receive op 2 {Identified} — connection is usable now
        //   4. can send op 6 {Request: {requestType, requestId, requestData}} any time
        //   5. receive op 5 {Event} any time (scene changes etc.)
        //   6. receive op 7 {RequestResponse} for each request — matched by requestId
        // Auth string = base64(sha256(base64(sha256(password+salt)) + challenge))

        // obs-websocket's own default config location — where OBS itself keeps these settings.
        static (int port, string password, bool authRequired) ReadObsConfig()
        {
            try
            {
                var cfgpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config/obs-studio/plugin_config/obs-websocket/config.json");
                var cfg = Json.Parse(File.ReadAllText(cfgpath));
                // A missing or unreadable file, or bad JSON, falls back to port 4455, an empty
                // password and no auth.
                return ((int)Json.Num(cfg, "server_port", 4455), Json.Str(cfg, "server_password", ""), Json.Bool(cfg, "auth_required"));
            }
            catch { return (4455, "", false); }
        }

        async Task ConnectAsync()
        {
            // Tears down any previous socket first; the stale checks below then ignore that
            // socket's later failures.
            Close();
            var (cfgport, cfgpw, cfgauth) = ReadObsConfig();
            int actual = port > 0 ? port : cfgport;
            string pw = !string.IsNullOrEmpty(password) ? password : cfgpw;
            var sock = new ClientWebSocket();
            ws = sock;
            cts = new CancellationTokenSource();
            try
            {
                Status = $"Connecting to OBS :{actual}…";
                await sock.ConnectAsync(new System.Uri($"ws://{host}:{actual}"), cts.Token);

                var hello = Json.Parse(await ReceiveText(sock, cts.Token));
                var identify = new Dictionary<string, object> { ["rpcVersion"] = 1, ["eventSubscriptions"] = 4 }; // Scenes(4)
                string challenge = Json.Str(hello, "d.authentication.challenge", "");
                if (challenge.Length > 0)
                {
                    string salt = Json.Str(hello, "d.authentication.salt", "");
                    // One SHA256 instance computes both hashes in sequence, following the auth
                    // formula above.
                    using (var sha = SHA256.Create())
                    {
                        string secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(pw + salt)));
                        identify["authentication"] = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
                    }
                }
                await SendRaw(sock, Json.Write(new Dictionary<string, object> { ["op"] = 1, ["d"] = identify }));

                var ident = Json.Parse(await ReceiveText(sock, cts.Token));
                // Any reply other than op 2 counts as a failed login, and the catch block handles
                // it like a connect error.
                if (Json.Num(ident, "op", -1) != 2) throw new System.Exception("OBS refused the login (wrong websocket password?)");

                Connected = true;
                failures = 0;
                Status = "Connected to OBS";
                // The receive loop is started before RefreshScenes, because that request's reply
                // can only arrive through the loop.
                _ = ReceiveLoop(sock, cts.Token);
                await RefreshScenes();
            }
            catch (System.Exception e)
            {
                if (ws != sock) return; // a newer connection already took over — this one's late failure is stale
                Close();
                failures++;
                // The delay grows 5 s per consecutive failure and is capped at 60 s; for example,
                // the third failure in a row waits 15 s.
                float wait = Mathf.Min(60, 5 * failures); // back off instead of hammering OBS
                Status = $"OBS: {Clean(e)} — retrying in {wait:0}s";
                if (want) retryAt = Time.unscaledTime + wait;
            }
        }

        /// <summary>
        /// Connection-refused messages become a short hint; any other message is shown as is,
        /// preferring the inner exception's text.
        /// </summary>
        static string Clean(System.Exception e)
        {
            string m = e.InnerException?.Message ?? e.Message;
            return (m.Contains("refused") || m.Contains("Unable to connect")) ? "not running (or websocket server off)" : m;
        }

        /// <summary>
        /// Reads messages until the socket closes or an exception occurs. Op 5 events update the
        /// current scene or trigger a scene refresh, and op 7 replies complete the matching pending
        /// request. Replies with an unknown requestId, such as ones that already timed out, are
        /// dropped.
        /// </summary>
        async Task ReceiveLoop(ClientWebSocket sock, CancellationToken token)
        {
            try
            {
                while (sock.State == WebSocketState.Open)
                {
                    var msg = Json.Parse(await ReceiveText(sock, token));
                    int op = (int)Json.Num(msg, "op", -1);
                    if (op == 5)
                    {
                        if (Json.Str(msg, "d.eventType", "") == "CurrentProgramSceneChanged")
                        {
                            CurrentScene = Json.Str(msg, "d.eventData.sceneName", "");
                            SceneChanged?.Invoke(CurrentScene);
                        }
                        else if (Json.Str(msg, "d.eventType", "").StartsWith("Scene")) _ = RefreshScenes(); // added/removed/renamed
                    }
                    else if (op == 7)
                    {
                        string reqId = Json.Str(msg, "d.requestId", "");
                        if (pending.TryGetValue(reqId, out var tcs)) { pending.Remove(reqId); tcs.TrySetResult(Json.Get(msg, "d")); }
                    }
                }
            }
            catch (System.Exception e) { if (!token.IsCancellationRequested) Debug.Log("[OBS] " + e.Message); }
            // Close nulls ws before aborting, so a loop ended by Close does not reschedule. Only a
            // loop that still owns the live socket sets up a retry 5 s later.
            if (ws == sock) { Close(); Status = "OBS disconnected — retrying"; if (want) retryAt = Time.unscaledTime + 5; }
        }

        static async Task<string> ReceiveText(ClientWebSocket sock, CancellationToken token)
        {
            // Large messages arrive in chunks of up to 64 KiB; their bytes are gathered until
            // EndOfMessage and decoded once, so a character split between chunks stays whole.
            var buf = new byte[1 << 16];
            var ms = new System.IO.MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await sock.ReceiveAsync(new ArraySegment<byte>(buf), token);
                // A Close frame from OBS is raised as an exception so that ReceiveLoop exits
                // through its catch.
                if (r.MessageType == WebSocketMessageType.Close) throw new System.Exception("closed (" + r.CloseStatusDescription + ")");
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        async Task SendRaw(ClientWebSocket sock, string text)
        {
            await sendLock.WaitAsync();
            try { await sock.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sendLock.Release(); }
        }

        /// <summary>
        /// Sends one op 6 request and waits up to 5 s for its reply. Returns the reply's "d"
        /// object, or null when disconnected, when the send fails, on timeout, or when Close runs
        /// first. A reply whose requestStatus.result is false is still returned, after a logged
        /// warning.
        /// </summary>
        public async Task<object> Request(string type, Dictionary<string, object> data = null)
        {
            var sock = ws;
            if (!Connected || sock == null) return null;
            // Ids come from an incrementing counter, so each request in this client's lifetime
            // gets a distinct id.
            string id = (++nextId).ToString();
            var tcs = new TaskCompletionSource<object>();
            pending[id] = tcs;
            var dict = new Dictionary<string, object> { ["requestType"] = type, ["requestId"] = id };
            if (data != null) dict["requestData"] = data;
            try { await SendRaw(sock, Json.Write(new Dictionary<string, object> { ["op"] = 6, ["d"] = dict })); }
            catch { pending.Remove(id); return null; }
            // On timeout the entry is removed, so a late reply finds no match in ReceiveLoop and
            // is ignored.
            if (await Task.WhenAny(tcs.Task, Task.Delay(5000)) != tcs.Task) { pending.Remove(id); return null; }
            var res = tcs.Task.Result;
            if (!Json.Bool(res, "requestStatus.result"))
                Debug.LogWarning($"[OBS] {type} failed: {Json.Str(res, "requestStatus.comment", "")}");
            return res;
        }

        public async Task RefreshScenes()
        {
            var res = await Request("GetSceneList");
            // If the request returned null, the previous scene list and current scene are kept
            // unchanged.
            if (res == null) return;
            CurrentScene = Json.Str(res, "responseData.currentProgramSceneName", "");
            Scenes.Clear();
            if (Json.Get(res, "responseData.scenes") is List<object> list)
            {   // OBS returns scenes bottom-up; flip to match the scenes list you see in the UI
                var names = new List<string>();
                foreach (var s in list) names.Add(Json.Str(s, "sceneName", ""));
                names.Reverse();
                Scenes.AddRange(names);
            }
        }

        public Task SetScene(string scene)
            => Request("SetCurrentProgramScene", new Dictionary<string, object> { ["sceneName"] = scene });

        /// <summary>
        /// The mode string selects the new state: "hide" gives hidden, "toggle" gives the opposite
        /// of the current enabled state, and any other value gives shown. An empty scene means the
        /// current program scene. If the item lookup fails, nothing is changed.
        /// </summary>
        public async Task SetSourceVisible(string scene, string source, string mode)
        {
            if (string.IsNullOrEmpty(scene)) scene = CurrentScene;
            var lookup = await Request("GetSceneItemId", new Dictionary<string, object> { ["sceneName"] = scene, ["sourceName"] = source });
            if (lookup == null || !Json.Bool(lookup, "requestStatus.result")) return;
            // The item id stays a double exactly as parsed and is sent back in the same form in
            // the following requests.
            double itemId = Json.Num(lookup, "responseData.sceneItemId", 0);
            bool show = mode != "hide";
            if (mode == "toggle")
            {
                var cur = await Request("GetSceneItemEnabled", new Dictionary<string, object> { ["sceneName"] = scene, ["sceneItemId"] = itemId });
                show = !Json.Bool(cur, "responseData.sceneItemEnabled");
            }
            await Request("SetSceneItemEnabled", new Dictionary<string, object> { ["sceneName"] = scene, ["sceneItemId"] = itemId, ["sceneItemEnabled"] = show });
        }

        /// <summary>
        /// Can run several times in a row. It cancels the token so a pending ReceiveText stops, and
        /// detaches ws before aborting it so that loops still holding the old socket see it is no
        /// longer current.
        /// </summary>
        void Close()
        {
            Connected = false;
            try { cts?.Cancel(); } catch { }
            var sock = ws; ws = null;
            if (sock != null) { try { sock.Abort(); sock.Dispose(); } catch { } }
            foreach (var tcs in pending.Values) tcs.TrySetResult(null);
            pending.Clear();
        }

        void OnDestroy() { Close(); }
    }
}
