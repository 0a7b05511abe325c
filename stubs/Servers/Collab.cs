// Stand-in of VoidTuber's collab relay and file store (not the real server's code), speaking the
// frames CollabNet uses over one WebSocket per peer:
//   text  {"t":"join","room","peer"} -> "joined" {peers, files}; others get "peer-join"/"peer-leave"
//         {"t":"signal","to","data"} -> to that peer as {"t":"signal","from","data"}
//         {"t":"put","file","size"} ... {"t":"put-end","file"} -> "stored" to the uploader, "file" to the others
//         {"t":"get","file"} -> binary chunks, then {"t":"got","file"};   problems -> {"t":"error","why"}
//   binary 0x01 + 8-byte target (zeros = everyone) + sealed body: relayed with the target swapped for the sender
//          0x02 + 16-byte file id + data: upload chunk, kept on disk as STORE/ROOM/FILEID
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

sealed class Collab : Service
{
    public override string Tag => "collab";

    sealed class Peer
    {
        public int N; public string Id, Room; public byte[] IdBytes; public Ws Ws; public long Relayed;
        public readonly Dictionary<string, Upload> Puts = new();
    }
    sealed class Upload { public FileStream F; public string Tmp; public long Size, Got; }

    readonly Dictionary<string, List<Peer>> rooms = new();
    readonly object gate = new();
    string store;
    long maxSize;
    int count;

    public override Task Start(Opts o, CancellationToken ct)
    {
        store = Path.GetFullPath(o.Get("--store", Path.Combine(Path.GetTempPath(), "vtl-collab-store")));
        maxSize = long.TryParse(o.Get("--max-size", null), out var m) ? m : 1L << 30;
        Directory.CreateDirectory(store);
        int port = Http.Listen(o.Int("--port", 6102), null, OnWs, ct);
        Log($"listening on ws://127.0.0.1:{port}/collab (store {store})");
        return Task.CompletedTask;
    }

    static bool IsHex(string s, int len) => s != null && (len == 0 ? s.Length is > 0 and <= 128 : s.Length == len) && s.All(Uri.IsHexDigit);
    static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexStringLower(b);
    string RoomDir(string room) => Path.Combine(store, room.ToLowerInvariant());

    JsonArray Files(string room)
    {
        var dir = RoomDir(room);
        var list = new JsonArray();
        if (Directory.Exists(dir))
            foreach (var f in new DirectoryInfo(dir).GetFiles().Where(f => IsHex(f.Name, 32)).OrderBy(f => f.Name))
                list.Add(new JsonObject { ["file"] = f.Name, ["size"] = f.Length });
        return list;
    }

    static Task SendText(Peer p, JsonObject o) => p.Ws.Send(o);
    static Task Error(Peer p, string why) => p.Ws.Send(new JsonObject { ["t"] = "error", ["why"] = why });
    List<Peer> Others(Peer p) { lock (gate) return p.Room != null && rooms.TryGetValue(p.Room, out var l) ? l.Where(x => x != p).ToList() : new(); }

