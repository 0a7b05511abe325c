// Stand-in of the Discord desktop client's local RPC/IPC socket (not Discord's code): a Unix socket
// at $XDG_RUNTIME_DIR/discord-ipc-N speaking frames of int32 LE opcode, int32 LE length, UTF-8 JSON.
// Handshake -> READY, SET_ACTIVITY recorded and echoed, CLOSE.
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

sealed class Discord : Service
{
    public override string Tag => "discord";
    const int Handshake = 0, Frame = 1, CloseOp = 2, Pong = 4;

    sealed class Conn { public int N; public string ClientId; public long Pid; }

    string path, requiredId, user;
    Socket listener;
    int count;

    public override Task Start(Opts o, CancellationToken ct)
    {
        var dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
        path = o.Get("--path", Path.Combine(dir, "discord-ipc-" + o.Int("--index", 0)));
        requiredId = o.Get("--client-id", null);
        user = o.Get("--user", "stub-user");
        if (File.Exists(path))
        {
            using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { probe.Connect(new UnixDomainSocketEndPoint(path)); throw new IOException(path + " is in use by a running server"); }
            catch (SocketException) { File.Delete(path); }   // left over from a dead server
        }
        listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(8);
        Log($"listening on unix:{path}");
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                Socket c;
                try { c = await listener.AcceptAsync(ct); } catch { break; }
                _ = Task.Run(() => Serve(c));
            }
        });
        return Task.CompletedTask;
    }

    public override void Stop() { try { listener?.Dispose(); File.Delete(path); } catch { } }

    static async Task Write(Stream s, int op, JsonNode body)
    {
        var b = Encoding.UTF8.GetBytes(body.ToJsonString(Service.Jo));
        var f = new byte[8 + b.Length];
        BitConverter.TryWriteBytes(f.AsSpan(0), op);
        BitConverter.TryWriteBytes(f.AsSpan(4), b.Length);
        b.CopyTo(f, 8);
        await s.WriteAsync(f);
    }

    async Task Serve(Socket sock)
    {
        var c = new Conn { N = Interlocked.Increment(ref count) };
        using var s = new NetworkStream(sock, true);
        Log($"#{c.N} connected");
        var head = new byte[8];
        async Task Bye(int code, string msg) { Log($"#{c.N} closing: {code} {msg}"); await Write(s, CloseOp, new JsonObject { ["code"] = code, ["message"] = msg }); }
        try
        {
            while (true)
            {
                await s.ReadExactlyAsync(head);
                int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
                if (len < 0 || len > 1 << 20) { await Bye(4005, "frame too large"); break; }
                var body = new byte[len];
                await s.ReadExactlyAsync(body);
                var text = Encoding.UTF8.GetString(body);
                JsonNode msg = null;
                try { msg = JsonNode.Parse(text); } catch { }
                Log($"#{c.N} < op {op} {text}");
                if (op == Handshake)
                {
                    if (c.ClientId != null) { await Bye(4000, "already handshaken"); break; }
                    if (Num(msg, "v") != 1) { await Bye(4004, "Invalid Version: " + msg?["v"]?.ToJsonString(Service.Jo)); break; }
                    var id = Str(msg, "client_id") ?? msg?["client_id"]?.ToJsonString(Service.Jo);
                    // Without --client-id any non-empty id is accepted in this stub, while Discord
                    // refuses an id that is not a registered application.
                    if (string.IsNullOrEmpty(id) || requiredId != null && id != requiredId) { await Bye(4000, "Invalid Client ID"); break; }
                    c.ClientId = id;
                    // The READY user is always the fixed id 100000000000000001 with the --user
                    // name, unlike Discord, which reports the signed-in account.
                    await Write(s, Frame, new JsonObject
                    {
                        ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                        ["data"] = new JsonObject
                        {
                            ["v"] = 1,
                            ["config"] = new JsonObject { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                            ["user"] = new JsonObject { ["id"] = "100000000000000001", ["username"] = user, ["discriminator"] = "0", ["global_name"] = user, ["avatar"] = null, ["bot"] = false, ["flags"] = 0, ["premium_type"] = 0 },
                        }
                    });
                    Log($"#{c.N} READY sent (client_id {id})");
                }
                else if (op == Frame)
                {
                    if (c.ClientId == null) { await Bye(4000, "handshake first"); break; }
                    var cmd = Str(msg, "cmd");
                    var nonce = msg?["nonce"]?.DeepClone();
                    JsonObject Error(string why) => new() { ["cmd"] = cmd, ["evt"] = "ERROR", ["nonce"] = nonce, ["data"] = new JsonObject { ["code"] = 4000, ["message"] = why } };
                    // Every command but SET_ACTIVITY gets an ERROR reply in this stub, whereas
                    // Discord's RPC also serves other commands such as AUTHORIZE and SUBSCRIBE.
                    if (cmd != "SET_ACTIVITY") { await Write(s, Frame, Error($"Unknown command: {cmd}")); continue; }
                    var args = msg["args"] as JsonObject;
                    var act = args?["activity"] as JsonObject;
                    string bad = Num(args, "pid") == null ? "args.pid is required" : null;
                    foreach (var f in new[] { "details", "state" })
                        if (bad == null && act?[f] != null && (Str(act, f)?.Length ?? 0) is var n && (n < 2 || n > 128))
                            bad = $"activity.{f} must be 2 to 128 characters long";
                    if (bad != null) { Log($"#{c.N} SET_ACTIVITY refused: {bad}"); await Write(s, Frame, Error(bad)); continue; }
                    c.Pid = (long)Num(args, "pid");
                    JsonObject echo = null;
                    if (act != null)
                    {
                        echo = (JsonObject)act.DeepClone();
                        // The echoed activity always carries the name VoidTuber, where Discord
                        // gives the application's own name.
                        echo["application_id"] = c.ClientId; echo["type"] = 0; echo["name"] = "VoidTuber";
                    }
                    await Write(s, Frame, new JsonObject { ["cmd"] = cmd, ["evt"] = null, ["nonce"] = nonce, ["data"] = echo });
                    Log(echo == null ? $"#{c.N} activity cleared (pid {c.Pid})"
                                     : $"#{c.N} activity (pid {c.Pid}): {Str(act, "details")} | {Str(act, "state")}");
                }
                else if (op == Pong) { }
                else if (op == CloseOp) { Log($"#{c.N} client closed"); break; }
                else { await Bye(4000, "unknown opcode " + op); break; }
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        Log($"#{c.N} disconnected");
    }
}
