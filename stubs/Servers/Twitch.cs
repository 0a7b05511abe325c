// Stand-in of Twitch EventSub over WebSocket and its Helix subscription endpoint (not Twitch's code),
// for TwitchClient's mock mode (VTL_EVENTSUB_WS=ws://127.0.0.1:PORT/ws,
// VTL_EVENTSUB_SUBS=http://127.0.0.1:PORT/helix/eventsub/subscriptions).
// Control: POST /inject {"subscription":{"type":T[,"version","condition"]},"event":{...}}, POST /reconnect[?session=ID],
// POST /revoke?type=T; the same from stdin: inject T {json event} | reconnect | revoke T.
using System.Text.Json.Nodes;

namespace Servers;

sealed class Twitch : Service
{
    public override string Tag => "twitch";

    sealed class Session
    {
        public string Id, Status = "connected", ConnectedAt = Now();
        public Ws Sock;
        public int Keepalive;
        public DateTime LastSent = DateTime.UtcNow;
        public readonly List<JsonObject> Subs = new();
    }

    readonly Dictionary<string, Session> sessions = new();
    readonly object gate = new();
    int port, defKeepalive;

    public override Task Start(Opts o, CancellationToken ct)
    {
        // This default applies when the client sends no keepalive_timeout_seconds. It is clamped
        // to 1–600, so a session can get keepalives more often than Twitch allows, since Twitch's
        // range is 10–600 with 10 as its default.
        defKeepalive = Math.Clamp(o.Int("--keepalive", 10), 1, 600);
        port = Http.Listen(o.Int("--port", 6101), OnHttp, OnWs, ct);
        Log($"listening on ws://127.0.0.1:{port}/ws (subscriptions http://127.0.0.1:{port}/helix/eventsub/subscriptions; control POST /inject /reconnect /revoke)");
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(250);
                List<Session> due;
                lock (gate) due = sessions.Values.Where(s => s.Status == "connected" && (DateTime.UtcNow - s.LastSent).TotalSeconds >= s.Keepalive).ToList();
                foreach (var s in due) await Send(s, Msg("session_keepalive", new JsonObject()));
            }
        });
        return Task.CompletedTask;
    }

    static JsonObject Msg(string type, JsonObject payload, JsonObject sub = null)
    {
        var md = new JsonObject { ["message_id"] = Guid.NewGuid().ToString(), ["message_type"] = type, ["message_timestamp"] = Now() };
        if (sub != null) { md["subscription_type"] = sub["type"]?.DeepClone(); md["subscription_version"] = sub["version"]?.DeepClone(); }
        return new JsonObject { ["metadata"] = md, ["payload"] = payload };
    }

    static Task Send(Session s, JsonObject m) { s.LastSent = DateTime.UtcNow; return s.Sock.Send(m); }

    static JsonObject SessionJson(Session s, string reconnectUrl = null) => new()
    {
        ["id"] = s.Id, ["status"] = s.Status, ["connected_at"] = s.ConnectedAt,
        ["keepalive_timeout_seconds"] = s.Status == "connected" ? s.Keepalive : null,
        ["reconnect_url"] = reconnectUrl, ["recovery_url"] = null
    };

    async Task OnWs(Req req, Ws ws)
    {
        Session s = null;
        Ws prev = null;
        var resume = req.Q("reconnect");
        lock (gate)
        {
            if (resume == null)
            {
                int ka = int.TryParse(req.Q("keepalive_timeout_seconds"), out var k) ? Math.Clamp(k, 10, 600) : defKeepalive;
                s = new Session { Id = Guid.NewGuid().ToString("N")[..20], Keepalive = ka, Sock = ws };
                sessions[s.Id] = s;
            }
            // A reconnect_url carries the session over to the new socket, subscriptions included.
            else if (sessions.TryGetValue(resume, out var r) && r.Status == "reconnecting") { s = r; prev = r.Sock; s.Sock = ws; s.Status = "connected"; }
        }
        if (s == null) { Log("reconnect to an unknown session refused"); await ws.Close(4007, "invalid reconnect"); await ws.Receive(); return; }
        Log($"session {s.Id} {(prev != null ? "reconnected" : "opened")} (keepalive {s.Keepalive}s)");
        await Send(s, Msg("session_welcome", new JsonObject { ["session"] = SessionJson(s) }));
        if (prev != null) _ = prev.Close(1000, "reconnected");
        else
            _ = Task.Delay(10000).ContinueWith(async _ =>
            {
                bool unused; lock (gate) unused = s.Sock == ws && s.Subs.Count == 0;
                if (unused) { Log($"session {s.Id}: no subscription within 10 s, closing 4003"); await ws.Close(4003, "connection unused"); }
            });
        while (await ws.Receive() is { } m)
        {
            Log($"session {s.Id}: client sent a message ({m.data.Length} bytes), closing 4001");
            await ws.Close(4001, "client sent inbound traffic");
        }
        lock (gate)
        {
            if (s.Sock != ws) return;   // replaced by a reconnect
            sessions.Remove(s.Id);
            Log($"session {s.Id} closed, {s.Subs.Count} subscription(s) dropped");
        }
    }

    static Resp Err(int code, string error, string msg) => new(code, new JsonObject { ["error"] = error, ["status"] = code, ["message"] = msg });

    static string CondKey(JsonNode c) => c is JsonObject o ? string.Join("&", o.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value?.ToJsonString(Service.Jo))) : "";

    async Task<Resp> OnHttp(Req req)
    {
        const string subsPath = "/helix/eventsub/subscriptions";
        switch (req.Method, req.Path.TrimEnd('/'))
        {
            case ("POST", subsPath): return Subscribe(req);
            case ("POST", "/inject"): return await Inject(req.Json() as JsonObject, req.Q("session"));
            case ("POST", "/reconnect"): return await Reconnect(req.Q("session"));
            case ("POST", "/revoke"): return await Revoke(req.Q("type") ?? Str(req.Json()?["subscription"], "type") ?? Str(req.Json(), "type"), req.Q("status") ?? "authorization_revoked");
        }
        return null;
    }

    Resp Subscribe(Req req)
    {
        // Only the presence of a Client-Id header is checked. No Authorization bearer token is
        // required or validated, whereas Helix answers 401 without a valid access token.
        if (!req.Headers.ContainsKey("Client-Id")) return Err(401, "Unauthorized", "Client-Id header required");
        var b = req.Json() as JsonObject;
        if (b == null) return Err(400, "Bad Request", "malformed JSON body");
        string type = Str(b, "type"), version = Str(b, "version"), sid = Str(b["transport"], "session_id");
        // Any non-empty type and version are accepted. Helix rejects, with 400, a type and version
        // pair that it does not know.
        if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(version)) return Err(400, "Bad Request", "type and version are required");
        if (b["condition"] is not JsonObject cond || cond.Count == 0) return Err(400, "Bad Request", "condition is required");
        if (Str(b["transport"], "method") != "websocket") return Err(400, "Bad Request", "transport.method must be websocket");
        JsonObject rec;
        lock (gate)
        {
            if (sid == null || !sessions.TryGetValue(sid, out var s) || s.Status != "connected")
                return Err(400, "Bad Request", "websocket transport session does not exist or has already disconnected");
            if (s.Subs.Any(x => Str(x, "type") == type && CondKey(x["condition"]) == CondKey(cond)))
            { Log($"session {sid}: {type} again -> 409"); return Err(409, "Conflict", "subscription already exists"); }
            rec = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["status"] = "enabled", ["type"] = type, ["version"] = version,
                ["condition"] = cond.DeepClone(), ["created_at"] = Now(), ["cost"] = 0,
                ["transport"] = new JsonObject { ["method"] = "websocket", ["session_id"] = sid, ["connected_at"] = s.ConnectedAt },
            };
            s.Subs.Add(rec);
        }
        Log($"session {sid}: subscribed {type} v{version} {cond.ToJsonString(Service.Jo)}");
        return new(202, new JsonObject { ["data"] = new JsonArray(rec.DeepClone()), ["total"] = 1, ["total_cost"] = 0, ["max_total_cost"] = 10 });
    }

    async Task<Resp> Inject(JsonObject b, string only)
    {
        var sub = b?["subscription"] as JsonObject;
        string type = Str(sub, "type") ?? Str(b, "type"), version = Str(sub, "version");
        if (type == null || b["event"] is not JsonObject ev) return Err(400, "Bad Request", "body must be {\"subscription\":{\"type\":...},\"event\":{...}}");
        var targets = new List<(Session s, JsonObject rec)>();
        lock (gate)
            foreach (var s in sessions.Values)
            {
                if (only != null && s.Id != only || s.Status != "connected") continue;
                var rec = s.Subs.FirstOrDefault(x => Str(x, "type") == type && (version == null || Str(x, "version") == version)
                    && (sub?["condition"] is not JsonObject c || CondKey(c) == CondKey(x["condition"])));
                if (rec != null) targets.Add((s, rec));
            }
        foreach (var (s, rec) in targets)
            await Send(s, Msg("notification", new JsonObject { ["subscription"] = rec.DeepClone(), ["event"] = ev.DeepClone() }, rec));
        Log($"inject {type}: sent to {targets.Count} session(s)");
        return new(200, new JsonObject { ["sent"] = targets.Count, ["sessions"] = new JsonArray(targets.Select(t => (JsonNode)JsonValue.Create(t.s.Id)).ToArray()) });
    }

    async Task<Resp> Reconnect(string only)
    {
        var done = new JsonArray();
        List<Session> list;
        lock (gate) list = sessions.Values.Where(s => s.Status == "connected" && (only == null || s.Id == only)).ToList();
        foreach (var s in list)
        {
            var url = $"ws://127.0.0.1:{port}/ws?reconnect={s.Id}";
            var sock = s.Sock;
            lock (gate) s.Status = "reconnecting";
            await Send(s, Msg("session_reconnect", new JsonObject { ["session"] = SessionJson(s, url) }));
            done.Add(new JsonObject { ["session"] = s.Id, ["reconnect_url"] = url });
            Log($"session {s.Id}: sent session_reconnect -> {url}");
            // The old connection is closed with 4004 if nobody comes to the new URL within 30 s.
            _ = Task.Delay(30000).ContinueWith(async _ =>
            {
                bool expired; lock (gate) expired = s.Status == "reconnecting" && s.Sock == sock;
                if (expired) { Log($"session {s.Id}: reconnect grace time expired"); await sock.Close(4004, "reconnect grace time expired"); }
            });
        }
        return new(200, new JsonObject { ["reconnecting"] = done });
    }

    async Task<Resp> Revoke(string type, string status)
    {
        if (type == null) return Err(400, "Bad Request", "type is required");
        var hits = new List<(Session, JsonObject)>();
        lock (gate)
            foreach (var s in sessions.Values)
                foreach (var x in s.Subs.Where(x => Str(x, "type") == type).ToList()) { s.Subs.Remove(x); x["status"] = status; hits.Add((s, x)); }
        foreach (var (s, x) in hits) await Send(s, Msg("revocation", new JsonObject { ["subscription"] = x }, x));
        Log($"revoked {hits.Count} {type} subscription(s) ({status})");
        return new(200, new JsonObject { ["revoked"] = hits.Count });
    }

    public override void Command(string line)
    {
        var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        Resp r = p[0] switch
        {
            "inject" when p.Length == 3 => Inject(new JsonObject { ["subscription"] = new JsonObject { ["type"] = p[1] }, ["event"] = JsonNode.Parse(p[2]) }, null).Result,
            "reconnect" => Reconnect(p.Length > 1 ? p[1] : null).Result,
            "revoke" when p.Length > 1 => Revoke(p[1], "authorization_revoked").Result,
            _ => null
        };
        if (r == null) Log("commands: inject TYPE {event json} | reconnect [SESSION] | revoke TYPE");
        else Log(r.Body?.ToJsonString(Service.Jo) ?? "");
    }
}
