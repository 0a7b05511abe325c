// Stand-in of OBS Studio's obs-websocket 5 server (not OBS's code): Hello/Identify with the
// challenge-salt authentication, requests over a scene and scene-item model taken from the command
// line, and events to the clients that subscribed. stdin: scene NAME | show SCENE:SOURCE | hide SCENE:SOURCE | list
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

sealed class Obs : Service
{
    public override string Tag => "obs";
    const int EvScenes = 4, EvSceneItems = 128, EvAll = 2047;

    /// <summary>
    /// Scene UUIDs are made fresh on every start of this stub, where OBS keeps them saved with the
    /// scene collection.
    /// </summary>
    sealed class Scene { public string Name, Uuid = Guid.NewGuid().ToString(); public List<Item> Items = new(); }
    sealed class Item { public int Id; public string Source; public bool Enabled = true; }
    sealed class Client { public Ws Ws; public bool Identified; public int Events; }

    readonly List<Scene> scenes = new();
    readonly List<Client> clients = new();
    readonly object gate = new();
    Scene current;
    string password;

    public override Task Start(Opts o, CancellationToken ct)
    {
        password = o.Get("--password", "");
        foreach (var part in o.Get("--scenes", "Scene:Avatar,Chat").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int c = part.IndexOf(':');
            var sc = new Scene { Name = c < 0 ? part : part[..c].Trim() };
            int id = 0;
            if (c >= 0)
                foreach (var src in part[(c + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    sc.Items.Add(new Item { Id = ++id, Source = src });
            scenes.Add(sc);
        }
        if (scenes.Count == 0) throw new ArgumentException("--scenes names no scene");
        current = scenes[0];
        int port = Http.Listen(o.Int("--port", 4455), null, OnWs, ct, "obswebsocket.json");
        Log($"listening on ws://127.0.0.1:{port} ({scenes.Count} scene(s), auth {(password.Length > 0 ? "on" : "off")}, program scene \"{current.Name}\")");
        return Task.CompletedTask;
    }

    static JsonObject Op(int op, JsonObject d) => new() { ["op"] = op, ["d"] = d };

    async Task OnWs(Req req, Ws ws)
    {
        var c = new Client { Ws = ws };
        lock (gate) clients.Add(c);
        string challenge = null, salt = null;
        var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
        if (password.Length > 0)
        {
            challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
        }
        Log("client connected");
        await ws.Send(Op(0, hello));
        bool closing = false;
        async Task Close(int code, string why) { Log($"closing {code}: {why}"); closing = true; await ws.Close(code, why); }
        while (await ws.Receive() is { } m)
        {
            if (closing) continue;
            JsonNode msg = null;
            try { if (m.text) msg = JsonNode.Parse(m.data); } catch { }
            if (msg is not JsonObject) { await Close(4002, "message could not be decoded"); continue; }
            var op = Num(msg, "op");
            var d = msg["d"] as JsonObject;
            Log("< " + msg.ToJsonString(Service.Jo));
            if (op == null || d == null) { await Close(4003, "missing op or d"); continue; }
            if (op != 1 && !c.Identified) { await Close(4007, "not identified"); continue; }
            switch ((int)op)
            {
                case 1:
                    if (c.Identified) { await Close(4008, "already identified"); break; }
                    if (Num(d, "rpcVersion") != 1) { await Close(4010, "unsupported rpcVersion"); break; }
                    if (challenge != null)
                    {
                        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
                        var want = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
                        if (Str(d, "authentication") != want) { await Close(4009, "Authentication failed."); break; }
                    }
                    c.Events = (int)(Num(d, "eventSubscriptions") ?? EvAll);
                    c.Identified = true;
                    await ws.Send(Op(2, new JsonObject { ["negotiatedRpcVersion"] = 1 }));
                    Log($"client identified (events {c.Events})");
                    break;
                case 6:
                    if (Str(d, "requestType") == null || Str(d, "requestId") == null) { await Close(4003, "requestType and requestId are required"); break; }
                    await ws.Send(Op(7, Answer(d)));
                    break;
                // Only Identify (1) and Request (6) are handled, so Reidentify (3) and
                // RequestBatch (8), which obs-websocket 5 accepts, close the connection here with
                // 4006.
                default: await Close(4006, "unknown op code " + op); break;
            }
        }
        lock (gate) clients.Remove(c);
        Log("client disconnected");
    }

    JsonObject Answer(JsonObject d)
    {
        var type = Str(d, "requestType");
        var (code, comment, data) = Do(type, d["requestData"] as JsonObject ?? new JsonObject());
        var res = new JsonObject { ["requestType"] = type, ["requestId"] = Str(d, "requestId"),
            ["requestStatus"] = new JsonObject { ["result"] = code == 100, ["code"] = code } };
        if (comment != null) res["requestStatus"]["comment"] = comment;
        if (data != null) res["responseData"] = data;
        return res;
    }

    (int, string, JsonObject) Do(string type, JsonObject a)
    {
        Scene sc = null;
        Item it = null;
        (int, string, JsonObject)? err = null;
        void NeedScene()
        {
            string name = Str(a, "sceneName"), uuid = Str(a, "sceneUuid");
            if (name == null && uuid == null) { err = (300, "Your request is missing the required field `sceneName`.", null); return; }
            sc = scenes.FirstOrDefault(s => name != null ? s.Name == name : s.Uuid == uuid);
            if (sc == null) err = (600, $"No source was found by the name of `{name ?? uuid}`.", null);
        }
        void NeedItem()
        {
            NeedScene();
            if (err != null) return;
            var id = Num(a, "sceneItemId");
            if (id == null) { err = (300, "Your request is missing the required field `sceneItemId`.", null); return; }
            it = sc.Items.FirstOrDefault(i => i.Id == id);
            if (it == null) err = (600, $"No scene items were found in scene `{sc.Name}` with the ID `{id}`.", null);
        }
        List<Action> after = new();
        (int, string, JsonObject) r;
        lock (gate)
        {
            switch (type)
            {
                case "GetSceneList":
                    // OBS lists scenes bottom-up: the last one shown in its UI comes first.
                    var list = new JsonArray();
                    for (int i = scenes.Count - 1; i >= 0; i--)
                        list.Add(new JsonObject { ["sceneIndex"] = scenes.Count - 1 - i, ["sceneName"] = scenes[i].Name, ["sceneUuid"] = scenes[i].Uuid });
                    r = (100, null, new JsonObject { ["currentProgramSceneName"] = current.Name, ["currentProgramSceneUuid"] = current.Uuid,
                        ["currentPreviewSceneName"] = null, ["currentPreviewSceneUuid"] = null, ["scenes"] = list });
                    break;
                case "SetCurrentProgramScene":
                    NeedScene();
                    r = err ?? (100, null, null);
                    if (err == null) after.Add(SetScene(sc));
                    break;
                case "GetSceneItemId":
                    NeedScene();
                    var src = Str(a, "sourceName");
                    if (err == null && src == null) err = (300, "Your request is missing the required field `sourceName`.", null);
                    var hits = err == null ? sc.Items.Where(i => i.Source == src).ToList() : null;
                    int off = (int)(Num(a, "searchOffset") ?? 0);
                    if (err == null && (off < 0 ? -off - 1 : off) >= hits.Count) err = (600, "No scene items were found in the specified scene by that name or offset.", null);
                    r = err ?? (100, null, new JsonObject { ["sceneItemId"] = hits[off < 0 ? hits.Count + off : off].Id });
                    break;
                case "GetSceneItemEnabled":
                    NeedItem();
                    r = err ?? (100, null, new JsonObject { ["sceneItemEnabled"] = it.Enabled });
                    break;
                case "SetSceneItemEnabled":
                    NeedItem();
                    bool on = false;
                    if (err == null && !(a["sceneItemEnabled"] is JsonValue v && v.TryGetValue(out on)))
                        err = (300, "Your request is missing the required field `sceneItemEnabled` (a boolean).", null);
                    else if (err == null && it.Enabled != on) after.Add(SetItem(sc, it, on));
                    r = err ?? (100, null, null);
                    break;
                // Just five request types are modelled, so any other gets 204 here, though OBS
                // serves many more, such as GetVersion or GetInputList.
                default:
                    r = (204, "Your request type is not valid.", null);
                    break;
            }
        }
        foreach (var f in after) f();
        return r;
    }

    // Both change the model under the lock and return the event send, done after the lock.
    Action SetScene(Scene sc)
    {
        if (sc == current) return () => { };
        current = sc;
        Log($"program scene -> \"{sc.Name}\"");
        return () => Emit("CurrentProgramSceneChanged", EvScenes, new JsonObject { ["sceneName"] = sc.Name, ["sceneUuid"] = sc.Uuid });
    }

    Action SetItem(Scene sc, Item it, bool on)
    {
        it.Enabled = on;
        Log($"\"{sc.Name}\" item {it.Id} \"{it.Source}\" -> {(on ? "shown" : "hidden")}");
        return () => Emit("SceneItemEnableStateChanged", EvSceneItems, new JsonObject
            { ["sceneName"] = sc.Name, ["sceneUuid"] = sc.Uuid, ["sceneItemId"] = it.Id, ["sceneItemEnabled"] = on });
    }

    void Emit(string type, int intent, JsonObject data)
    {
        List<Client> to;
        lock (gate) to = clients.Where(c => c.Identified && (c.Events & intent) != 0).ToList();
        foreach (var c in to) c.Ws.Send(Op(5, new JsonObject { ["eventType"] = type, ["eventIntent"] = intent, ["eventData"] = data.DeepClone() })).Wait();
        Log($"event {type} {data.ToJsonString(Service.Jo)} -> {to.Count} client(s)");
    }

    public override void Command(string line)
    {
        var p = line.Split(' ', 2, StringSplitOptions.TrimEntries);
        Action act = null;
        lock (gate)
        {
            if (p[0] == "scene" && p.Length == 2)
            {
                var sc = scenes.FirstOrDefault(s => s.Name == p[1]);
                if (sc == null) { Log($"no scene \"{p[1]}\""); return; }
                act = SetScene(sc);
            }
            else if ((p[0] == "show" || p[0] == "hide") && p.Length == 2 && p[1].LastIndexOf(':') is var c and > 0)
            {
                var sc = scenes.FirstOrDefault(s => s.Name == p[1][..c]);
                var it = sc?.Items.FirstOrDefault(i => i.Source == p[1][(c + 1)..]);
                if (it == null) { Log($"no item \"{p[1]}\""); return; }
                act = it.Enabled == (p[0] == "show") ? () => { } : SetItem(sc, it, p[0] == "show");
            }
            else if (p[0] == "list")
            {
                foreach (var s in scenes)
                    Log($"{(s == current ? "*" : " ")} {s.Name}: {string.Join(", ", s.Items.Select(i => $"{i.Id}:{i.Source}{(i.Enabled ? "" : " (hidden)")}"))}");
                return;
            }
            else { Log("commands: scene NAME | show SCENE:SOURCE | hide SCENE:SOURCE | list"); return; }
        }
        act();
    }
}