    async Task OnWs(Req req, Ws ws)
    {
        var p = new Peer { N = Interlocked.Increment(ref count), Ws = ws };
        Log($"#{p.N} connected ({req.Path})");
        while (await ws.Receive() is { } m)
        {
            try
            {
                if (m.text) await OnText(p, JsonNode.Parse(m.data) as JsonObject);
                else await OnBinary(p, m.data);
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
            { await Error(p, "bad message: " + e.Message); }
        }
        foreach (var u in p.Puts.Values) { u.F.Dispose(); File.Delete(u.Tmp); }
        if (p.Room != null)
        {
            lock (gate) { rooms[p.Room].Remove(p); if (rooms[p.Room].Count == 0) rooms.Remove(p.Room); }
            foreach (var o in Others(p)) await SendText(o, new JsonObject { ["t"] = "peer-leave", ["peer"] = p.Id });
            Log($"#{p.N} {p.Id} left room {p.Room}");
        }
        else Log($"#{p.N} disconnected");
    }

    async Task OnText(Peer p, JsonObject m)
    {
        var t = Str(m, "t");
        Log($"#{p.N} < {m?.ToJsonString(Service.Jo)}");
        if (t != "join" && p.Room == null) { await Error(p, "join a room first"); return; }
        var file = Str(m, "file");
        switch (t)
        {
            case "join":
                {
                    string room = Str(m, "room")?.ToLowerInvariant(), id = Str(m, "peer")?.ToLowerInvariant();
                    if (p.Room != null) { await Error(p, "already in a room"); return; }
                    if (!IsHex(room, 0) || !IsHex(id, 16)) { await Error(p, "join needs a hex room and a 16-digit hex peer id"); return; }
                    List<Peer> others;
                    lock (gate)
                    {
                        if (!rooms.TryGetValue(room, out var l)) rooms[room] = l = new();
                        if (l.Any(x => x.Id == id)) others = null;
                        else { others = l.ToList(); l.Add(p); p.Room = room; p.Id = id; p.IdBytes = Convert.FromHexString(id); }
                    }
                    if (others == null) { await Error(p, "that peer id is already in the room"); return; }
                    await SendText(p, new JsonObject { ["t"] = "joined", ["room"] = room, ["peer"] = id,
                        ["peers"] = new JsonArray(others.Select(x => (JsonNode)x.Id).ToArray()), ["files"] = Files(room) });
                    foreach (var o in others) await SendText(o, new JsonObject { ["t"] = "peer-join", ["peer"] = id });
                    Log($"#{p.N} {id} joined room {room} ({others.Count} other peer(s))");
                    break;
                }
            case "signal":
                {
                    var to = Others(p).FirstOrDefault(x => x.Id == Str(m, "to")?.ToLowerInvariant());
                    if (to == null) { await Error(p, "no such peer: " + Str(m, "to")); return; }
                    await SendText(to, new JsonObject { ["t"] = "signal", ["from"] = p.Id, ["data"] = Str(m, "data") });
                    break;
                }
            case "put":
                {
                    var size = Num(m, "size");
                    if (!IsHex(file, 32) || size is not >= 0) { await Error(p, "put needs a 32-digit hex file id and a size"); return; }
                    if (size > maxSize) { await Error(p, $"{file}: {size} bytes is over the store's limit of {maxSize}"); return; }
                    file = file.ToLowerInvariant();
                    if (p.Puts.Remove(file, out var prev)) { prev.F.Dispose(); File.Delete(prev.Tmp); }
                    Directory.CreateDirectory(RoomDir(p.Room));
                    var tmp = Path.Combine(RoomDir(p.Room), $"{file}.{p.Id}.part");
                    p.Puts[file] = new Upload { F = File.Create(tmp), Tmp = tmp, Size = (long)size };
                    break;
                }
            case "put-end":
                {
                    file = file?.ToLowerInvariant();
                    if (file == null || !p.Puts.Remove(file, out var u)) { await Error(p, "no upload under way for " + file); return; }
                    u.F.Dispose();
                    if (u.Got != u.Size) { File.Delete(u.Tmp); await Error(p, $"{file}: got {u.Got} of {u.Size} bytes, dropped"); return; }
                    File.Move(u.Tmp, Path.Combine(RoomDir(p.Room), file), true);
                    Log($"#{p.N} stored {file} ({u.Size} bytes) in room {p.Room}");
                    await SendText(p, new JsonObject { ["t"] = "stored", ["file"] = file, ["size"] = u.Size });
                    foreach (var o in Others(p)) await SendText(o, new JsonObject { ["t"] = "file", ["file"] = file, ["from"] = p.Id, ["size"] = u.Size });
                    break;
                }
            case "get":
                {
                    var path = IsHex(file, 32) ? Path.Combine(RoomDir(p.Room), file.ToLowerInvariant()) : null;
                    if (path == null || !File.Exists(path))
                    {
                        // The "got" still ends the client's pending download.
                        await Error(p, "no such file: " + file);
                        await SendText(p, new JsonObject { ["t"] = "got", ["file"] = file, ["size"] = 0, ["missing"] = true });
                        return;
                    }
                    long sent = 0;
                    using (var f = File.OpenRead(path))
                    {
                        var buf = new byte[17 + 256 * 1024];
                        buf[0] = 2;
                        Convert.FromHexString(file).CopyTo(buf, 1);
                        int n;
                        while ((n = await f.ReadAsync(buf.AsMemory(17))) > 0) { await p.Ws.Send(buf[..(17 + n)], false); sent += n; }
                    }
                    await SendText(p, new JsonObject { ["t"] = "got", ["file"] = file.ToLowerInvariant(), ["size"] = sent });
                    Log($"#{p.N} sent {file} ({sent} bytes)");
                    break;
                }
            default: await Error(p, "unknown message type: " + t); break;
        }
    }

    async Task OnBinary(Peer p, byte[] d)
    {
        if (p.Room == null) { await Error(p, "join a room first"); return; }
        if (d.Length > 9 && d[0] == 1)
        {
            var target = d[1..9];
            bool all = target.All(b => b == 0);
            var to = Others(p).Where(x => all || target.AsSpan().SequenceEqual(x.IdBytes)).ToList();
            var f = (byte[])d.Clone();
            p.IdBytes.CopyTo(f, 1);
            foreach (var x in to) await x.Ws.Send(f, false);
            // Pose frames come 30 times a second: log the first few and then every 300th.
            if (++p.Relayed <= 3 || p.Relayed % 300 == 0)
                Log($"#{p.N} relay #{p.Relayed} {d.Length - 9} bytes from {p.Id} to {(all ? "everyone" : Hex(target))} ({to.Count} delivered)");
        }
        else if (d.Length > 17 && d[0] == 2)
        {
            var fid = Hex(d.AsSpan(1, 16));
            if (!p.Puts.TryGetValue(fid, out var u)) { await Error(p, "chunk for " + fid + " without a put"); return; }
            u.Got += d.Length - 17;
            if (u.Got > u.Size)
            {
                p.Puts.Remove(fid); u.F.Dispose(); File.Delete(u.Tmp);
                await Error(p, $"{fid}: more data than the {u.Size} bytes announced, dropped");
                return;
            }
            await u.F.WriteAsync(d.AsMemory(17));
        }
        else await Error(p, $"bad binary frame (type {d[0]}, {d.Length} bytes)");
    }
}
