// Stand-in of the outside servers VoidTuber talks to (not their code): the entry point, plus a small
// loopback HTTP/1.1 + WebSocket listener shared by the twitch, obs and collab stand-ins.
//   dotnet run --project stubs/Servers -- twitch|obs|discord|collab [options]
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        Service svc = args.Length == 0 ? null : args[0] switch
        {
            "twitch" => new Twitch(), "obs" => new Obs(), "discord" => new Discord(), "collab" => new Collab(), _ => null
        };
        if (svc == null)
        {
            Console.Error.WriteLine("usage: Servers twitch [--port N] [--keepalive S]\n" +
                "       Servers obs [--port N] [--password P] [--scenes \"Scene A:Cam,Overlay;Scene B:Game\"]\n" +
                "       Servers discord [--path SOCKET | --index N] [--client-id ID] [--user NAME]\n" +
                "       Servers collab [--port N] [--store DIR] [--max-size BYTES]");
            return 2;
        }
        var cts = new CancellationTokenSource();
        void Stop(PosixSignalContext c) { c.Cancel = true; cts.Cancel(); }
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        try { await svc.Start(new Opts(args[1..]), cts.Token); }
        catch (Exception e) { Console.Error.WriteLine($"[{svc.Tag}] can't start: {e.Message}"); return 1; }
        // Commands typed on stdin go to the server; stdin closing stops it (unless stdin is /dev/null).
        bool devNull = false;
        try { devNull = new FileInfo("/proc/self/fd/0").LinkTarget == "/dev/null"; } catch { }
        if (!devNull)
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    if (line.Trim().Length > 0) try { svc.Command(line.Trim()); } catch (Exception e) { svc.Log("command failed: " + e.Message); }
                cts.Cancel();
            }) { IsBackground = true }.Start();
        try { await Task.Delay(-1, cts.Token); } catch (OperationCanceledException) { }
        svc.Stop();
        svc.Log("stopped");
        return 0;
    }
}

sealed class Opts(string[] a)
{
    public string Get(string name, string def)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : def;
    }
    public int Int(string name, int def) => int.TryParse(Get(name, null), out var v) ? v : def;
}

abstract class Service
{
    public static readonly System.Text.Json.JsonSerializerOptions Jo = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public abstract string Tag { get; }
    public abstract Task Start(Opts o, CancellationToken ct);
    public virtual void Command(string line) => Log("unknown command: " + line);
    public virtual void Stop() { }
    public void Log(string s) => Console.WriteLine($"[{Tag}] {s}");
    protected static string Str(JsonNode n, string key)
    {
        try { return n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; } catch { return null; }
    }
    protected static double? Num(JsonNode n, string key)
    {
        try { return n?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null; } catch { return null; }
    }
    protected static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
}

sealed class Req
{
    public string Method, Path;
    public Dictionary<string, string> Query = new(), Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = [];
    public JsonNode Json() { try { return JsonNode.Parse(Body); } catch { return null; } }
    public string Q(string k) => Query.TryGetValue(k, out var v) ? v : null;
}

record Resp(int Status, JsonNode Body);

/// One WebSocket with serialised sends.
sealed class Ws(WebSocket s)
{
    readonly SemaphoreSlim gate = new(1, 1);
    public bool Open => s.State == WebSocketState.Open;
    public Task Send(JsonNode n) => Send(Encoding.UTF8.GetBytes(n.ToJsonString(Service.Jo)), true);
    public async Task Send(byte[] b, bool text)
    {
        await gate.WaitAsync();
        try { if (s.State == WebSocketState.Open) await s.SendAsync(b, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, default); }
        catch { }
        finally { gate.Release(); }
    }
    /// The next whole message, or null once the socket is closed or broken.
    public async Task<(bool text, byte[] data)?> Receive()
    {
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await s.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // Answer the peer's close so its CloseAsync completes.
                    await gate.WaitAsync();
                    try { if (s.State == WebSocketState.CloseReceived) await s.CloseOutputAsync(r.CloseStatus ?? WebSocketCloseStatus.NormalClosure, "", default); }
                    catch { }
                    finally { gate.Release(); }
                    return null;
                }
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return (r.MessageType == WebSocketMessageType.Text, ms.ToArray());
            }
        }
        catch { return null; }
    }
    /// Sends a close frame; the receive loop ends when the peer answers, or the socket is dropped after 3 s.
    public async Task Close(int code, string why)
    {
        await gate.WaitAsync();
        try { if (s.State == WebSocketState.Open || s.State == WebSocketState.CloseReceived) await s.CloseOutputAsync((WebSocketCloseStatus)code, why, default); }
        catch { }
        finally { gate.Release(); }
        _ = Task.Delay(3000).ContinueWith(_ => { if (s.State != WebSocketState.Closed) s.Abort(); });
    }
}

