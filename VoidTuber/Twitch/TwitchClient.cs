/*
 * Connects a Unity component to Twitch and turns its EventSub messages into TwitchEvents for
 * listeners. Login runs the OAuth device-code flow, validates the token, saves it, then starts
 * Connect. ConnectAsync validates again, opens the WebSocket and starts ReceiveLoop, which hands
 * each whole frame to HandleMessage. The welcome message triggers the Helix subscription posts,
 * and notifications go through ParseNotification into Dispatch. Update drives timed reconnects
 * with backoff and the keepalive watchdog. The shared ws field marks the current socket, so stale
 * loops and connects can tell they were replaced and back off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using VTuber.Util;

namespace VTuber.Twitch
{
    /// <summary>
    /// Twitch EventSub over WebSocket. Device-code login (no redirect server), then subscribes to
    /// redemptions, bits, follows, subs, raids and chat and feeds TwitchEvents through Dispatch() — the same
    /// entry point the mock uses, so nothing downstream knows the difference.
    /// </summary>
    public class TwitchClient : MonoBehaviour
    {
        /// <summary>
        /// Loaded in Awake, so every member that reads it needs Awake to have run first.
        /// </summary>
        public TwitchConfig config;

        /// <summary>The client ID to use: your own app's if one is configured, otherwise the shared default.</summary>
        public string ClientId => !string.IsNullOrWhiteSpace(config.clientId) ? config.clientId.Trim() : "YOUR_TWITCH_CLIENT_ID";
        /// <summary>
        /// The stored secret is sent only when a client ID of your own is configured; with the
        /// shared default it is always empty, so no client_secret field is added.
        /// </summary>
        string Secret => !string.IsNullOrWhiteSpace(config.clientId) ? config.clientSecret : "";
        /// <summary>
        /// Validate splits this on spaces and compares each scope with the granted list.
        /// </summary>
        public const string Scopes =
            "channel:read:redemptions bits:read moderator:read:followers channel:read:subscriptions user:read:chat user:write:chat";

        /// <summary>
        /// Raised once for each dispatched event, and again for the command event derived from chat
        /// lines that start with "!".
        /// </summary>
        public event Action<TwitchEvent> Received;
        public bool Connected { get; private set; }
        public string Status { get; private set; } = "Not connected";
        public string DeviceCode { get; private set; }
        public string DeviceUrl { get; private set; }
        public List<string> RewardTitles { get; } = new();
        public readonly List<string> Log = new();   // recent activity, shown on the Chat tab

        const string EventSubUrl = "wss://eventsub.wss.twitch.tv/ws";
        ClientWebSocket ws;
        CancellationTokenSource cts;
        /// <summary>
        /// Intent to stay connected. Reconnect scheduling and Update's timer check it, so
        /// Disconnect stops every pending retry.
        /// </summary>
        bool wantConnected;
        /// <summary>
        /// Unscaled time at which Update retries; -1 means no retry is pending.
        /// </summary>
        float reconnectAt = -1f;
        /// <summary>
        /// Consecutive failures, used as the backoff exponent. It is reset on Connect and when a
        /// welcome finishes subscribing.
        /// </summary>
        int failures;
        /// <summary>
        /// Stamped by HandleMessage on every message, not only keepalives, so any traffic keeps the
        /// watchdog quiet.
        /// </summary>
        DateTime lastMessage;
        /// <summary>
        /// Replaced by the value in each session_welcome.
        /// </summary>
        int keepaliveSec = 10;

        // ---- testing ------------------------------------------------------
        // Point this at the mock so EventSub is exercised end-to-end without a real Twitch app.
        // Hidden from the UI — set the variable before starting Unity, e.g.:
        //   VTL_EVENTSUB_WS=ws://localhost:6101/ws  VTL_EVENTSUB_SUBS=http://localhost:6101/helix/eventsub/subscriptions
        static string MockWs => Environment.GetEnvironmentVariable("VTL_EVENTSUB_WS");
        static string MockSubs => Environment.GetEnvironmentVariable("VTL_EVENTSUB_SUBS");
        /// <summary>
        /// A set EventSub mock URL skips token checks, reward fetching and real chat sending.
        /// </summary>
        bool IsMock => !string.IsNullOrEmpty(MockWs);

        void Awake() => config = TwitchConfig.Load();

        /// <summary>
        /// In mock mode this is true even with no token.
        /// </summary>
        public bool LoggedIn => IsMock || !string.IsNullOrEmpty(config.accessToken);

        /// <summary>
        /// Resets backoff so a manual connect starts at the shortest delay.
        /// </summary>
        public void Connect()
        {
            wantConnected = true;
            failures = 0;
            _ = ConnectAsync(EventSubUrl);
        }

        /// <summary>
        /// Clearing wantConnected first keeps any socket teardown that follows from scheduling a
        /// retry.
        /// </summary>
        public void Disconnect()
        {
            wantConnected = false;
            reconnectAt = -1f;
            CloseSocket();
            Connected = false;
            Status = "Disconnected";
        }

        /// <summary>
        /// Also wipes the saved tokens and identity, so LoggedIn becomes false unless the mock is
        /// set.
        /// </summary>
        public void Logout()
        {
            Disconnect();
            config.accessToken = config.refreshToken = config.login = config.userId = "";
            config.Save();
            RewardTitles.Clear();
            Status = "Logged out";
        }

        /// <summary>
        /// Polled every frame. Unscaled time keeps the timers running when the game's time scale is
        /// paused or slowed.
        /// </summary>
        void Update()
        {
            if (wantConnected && reconnectAt > 0 && Time.unscaledTime >= reconnectAt)
            {
                reconnectAt = -1;
                _ = ConnectAsync(EventSubUrl);
            }

            // Twitch sends keepalives every few seconds; if we go well past the advertised window
            // without one, the connection is dead and we should reconnect rather than lie.
            if (Connected && (DateTime.UtcNow - lastMessage).TotalSeconds > keepaliveSec + 10)
            {
                // Fires when no message arrived for the advertised keepalive plus a 10-second
                // margin, e.g. more than 20 s with the default of 10.
                AddLog("keepalive missed — reconnecting");
                Connected = false;
                CloseSocket();
                ScheduleReconnect();
            }
        }

        /// <summary>
        /// Exponential backoff: delay = 2·2^(failures−1), with the exponent capped at 6 and the
        /// result capped at 120 s. Failure 1 gives 2 s, failure 3 gives 8 s, and failure 7 or later
        /// gives 128, which is clamped to 120 s.
        /// </summary>
        void ScheduleReconnect()
        {
            if (!wantConnected) return;
            failures++;
            var delay = Mathf.Min(120f, 2f * Mathf.Pow(2f, Mathf.Min(6, failures - 1)));
            Status = $"Reconnecting in {delay:0}s…";
            reconnectAt = Time.unscaledTime + delay;
        }

        // ====== Device-code login ============================================

        public async void Login()
        {
            // Device-code flow: ask for a code, open the verification page, then poll the token
            // endpoint until approval, error or expiry.
            if (string.IsNullOrWhiteSpace(ClientId))
            { Status = "Enter your Twitch app's Client ID first"; return; }
            config.clientId = config.clientId.Trim();
            config.Save();

            var form = new Dictionary<string, string> { ["client_id"] = ClientId, ["scopes"] = Scopes };
            var (ok, text) = await Post("https://id.twitch.tv/oauth2/device", form);
            var r = SafeParse(text);
            if (!ok) { Status = "Login failed: " + Json.Str(r, "message", text); return; }

            // device_code is kept private for polling; user_code and the URL are exposed so the UI
            // can show them.
            var device = Json.Str(r, "device_code", ""); DeviceCode = Json.Str(r, "user_code", ""); DeviceUrl = Json.Str(r, "verification_uri", "");
            // Both values fall back to defaults when absent: a 5-second poll interval and a
            // 1800-second code lifetime.
            var interval = (float)Json.Num(r, "interval", 5);
            var expires = Time.unscaledTime + (float)Json.Num(r, "expires_in", 1800);
            Status = "Approve the login in your browser";
            Application.OpenURL(DeviceUrl);

            // CancelLogin, success and failure all null DeviceCode, which ends this loop at its
            // next check.
            while (Time.unscaledTime < expires && DeviceCode != null)
            {
                await Task.Delay(TimeSpan.FromSeconds(interval));
                form = new Dictionary<string, string>
                {
                    ["client_id"] = ClientId,
                    ["scopes"] = Scopes,
                    ["device_code"] = device,
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code"
                };
                // The poll form is rebuilt every round so the secret is added only when one
                // applies.
                if (!string.IsNullOrEmpty(Secret)) form["client_secret"] = Secret;
                (ok, text) = await Post("https://id.twitch.tv/oauth2/token", form);
                r = SafeParse(text);
                // The first successful poll ends the flow whether or not Validate passes
                // afterwards; the tokens are saved only when it does.
                if (ok)
                {
                    config.accessToken = Json.Str(r, "access_token", "");
                    config.refreshToken = Json.Str(r, "refresh_token", "");
                    DeviceCode = DeviceUrl = null;
                    // Validate fills in the login and user ID that Connect and the Helix calls
                    // need.
                    if (await Validate())
                    {
                        config.Save();
                        AddLog("logged in as " + config.login);
                        Connect();
                    }
                    return;
                }
                var err = Json.Str(r, "message", "");
                // The user has not approved yet; keep polling at the same interval.
                if (err == "authorization_pending") continue;
                // The server asked for slower polling, so every later wait is 5 s longer.
                if (err == "slow_down") { interval += 5; continue; }
                Status = "Login failed: " + (err.Length > 0 ? err : text);
                DeviceCode = DeviceUrl = null;
                return;
            }
            // Reached only when the code expired while still pending.
            if (DeviceCode != null) { Status = "Login timed out"; DeviceCode = DeviceUrl = null; }
        }

        /// <summary>
        /// Only the polling loop is stopped; no request is sent to Twitch.
        /// </summary>
        public void CancelLogin() { DeviceCode = DeviceUrl = null; Status = "Login cancelled"; }

        /// <summary>
        /// On a 401 it refreshes the token and validates again. Otherwise it records login and user
        /// ID and logs any required scopes the token lacks. Success means a user ID was returned.
        /// </summary>
        async Task<bool> Validate()
        {
            using var req = UnityWebRequest.Get("https://id.twitch.tv/oauth2/validate");
            req.SetRequestHeader("Authorization", "OAuth " + config.accessToken);
            await req.SendWebRequest();
            if (req.responseCode == 401)
                return await RefreshToken() && await Validate();
            if (req.result != UnityWebRequest.Result.Success)
            { Status = "Twitch unreachable: " + req.error; return false; }
            var r = SafeParse(req.downloadHandler.text);
            config.login = Json.Str(r, "login");
            config.userId = Json.Str(r, "user_id");
            // Scopes that are missing are only logged; they do not make the check fail.
            var grantedScopes = (Json.Get(r, "scopes") as List<object>)?.ConvertAll(x => x as string) ?? new List<string>();
            var missing = new List<string>();
            foreach (var s in Scopes.Split(' ')) if (!grantedScopes.Contains(s)) missing.Add(s);
            if (missing.Count > 0) AddLog("token is missing scopes: " + string.Join(", ", missing) + " — log in again");
            return !string.IsNullOrEmpty(config.userId);
        }

        /// <summary>
        /// On a failed refresh both tokens are cleared and saved, which makes the caller stop
        /// retrying.
        /// </summary>
        async Task<bool> RefreshToken()
        {
            if (string.IsNullOrEmpty(config.refreshToken)) { Status = "Session expired — log in again"; return false; }
            var form = new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = config.refreshToken
            };
            if (!string.IsNullOrEmpty(Secret)) form["client_secret"] = Secret;
            var (ok, text) = await Post("https://id.twitch.tv/oauth2/token", form);
            var r = SafeParse(text);
            if (!ok) { Status = "Session expired — log in again"; config.accessToken = config.refreshToken = ""; config.Save(); return false; }
            config.accessToken = Json.Str(r, "access_token", "");
            // Keeps the old refresh token if the response carries no new one.
            config.refreshToken = Json.Str(r, "refresh_token", config.refreshToken);
            config.Save();
            AddLog("token refreshed");
            return true;
        }

        // ====== EventSub WebSocket ===========================================

        async Task ConnectAsync(string url)
        {
            // Real connections re-validate on every attempt, which also refreshes an expired token
            // before subscribing.
            if (!IsMock)
            {
                if (!LoggedIn) { Status = "Not logged in"; wantConnected = false; return; }
                Status = "Checking login…";
                // A failure reconnects only while an access token remains; a failed refresh has
                // cleared it.
                if (!await Validate()) { ScheduleReconnectIfTransient(); return; }
                // Disconnect while the login was being checked: the socket stays closed.
                if (!wantConnected) return;
                // The reward list loads in the background and does not hold up the socket.
                _ = FetchRewards();
            }
            else url = (url == EventSubUrl) ? MockWs : url;

            // Any earlier socket and its loop are cancelled before the new one is published in ws.
            CloseSocket();
            cts = new CancellationTokenSource();
            var sock = new ClientWebSocket();
            ws = sock;
            try
            {
                Status = "Connecting to EventSub…";
                await sock.ConnectAsync(new Uri(url), cts.Token);
            }
            catch (Exception e)
            {
                AddLog("connect failed: " + e.Message);
                // If ws moved on while connecting, a newer attempt owns reconnection, so this one
                // exits quietly.
                if (ws == sock) { ws = null; ScheduleReconnect(); }
                return;
            }
            // Nothing is subscribed yet; that waits for the session_welcome handled in
            // HandleMessage.
            _ = ReceiveLoop(sock, cts.Token);
        }

        /// <summary>
        /// Backoff continues only while a token exists; otherwise the client stops wanting a
        /// connection.
        /// </summary>
        void ScheduleReconnectIfTransient()
        {
            // Auth gone for good — only keep trying when we believe it might come back.
            if (string.IsNullOrEmpty(config.accessToken)) { wantConnected = false; return; }
            ScheduleReconnect();
        }

        /// <summary>
        /// Reads messages until cancelled, closed or failed. It reconnects only if this socket is
        /// still the current one.
        /// </summary>
        async Task ReceiveLoop(ClientWebSocket sock, CancellationToken token)
        {
            var buf = new byte[16 * 1024];
            // A frame's bytes are gathered and decoded once, so a character split between chunks
            // stays whole.
            var ms = new System.IO.MemoryStream();
            try
            {
                while (sock.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    ms.SetLength(0);
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await sock.ReceiveAsync(new ArraySegment<byte>(buf), token);
                        // Throwing on a close frame sends the close reason to the log and then
                        // into the reconnect path.
                        if (res.MessageType == WebSocketMessageType.Close)
                            throw new WebSocketException($"closed by Twitch ({(int?)res.CloseStatus} {res.CloseStatusDescription})");
                        ms.Write(buf, 0, res.Count);
                    } while (!res.EndOfMessage);

                    // The check sits after the read, so a replaced socket drops its last message
                    // instead of handling it twice.
                    if (ws != sock) return;   // a swap replaced this socket mid-loop
                    await HandleMessage(sock, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception e)
            {
                // Cancellation and replaced sockets exit without logging or reconnecting.
                if (token.IsCancellationRequested || ws != sock) return;
                AddLog("socket: " + e.Message);
            }

            // For the current socket, every way out of the loop, error or normal close, ends in a
            // backoff reconnect.
            if (ws == sock)
            {
                Connected = false;
                ws = null;
                ScheduleReconnect();
            }
        }

        /// <summary>
        /// Only messages read from the current socket reach this method. Keepalives and unknown
        /// types just refresh lastMessage.
        /// </summary>
        async Task HandleMessage(ClientWebSocket sock, string text)
        {
            lastMessage = DateTime.UtcNow;
            var m = SafeParse(text);
            var type = Json.Str(m, "metadata.message_type");

            switch (type)
            {
                case "session_welcome":
                    // Later keepalive checks in Update use this value.
                    keepaliveSec = (int)Json.Num(m, "payload.session.keepalive_timeout_seconds", 10);
                    var id = Json.Str(m, "payload.session.id");
                    // After a reconnect swap Connected is already true, so the existing
                    // subscriptions carry over and are not posted again.
                    if (!Connected)                       // not from a reconnect swap
                    {
                        Status = "Subscribing…";
                        var made = await Subscribe(id);
                        if (ws != sock) return;           // swapped out while we were awaiting
                        // Counts as connected only if at least one subscription was created or
                        // already existed.
                        Connected = made > 0;
                        failures = 0;
                        Status = Connected ? $"Connected as {(IsMock ? "mock" : config.login)} ({made} event types)" : "Connected, but no subscriptions were accepted";
                    }
                    else Status = "Connected as " + config.login;
                    break;

                case "session_reconnect":
                    // Twitch is closing this one for an operational reason; come up on the new
                    // URL before the old socket drops so we don't lose events.
                    var url = Json.Str(m, "payload.session.reconnect_url");
                    AddLog("Twitch asked us to reconnect");
                    // Not awaited, so this socket keeps reading while the new one connects.
                    _ = SwapTo(url);
                    break;

                case "revocation":
                    AddLog("subscription revoked: " + Json.Str(m, "payload.subscription.type")
                        + " (" + Json.Str(m, "payload.subscription.status") + ")");
                    break;

                case "notification":
                    var ev = ParseNotification(m);
                    if (ev != null) Dispatch(ev);
                    break;
            }
        }

        /// <summary>
        /// Opens the reconnect URL, makes it the current socket and starts its loop, then closes
        /// the old one.
        /// </summary>
        async Task SwapTo(string url)
        {
            var old = ws;
            var sock = new ClientWebSocket();
            try { await sock.ConnectAsync(new Uri(url), CancellationToken.None); }
            catch (Exception e) { AddLog("reconnect failed: " + e.Message); return; }
            // The new session's welcome re-confirms the subscriptions; once it's there we drop the old socket.
            // Twitch may have closed the old socket before this connect returned; the session lives on
            // here, so the old loop's teardown is undone.
            ws = sock;
            // Set before the welcome arrives, so HandleMessage treats that welcome as a swap and
            // skips subscribing.
            Connected = true;
            reconnectAt = -1f;
            // The old loop keeps its own token; once ws points here, it returns at its ws check
            // instead of reconnecting.
            cts = new CancellationTokenSource();
            _ = ReceiveLoop(sock, cts.Token);
            // Errors on closing the old socket are ignored, because it may already be closed.
            try { await old.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        }

        // ====== Subscribe ====================================================

        async Task<int> Subscribe(string session)
        {
            // Every condition uses the broadcaster's own ID. For follows and chat it also fills
            // the moderator or user ID, since the token belongs to the broadcaster.
            var uid = IsMock ? "12345" : config.userId;
            var subs = new (string type, string version, Dictionary<string, object> cond)[]
            {
                ("channel.channel_points_custom_reward_redemption.add", "1", C("broadcaster_user_id", uid)),
                ("channel.cheer",                                       "1", C("broadcaster_user_id", uid)),
                ("channel.follow",                                      "2", C("broadcaster_user_id", uid, "moderator_user_id", uid)),
                ("channel.subscribe",                                   "1", C("broadcaster_user_id", uid)),
                ("channel.subscription.message",                        "1", C("broadcaster_user_id", uid)),
                ("channel.subscription.gift",                           "1", C("broadcaster_user_id", uid)),
                ("channel.raid",                                        "1", C("to_broadcaster_user_id", uid)),
                ("channel.chat.message",                                "1", C("broadcaster_user_id", uid, "user_id", uid)),
            };

            int made = 0;
            foreach (var (type, version, cond) in subs)
            {
                var body = new Dictionary<string, object>
                {
                    ["type"] = type,
                    ["version"] = version,
                    ["condition"] = cond,
                    ["transport"] = new Dictionary<string, object> { ["method"] = "websocket", ["session_id"] = session }
                };
                var json = Json.Write(body);
                var (code, resp) = await Helix("POST", IsMock && !string.IsNullOrEmpty(MockSubs) ? MockSubs : "https://api.twitch.tv/helix/eventsub/subscriptions", json);
                // A 409 means the subscription already exists, so it counts as made.
                if (code >= 200 && code < 300 || code == 409) made++;
                else AddLog($"{type}: {code} {Json.Str(SafeParse(resp), "message", resp)}");
            }
            return made;
        }

        /// <summary>
        /// Turns alternating key/value arguments into a map; C("a","1","b","2") gives {a:1, b:2}. A
        /// trailing unpaired key is dropped.
        /// </summary>
        static Dictionary<string, object> C(params string[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        // ====== Notification → TwitchEvent ===================================

        public static TwitchEvent ParseNotification(object o)
        {
            // Returns null when the event body is absent or the type is not one of those
            // subscribed to, so the caller can skip it.
            var type = Json.Str(o, "payload.subscription.type");
            var e = Json.Get(o, "payload.event");
            if (e == null) return null;

            var ev = new TwitchEvent();
            // Uses the display name and falls back to the login when it is empty.
            var user = Json.Str(e, "user_name", Json.Str(e, "user_login"));
            ev["user"] = user;
            ev["login"] = Json.Str(e, "user_login");

            switch (type)
            {
                case "channel.channel_points_custom_reward_redemption.add":
                    ev.kind = "redeem";
                    ev["reward"] = Json.Str(e, "reward.title");
                    ev["reward_id"] = Json.Str(e, "reward.id");
                    ev["cost"] = Json.Str(e, "reward.cost");
                    ev["input"] = Json.Str(e, "user_input");
                    ev["message"] = ev["input"];
                    break;

                case "channel.cheer":
                    ev.kind = "bits";
                    // Anonymous cheers, and those with no user name, show "Anonymous".
                    if (Json.Bool(e, "is_anonymous") || user == "") ev["user"] = "Anonymous";
                    ev["amount"] = Json.Str(e, "bits");
                    ev["message"] = Json.Str(e, "message");
                    break;

                case "channel.follow":
                    ev.kind = "follow";
                    break;

                case "channel.subscribe":
                    // Gifted subs also arrive as subscription.gift events with a total; skipping
                    // them here avoids counting one gift twice.
                    if (Json.Bool(e, "is_gift")) return null;   // counted once, on the gift-bomb event
                    ev.kind = "sub"; ev["sub_kind"] = "new";
                    ev["tier"] = Tier(Json.Str(e, "tier"));
                    ev["amount"] = "1";
                    break;

                case "channel.subscription.message":            // resubs
                    ev.kind = "sub"; ev["sub_kind"] = "resub";
                    ev["tier"] = Tier(Json.Str(e, "tier"));
                    ev["months"] = Json.Str(e, "cumulative_months");
                    ev["amount"] = ev["months"];
                    ev["message"] = Json.Str(e, "message.text");
                    break;

                case "channel.subscription.gift":
                    ev.kind = "sub"; ev["sub_kind"] = "gift";
                    if (Json.Bool(e, "is_anonymous") || user == "") ev["user"] = "Anonymous";
                    ev["tier"] = Tier(Json.Str(e, "tier"));
                    // Gift count; defaults to one when total is missing.
                    ev["amount"] = Json.Str(e, "total", "1");
                    break;

                case "channel.raid":
                    ev.kind = "raid";
                    ev["user"] = Json.Str(e, "from_broadcaster_user_name");
                    ev["login"] = Json.Str(e, "from_broadcaster_user_login");
                    ev["amount"] = Json.Str(e, "viewers");
                    ev["viewers"] = ev["amount"];
                    break;

                case "channel.chat.message":
                    ev.kind = "chat";
                    ev["user"] = Json.Str(e, "chatter_user_name");
                    ev["login"] = Json.Str(e, "chatter_user_login");
                    ev["message"] = Json.Str(e, "message.text");
                    if (Json.Get(e, "badges") is List<object> bs)
                        foreach (var b in bs) ev.badges.Add(Json.Str(b, "set_id"));
                    // A chatter whose ID matches the broadcaster ID gets a broadcaster badge even
                    // though the badge list has none.
                    if (Json.Str(e, "chatter_user_id") == Json.Str(e, "broadcaster_user_id"))
                        ev.badges.Add("broadcaster");
                    break;

                default: return null;
            }
            return ev;
        }

        /// <summary>
        /// Maps tier codes to 1–3: "2000" gives "2", "3000" gives "3", and any other value,
        /// including empty, gives "1".
        /// </summary>
        static string Tier(string t) => t == "2000" ? "2" : t == "3000" ? "3" : "1";

        /// <summary>
        /// Logs a one-line summary and raises Received, and for chat also raises a command event.
        /// Mock and real events both enter here.
        /// </summary>
        public void Dispatch(TwitchEvent ev)
        {
            AddLog($"{ev.kind}: {ev["user"]} {(ev.kind == "redeem" ? ev["reward"] : ev.kind == "chat" ? ev["message"] : ev["amount"])}");
            Received?.Invoke(ev);

            // Derive a command event from chat that starts with "!".
            if (ev.kind == "chat")
            {
                // Leading spaces are trimmed first, so "  !hi" still counts; a lone "!" does not.
                var msg = ev["message"].Trim();
                if (msg.StartsWith("!") && msg.Length > 1)
                {
                    var cmd = new TwitchEvent { kind = "command" };
                    foreach (var kv in ev.vars) cmd.vars[kv.Key] = kv.Value;
                    foreach (var b in ev.badges) cmd.badges.Add(b);
                    // "!Dance fast now" gives command "!dance" and args "fast now". The command
                    // keeps its "!" and is lowercased; the args keep their case.
                    var parts = msg.Split(new[] { ' ' }, 2);
                    cmd["command"] = parts[0].ToLowerInvariant();
                    cmd["args"] = parts.Length > 1 ? parts[1].Trim() : "";
                    var argv = cmd["args"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first nine words become arg1–arg9; "args" still holds the whole
                    // text.
                    for (int i = 0; i < Math.Min(argv.Length, 9); i++) cmd["arg" + (i + 1)] = argv[i];
                    Received?.Invoke(cmd);
                }
            }
        }

        /// <summary>The channel's own reward titles — saves hand-typing them (and typos).</summary>
        public async Task FetchRewards()
        {
            // Needs config.userId from a successful Validate to build the query.
            if (!LoggedIn || IsMock) return;
            var (code, resp) = await Helix("GET", "https://api.twitch.tv/helix/channel_points/custom_rewards?broadcaster_id=" + config.userId, null);
            if (code != 200) { AddLog($"rewards: {code} {Json.Str(SafeParse(resp), "message", resp)}"); return; }
            RewardTitles.Clear();
            if (Json.Get(SafeParse(resp), "data") is List<object> list)
                RewardTitles.AddRange(list.Select(r => Json.Str(r, "title")).Where(t => t.Length > 0).OrderBy(t => t));
        }

        // ====== Send chat ====================================================

        /// <summary>Send a chat message as the authenticated user. Fire-and-forget. Logs on failure.</summary>
        public async void SendChat(string message)
        {
            // Blank messages are dropped silently; in mock mode the message is only logged.
            if (string.IsNullOrWhiteSpace(message)) return;
            if (IsMock) { AddLog("chat (mock): " + message); return; }
            if (!LoggedIn) { AddLog("can't send chat: not logged in"); return; }

            var body = new Dictionary<string, object>
            {
                ["broadcaster_id"] = config.userId,
                ["sender_id"] = config.userId,
                ["message"] = message.Length > 500 ? message.Substring(0, 500) : message,
            };
            var json = Json.Write(body);
            var (code, resp) = await Helix("POST", "https://api.twitch.tv/helix/chat/messages", json);
            if (code != 200)
                AddLog($"chat send failed: {code} {Json.Str(SafeParse(resp), "message", resp)}");
        }

        // ====== HTTP =========================================================

        async Task<(long code, string text)> Helix(string method, string url, string jsonBody, bool retried = false)
        {
            // Sends an authenticated Helix request. On a 401 it refreshes the token and retries
            // once, with retried stopping further rounds.
            using var req = new UnityWebRequest(url, method);
            req.downloadHandler = new DownloadHandlerBuffer();
            if (jsonBody != null)
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                req.SetRequestHeader("Content-Type", "application/json");
            }
            req.SetRequestHeader("Authorization", "Bearer " + config.accessToken);
            req.SetRequestHeader("Client-Id", IsMock ? "mock" : ClientId);
            await req.SendWebRequest();

            if (req.responseCode == 401 && !retried && !IsMock)
                return await RefreshToken() ? await Helix(method, url, jsonBody, true)
                                            : (req.responseCode, Status);

            // A failure with no body gives the transport error text instead.
            return (req.responseCode, string.IsNullOrEmpty(req.downloadHandler?.text) ? req.error : req.downloadHandler.text);
        }

        /// <summary>
        /// Form-encoded POST used for the OAuth endpoints, which carry no bearer header.
        /// </summary>
        static async Task<(bool ok, string text)> Post(string url, Dictionary<string, string> form)
        {
            using var req = UnityWebRequest.Post(url, form);
            await req.SendWebRequest();
            // A failure with no body gives its error string instead.
            return (req.result == UnityWebRequest.Result.Success,
                    string.IsNullOrEmpty(req.downloadHandler?.text) ? req.error : req.downloadHandler.text);
        }

        /// <summary>
        /// Unparseable input gives null, which the Json helpers read with their defaults.
        /// </summary>
        static object SafeParse(string s) { try { return Json.Parse(s); } catch { return null; } }

        /// <summary>
        /// Clearing ws before aborting makes any running loop see itself as replaced, so it exits
        /// without scheduling a reconnect.
        /// </summary>
        void CloseSocket()
        {
            try { cts?.Cancel(); } catch { }
            var s = ws; ws = null;
            if (s != null) { try { s.Abort(); s.Dispose(); } catch { } }
        }

        /// <summary>
        /// Keeps the newest 60 entries with local-time stamps and mirrors each to the Unity
        /// console.
        /// </summary>
        void AddLog(string s) { Log.Add(System.DateTime.Now.ToString("HH:mm:ss ") + s); if (Log.Count > 60) Log.RemoveAt(0); Debug.Log("[Twitch] " + s); }
        /// <summary>
        /// Tears down the socket and cancels its loop when the component is destroyed.
        /// </summary>
        void OnDestroy() => CloseSocket();
    }
}
