/*
 * Runs a local HTTP API on a background thread. The thread screens each request with Refuse and
 * then routes it by path: trigger calls, a Twitch test event, or a status snapshot. Any step that
 * touches app components is queued in `main` and run by Update on the Unity main thread. Meanwhile
 * the listener thread blocks for up to three seconds waiting for the result. Requests are handled
 * one at a time, and every reply goes through Reply as JSON followed by a newline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using VTuber.Util;

namespace VTuber.App
{
    /// <summary>Local HTTP API.
    ///
    /// OBS, the Stream Deck, cron, anything that can do a HTTP request on this
    /// machine can fire trigger graphs and read status. Commands only —
    /// the API cannot set paths, tokens or ports.</summary>
    public class WebApi : MonoBehaviour
    {
        /// <summary>
        /// Read only in OnEnable, so a new value takes effect only after the component is disabled
        /// and enabled again.
        /// </summary>
        public int port = 39580;
        public string Error { get; private set; }
        public bool Running => listener != null && listener.IsListening;

        HttpListener listener;
        Thread thread;
        AppController app;
        /// <summary>
        /// Filled by the listener thread and drained by Update, which is why a concurrent queue is
        /// used.
        /// </summary>
        readonly ConcurrentQueue<Action> main = new ConcurrentQueue<Action>();
        const int MaxBody = 64 * 1024;

        void OnEnable()
        {
            app = GetComponent<AppController>();
            try
            {
                listener = new HttpListener();
                // Both names are registered so either address matches here, while Refuse checks
                // the Host header separately.
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                // A background thread does not keep the process alive when the app exits.
                thread = new Thread(Loop) { IsBackground = true, Name = "WebApi" };
                thread.Start();
                Error = null;
                Debug.Log($"[WebApi] listening on http://127.0.0.1:{port}/");
            }
            catch (Exception e) { Error = $"port {port}: {e.Message}"; listener = null; Debug.LogWarning("[WebApi] " + Error); }
        }

        void OnDisable()
        {
            // Stopping the listener makes the blocked GetContext in Loop throw, which ends Loop
            // through its break.
            try { listener?.Stop(); listener?.Close(); } catch { }
            listener = null;
        }

        void Loop()
        {
            // A local copy keeps the loop working on this listener even after OnDisable sets the
            // field to null.
            var l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch { break; }
                // While one request waits on the main thread, the next request is not accepted.
                try { Handle(ctx); }
                catch (Exception e) { Reply(ctx, 500, "{\"error\":" + Json.Write(e.Message) + "}"); }
            }
        }

        /// <summary>Why the request is refused, or null. A foreign <c>Host</c>
        /// (DNS rebinding), any browser origin or cross-site fetch, and oversized
        /// bodies are turned away before the body is touched.</summary>
        static string Refuse(HttpListenerRequest r)
        {
            string host = (r.UserHostName ?? "").ToLowerInvariant();
            // The port is cut off, so "localhost:39580" becomes "localhost". A bracketed IPv6 host
            // such as "[::1]:39580" becomes "[::1]" and is refused.
            int colon = host.LastIndexOf(':');
            if (colon > 0) host = host.Substring(0, colon);
            if (host != "127.0.0.1" && host != "localhost") return "host";
            // Any Origin header at all is refused, including one that names localhost.
            if (!string.IsNullOrEmpty(r.Headers["Origin"])) return "browser origin";
            string site = r.Headers["Sec-Fetch-Site"];
            if (!string.IsNullOrEmpty(site) && site != "none" && site != "same-origin") return "cross-site browser request";
            // ContentLength64 is -1 when the length is unknown, so such bodies pass this check and
            // are capped by ReadBody instead.
            if (r.ContentLength64 > MaxBody) return "body too large";
            return null;
        }

        static string ReadBody(HttpListenerRequest r)
        {
            // Reads at most MaxBody characters, and anything after that is dropped.
            var buf = new char[MaxBody];
            using (var reader = new StreamReader(r.InputStream, Encoding.UTF8))
                return new string(buf, 0, reader.ReadBlock(buf, 0, buf.Length));
        }

        void Handle(HttpListenerContext c)
        {
            string refused = Refuse(c.Request);
            if (refused != null)
            {
                Debug.LogWarning("[WebApi] refused " + c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + ": " + refused);
                Reply(c, 403, "{\"error\":\"forbidden\"}");
                return;
            }
            // Trimming makes "/" equal to "" and turns "/trigger/" into "/trigger", which then
            // falls through to the 404 reply.
            string path = c.Request.Url.AbsolutePath.TrimEnd('/');
            // /trigger/<name>[?var=value][ with a JSON body of string variables ]
            if (path.StartsWith("/trigger/"))
            {
                // Substring(9) removes "/trigger/". For example, "/trigger/Wave%20Hi" gives the
                // name "Wave Hi".
                string name = Uri.UnescapeDataString(path.Substring(9));
                var vars = new Dictionary<string, string>();
                foreach (string k in c.Request.QueryString.Keys)
                    if (k != null) vars[k] = c.Request.QueryString[k];
                if (c.Request.HasEntityBody)
                {
                    string body = ReadBody(c.Request);
                    // Keys from a JSON object body override query keys with the same name. A body
                    // that fails to parse is passed on whole as "body".
                    try { if (Json.Parse(body) is Dictionary<string, object> d) foreach (var kv in d) vars[kv.Key] = kv.Value?.ToString() ?? ""; }
                    catch { vars["body"] = body; }
                }
                // This is set last, so "trigger" always holds the name from the path, whatever the
                // query or body held.
                vars["trigger"] = name;
                // If the main thread takes more than three seconds, n stays 0 and the reply says
                // fired 0.
                int n = RunOnMain(() => app.graphs.Fire("trigger.call", vars));
                Reply(c, 200, $"{{\"ok\":true,\"fired\":{n}}}");
                return;
            }
            // POST /twitch/test with a Twitch EventSub notification body → same
            // path as a real event.
            if (path == "/twitch/test" && c.Request.HttpMethod == "POST")
            {
                string body = ReadBody(c.Request);
                // An exception from parsing reaches the catch in Loop and becomes a 500 reply.
                var ev = Twitch.TwitchClient.ParseNotification(Json.Parse(body));
                if (ev == null) { Reply(c, 400, "{\"error\":\"not a supported EventSub notification\"}"); return; }
                RunOnMain(() => { app.twitch.Dispatch(ev); return 0; });
                Reply(c, 200, "{\"ok\":true,\"kind\":\"" + ev.kind + "\"}");
                return;
            }
            if (path == "/status" || path == "")
            {
                // If this times out, the reply is the default "{}".
                string s = RunOnMainStr(() => Json.Write(new Dictionary<string, object>
                {
                    ["avatar"] = app.loader.CurrentPath ?? "",
                    ["dancing"] = app.mmd.Playing?.title ?? "",
                    ["webcam"] = app.webcam.Status,
                    ["twitch"] = app.twitch.Status,
                    ["obs"] = app.obs.Status,
                    ["graphs"] = app.graphs.Graphs.Select(g => g.name + (g.enabled ? "" : " (off)")).ToList(),
                }));
                Reply(c, 200, s);
                return;
            }
            Reply(c, 404, "{\"error\":\"unknown path — try /trigger/<name>\"}");
        }

        // ---------------- thread ↔ main bridge ----------------

        /// <summary>Queue work for the main thread and wait for its result
        /// (the response needs it).</summary>
        int RunOnMain(Func<int> f)
        {
            // The value stays 0 when Wait times out.
            int result = 0;
            using (var done = new ManualResetEventSlim())
            {
                // The finally block releases the waiting thread even when f throws. Update then
                // logs the exception.
                main.Enqueue(() => { try { result = f(); } finally { done.Set(); } });
                done.Wait(3000);
            }
            return result;
        }

        string RunOnMainStr(Func<string> f)
        {
            string result = "{}";
            using (var done = new ManualResetEventSlim())
            {
                main.Enqueue(() => { try { result = f(); } finally { done.Set(); } });
                done.Wait(3000);
            }
            return result;
        }

        static void Reply(HttpListenerContext c, int code, string json)
        {
            try
            {
                // The length is taken from the encoded bytes, not from the string, so multibyte
                // characters are counted correctly.
                var body = Encoding.UTF8.GetBytes(json + "\n");
                c.Response.StatusCode = code;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
            catch { }
        }

        void Update()
        {
            // Every queued action runs each frame, and each failure is logged so the rest still
            // run.
            while (main.TryDequeue(out var f))
                try { f(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