static class Http
{
    /// Listens on 127.0.0.1:port (0 = any free port). WebSocket upgrades go to onWs, other requests to onHttp.
    public static int Listen(int port, Func<Req, Task<Resp>> onHttp, Func<Req, Ws, Task> onWs, CancellationToken ct, params string[] protocols)
    {
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        ct.Register(() => l.Stop());
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(ct); } catch { break; }
                _ = Task.Run(() => Handle(c, onHttp, onWs, protocols));
            }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    static async Task Handle(TcpClient c, Func<Req, Task<Resp>> onHttp, Func<Req, Ws, Task> onWs, string[] protocols)
    {
        using var _ = c;
        var s = c.GetStream();
        try
        {
            Req req;
            while ((req = await Read(s)) != null)
            {
                // Only Upgrade and Sec-WebSocket-Key are checked. Connection and
                // Sec-WebSocket-Version are not, whereas RFC 6455 has a server refuse a handshake
                // whose version is not 13.
                if (onWs != null && req.Headers.TryGetValue("Upgrade", out var up) && up.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                    && req.Headers.TryGetValue("Sec-WebSocket-Key", out var key))
                {
                    var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    var proto = req.Headers.TryGetValue("Sec-WebSocket-Protocol", out var ps)
                        ? ps.Split(',').Select(p => p.Trim()).FirstOrDefault(protocols.Contains) : null;
                    await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                        $"Sec-WebSocket-Accept: {accept}\r\n" + (proto != null ? $"Sec-WebSocket-Protocol: {proto}\r\n" : "") + "\r\n"));
                    var ws = WebSocket.CreateFromStream(s, new WebSocketCreationOptions { IsServer = true, SubProtocol = proto, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                    await onWs(req, new Ws(ws));
                    return;
                }
                var r = onHttp != null ? await onHttp(req) : null;
                r ??= new Resp(404, new JsonObject { ["error"] = "Not Found", ["status"] = 404, ["message"] = "no such endpoint: " + req.Method + " " + req.Path });
                var body = r.Body == null ? [] : Encoding.UTF8.GetBytes(r.Body.ToJsonString(Service.Jo));
                var reason = r.Status switch { 200 => "OK", 202 => "Accepted", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", 409 => "Conflict", _ => "Status" };
                // Content-Type and Content-Length go on every status, 204 included. A 204 here
                // always says Content-Length: 0, although HTTP forbids a Content-Length header on
                // a 204 response.
                await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {r.Status} {reason}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n\r\n"));
                await s.WriteAsync(body);
                // The request's HTTP version is ignored. An HTTP/1.0 request without Connection:
                // close keeps the connection open here, while HTTP/1.0 closes by default.
                if (req.Headers.TryGetValue("Connection", out var cn) && cn.Equals("close", StringComparison.OrdinalIgnoreCase)) return;
            }
        }
        catch { }
    }

    static async Task<string> Line(Stream s)
    {
        var b = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one) == 0) return b.Count == 0 ? null : throw new IOException("cut");
            if (one[0] == '\n') break;
            if (one[0] != '\r') b.Add(one[0]);
            if (b.Count > 16384) throw new IOException("line too long");
        }
        return Encoding.UTF8.GetString(b.ToArray());
    }

    static async Task<Req> Read(Stream s)
    {
        var first = await Line(s);
        if (first == null) return null;
        var parts = first.Split(' ');
        if (parts.Length < 2) throw new IOException("bad request line");
        var req = new Req { Method = parts[0].ToUpperInvariant() };
        var target = parts[1];
        int q = target.IndexOf('?');
        req.Path = q < 0 ? target : target[..q];
        if (q >= 0)
            foreach (var kv in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = kv.IndexOf('=');
                req.Query[Uri.UnescapeDataString(e < 0 ? kv : kv[..e])] = e < 0 ? "" : Uri.UnescapeDataString(kv[(e + 1)..].Replace('+', ' '));
            }
        string h;
        while (!string.IsNullOrEmpty(h = await Line(s)))
        {
            int c = h.IndexOf(':');
            if (c > 0) req.Headers[h[..c].Trim()] = h[(c + 1)..].Trim();
        }
        var body = new MemoryStream();
        if (req.Headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            int n;
            while ((n = Convert.ToInt32((await Line(s)).Split(';')[0].Trim(), 16)) > 0)
            {
                var chunk = new byte[n];
                await s.ReadExactlyAsync(chunk);
                body.Write(chunk);
                await Line(s);
            }
            while (!string.IsNullOrEmpty(await Line(s))) { }
        }
        else if (req.Headers.TryGetValue("Content-Length", out var cl) && long.TryParse(cl, out var len) && len > 0)
        {
            if (len > 64 << 20) throw new IOException("body too big");
            var b = new byte[len];
            await s.ReadExactlyAsync(b);
            body.Write(b);
        }
        req.Body = body.ToArray();
        return req;
    }
}
