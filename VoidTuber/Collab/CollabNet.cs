/*
 * Joins a collab room through a websocket relay server and, alongside it, tries to open a direct
 * UDP path to each peer using STUN discovery and hole punching. Every payload is sealed with the
 * room key from the invite. Start binds one UDP socket, starts a receive thread and a punch
 * thread, and runs the websocket loop. That loop posts everything it learns as Events into a queue
 * the caller drains with Poll. Send prefers a peer's live UDP path and otherwise falls back to
 * relayed binary frames, all written by one pump that drains a small realtime queue before each
 * bulk message. Attachments are sealed to a temp file and streamed up in chunks; downloads stream
 * straight to disk, keyed by file id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VTuber.Util;

namespace VTuber.Collab
{
    /// <summary>
    /// Links, the event queue and the send queues are shared between the websocket task, the UDP
    /// thread, the punch thread and callers. Dispose cancels the one token that every loop started
    /// by Start checks.
    /// </summary>
    public sealed class CollabNet : IDisposable
    {
        /// <summary>
        /// Random per instance, so two instances on one machine never share an id; it names this
        /// peer to the server and in every UDP datagram header.
        /// </summary>
        public readonly string MyId;
        public readonly Invite Invite;
        public readonly CollabCrypto Crypto;
        readonly string url;

        ClientWebSocket ws;
        UdpClient udp;
        public IPEndPoint PublicEndpoint { get; private set; }
        /// <summary>
        /// Raw form of MyId, copied into each datagram at offset 2 by SendUdp.
        /// </summary>
        readonly byte[] myIdBytes;

        public bool Connected => ws != null && ws.State == WebSocketState.Open;

        /// <summary>
        /// One entry per known peer, keyed by hex id. Entries are added on joined and peer-join and
        /// removed on peer-leave; Deliver and OnSignal drop anything from an id not present here.
        /// </summary>
        public readonly ConcurrentDictionary<string, Link> Links = new ConcurrentDictionary<string, Link>();
        readonly ConcurrentQueue<Event> inbox = new ConcurrentQueue<Event>();
        /// <summary>
        /// Relayed message frames. Send trims this to 16 entries by dropping the oldest, so a slow
        /// socket loses old messages instead of queueing them without limit.
        /// </summary>
        readonly ConcurrentQueue<(byte[] bytes, WebSocketMessageType type)> realtime = new ConcurrentQueue<(byte[], WebSocketMessageType)>();
        /// <summary>
        /// Signalling and upload frames, sent strictly in order; each carries a completion source
        /// that SendPump settles once the frame is sent or has failed.
        /// </summary>
        readonly ConcurrentQueue<(byte[] bytes, WebSocketMessageType type, TaskCompletionSource<bool> done)> bulk =
            new ConcurrentQueue<(byte[], WebSocketMessageType, TaskCompletionSource<bool>)>();
        /// <summary>
        /// Counts wake-ups for SendPump; every enqueue releases it once.
        /// </summary>
        readonly SemaphoreSlim sendSignal = new SemaphoreSlim(0);
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// These four maps are keyed by file id and only touched under lock(downloads).
        /// </summary>
        readonly Dictionary<string, System.IO.FileStream> downloads = new Dictionary<string, System.IO.FileStream>();
        readonly Dictionary<string, string> downloadPaths = new Dictionary<string, string>();
        readonly Dictionary<string, long> downloadBytes = new Dictionary<string, long>();
        readonly Dictionary<string, long> downloadLimits = new Dictionary<string, long>();

        /// <summary>
        /// Held by UploadWork for the whole of UploadOne, so uploads run one at a time.
        /// </summary>
        readonly SemaphoreSlim uploadLock = new SemaphoreSlim(1, 1);

        // Diagnostic: VTL_COLLAB_FORCE_RELAY=1 disables the direct leg so the
        // relay path can be exercised with two instances on one PC.
        public static bool ForceRelay = Environment.GetEnvironmentVariable("VTL_COLLAB_FORCE_RELAY") == "1";

        // Public STUN servers, RFC 5389 Binding Request over our own UDP socket.
        static readonly (string host, int port)[] StunServers = {
            ("stun.l.google.com", 19302),
            ("stun.cloudflare.com", 3478)
        };

        /// <summary>
        /// Magic and Version open every UDP datagram; UdpLoop discards datagrams that don't start
        /// with them. ProbeType marks a probe in the first plaintext byte.
        /// </summary>
        const byte Magic = 0x56;   // 'V'
        const byte Version = 1;
        const byte ProbeType = 0xF0;

        public CollabNet(string serverUrl, Invite invite)
        {
            url = serverUrl;
            Invite = invite;
            Crypto = new CollabCrypto(invite.Secret);
            myIdBytes = new byte[8];
            // Eight random bytes give the 16-character hex id.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(myIdBytes);
            MyId = Invite.Hex(myIdBytes);
        }

        public bool Poll(out Event e) => inbox.TryDequeue(out e);
        void Post(Event e) => inbox.Enqueue(e);
        void Error(string why) => Post(new Event { kind = Kind.Error, text = why });

        public void Start()
        {
            // Bind the socket first so the STUN query and every probe share its
            // one ephemeral source port.
            try
            {
                // Port 0 lets the OS choose the ephemeral port that candidates later advertise.
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                // 1 MiB receive buffer.
                udp.Client.ReceiveBufferSize = 1 << 20;
                new Thread(UdpLoop) { IsBackground = true, Name = "collab udp" }.Start();
            }
            catch (Exception e) { Error("UDP: " + e.Message); }
            // Run is not awaited; its failures reach the caller only as Error and Closed events.
            Task.Run(Run);
            new Thread(PunchLoop) { IsBackground = true, Name = "collab punch" }.Start();
        }

        /// <summary>
        /// STUN runs before connecting so that PublicEndpoint is already known when the joined
        /// reply makes AddPeer send candidates.
        /// </summary>
        async Task Run()
        {
            await Task.Run(QueryStun);
            ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            try { await ws.ConnectAsync(new Uri(url), cts.Token); }
            catch (Exception e)
            {
                Error("Can't reach the collab server: " + e.Message);
                Post(new Event { kind = Kind.Closed });
                // Nothing will ever pump the bulk queue, so pending and later SendText calls must
                // fail instead of hanging.
                FailQueued();
                return;
            }
            // The pump starts only after connecting; frames queued before then simply wait in
            // bulk.
            Task.Run(SendPump);
            // A join that can't be sent means the socket is already gone; the loop below reports it.
            try { await SendText("{\"t\":\"join\",\"room\":\"" + Invite.RoomHex + "\",\"peer\":\"" + MyId + "\"}"); }
            catch (InvalidOperationException) { }

            // A 1 MiB read buffer; messages longer than that arrive in several reads and are
            // gathered in msg until EndOfMessage.
            var buf = new byte[1 << 20];
            var msg = new System.IO.MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var data = msg.ToArray();
                    // Reset, not replaced, so the stream's capacity is reused for the next
                    // message.
                    msg.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text) OnText(Encoding.UTF8.GetString(data));
                    else OnBinary(data);
                }
            }
            catch (Exception e) when (!cts.IsCancellationRequested)
            {
                Error("Connection lost: " + e.Message);
            }
            // Posted once the loop ends for any reason: close frame, error or cancellation.
            Post(new Event { kind = Kind.Closed });
        }

        public void Dispose()
        {
            // Cancel first so the loops see cancellation when their sockets are torn down, and
            // exit instead of reporting an error.
            cts.Cancel();
            FailQueued();
            try { ws?.Abort(); } catch { }
            try { udp?.Close(); } catch { }
            // Partial downloads are closed but their files are left on disk.
            lock (downloads) foreach (var f in downloads.Values) f.Dispose();
        }

        // ------------------------------------------------------------ signalling
        void OnText(string s)
        {
            // Server messages are JSON objects whose "t" field picks the case; anything else is
            // ignored.
            var m = Json.Parse(s) as Dictionary<string, object>;
            if (m == null) return;
            // Yields null for a missing key or a non-string value, so each case must cope with
            // null.
            string S(string k) => m.TryGetValue(k, out var v) ? v as string : null;
            switch (m.TryGetValue("t", out var t) ? t as string : null)
            {
                // Reply to our join: the peers already in the room, then the files the server
                // already holds.
                case "joined":
                    if (m.TryGetValue("peers", out var p) && p is List<object> peers)
                        foreach (var id in peers.OfType<string>()) AddPeer(id, announce: true);
                    Post(new Event { kind = Kind.Joined });
                    if (m.TryGetValue("files", out var f) && f is List<object> files)
                        foreach (var fv in files.OfType<Dictionary<string, object>>())
                            Post(new Event
                            {
                                kind = Kind.FileAvailable,
                                file = fv["file"] as string,
                                size = Convert.ToInt64(fv["size"])
                            });
                    break;
                case "peer-join":
                    AddPeer(S("peer"), announce: true);
                    break;
                case "peer-leave":
                    {
                        var id = S("peer");
                        // PeerLeave is posted only for a peer that was in Links, so duplicate
                        // leaves produce one event.
                        if (id != null && Links.TryRemove(id, out _))
                            Post(new Event { kind = Kind.PeerLeave, peer = id });
                        break;
                    }
                case "signal":
                    OnSignal(S("from"), S("data"));
                    break;
                case "file":
                    Post(new Event
                    {
                        kind = Kind.FileAvailable,
                        file = S("file"), peer = S("from"),
                        size = m.TryGetValue("size", out var sz) ? Convert.ToInt64(sz) : 0
                    });
                    break;
                case "stored":
                    Post(new Event { kind = Kind.FileStored, file = S("file") });
                    break;
                case "got":
                    {
                        // The server has finished sending a file: close its stream and report the
                        // path, or null if nothing usable was written.
                        var id = S("file");
                        if (id == null) break;
                        string path = null;
                        lock (downloads)
                        {
                            if (downloads.TryGetValue(id, out var fs)) { fs.Dispose(); downloads.Remove(id); }
                            downloadPaths.TryGetValue(id, out path);
                            downloadPaths.Remove(id);
                            // A peer that overruns the size we advertised gets its
                            // part discarded rather than the local disk filled up.
                            if (path != null && downloadBytes.TryGetValue(id, out var seen) &&
                                downloadLimits.TryGetValue(id, out var cap) && seen > cap)
                            {
                                try { System.IO.File.Delete(path); } catch { }
                                path = null;
                            }
                            downloadBytes.Remove(id); downloadLimits.Remove(id);
                        }
                        Post(new Event { kind = Kind.FileDownloaded, file = id, text = path });
                        break;
                    }
                case "error":
                    Error("Collab server: " + S("why"));
                    break;
            }
        }

        /// <summary>
        /// Frame type 1 is a relayed message: 8-byte sender id, then the sealed body from offset 9.
        /// Type 2 is a file chunk: 16-byte file id, then data from offset 17.
        /// </summary>
        void OnBinary(byte[] d)
        {
            if (d.Length < 2) return;
            if (d[0] == 1 && d.Length > 9)
            {
                var from = Invite.Hex(d.Skip(1).Take(8).ToArray());
                Deliver(from, d, 9, d.Length - 9, true, null);
            }
            else if (d[0] == 2 && d.Length > 17)
            {
                var fid = Invite.Hex(d.Skip(1).Take(16).ToArray());
                lock (downloads)
                    if (downloads.TryGetValue(fid, out var f))
                    {
                        // The count includes dropped bytes, so the "got" case can tell the peer
                        // overran the cap.
                        var total = (downloadBytes.TryGetValue(fid, out var c) ? c : 0) + d.Length - 17;
                        downloadBytes[fid] = total;
                        // Past the advertised size the peer is lying; drop the data.
                        if (downloadLimits.TryGetValue(fid, out var cap) && total > cap) return;
                        f.Write(d, 17, d.Length - 17);
                    }
            }
        }

        /// <summary>
        /// GetOrAdd keeps an existing link and its state, but PeerJoin is posted each time the id
        /// is seen.
        /// </summary>
        void AddPeer(string id, bool announce)
        {
            if (string.IsNullOrEmpty(id) || id == MyId) return;
            Links.GetOrAdd(id, k => new Link { id = k });
            Post(new Event { kind = Kind.PeerJoin, peer = id });
            if (announce) SendCandidates(id);
        }

        // ------------------------------------------------------ STUN + discovery
        // Ask each known STUN server until one answers.
        void QueryStun()
        {
            // Without a UDP socket there is nothing to map.
            if (udp == null) return;
            foreach (var (host, port) in StunServers)
            {
                try
                {
                    var ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ip == null) continue;
                    // A 20-byte Binding Request with no attributes: message type in bytes 0–1,
                    // length 0, a fixed value in bytes 4–7 and a random transaction id in bytes
                    // 8–19.
                    var req = new byte[20];
                    req[1] = 0x01; req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42;
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(req, 8, 12);
                    // Remembered so OnStun can match the response to this request.
                    stunTx = req.Skip(8).Take(12).ToArray();
                    // Up to three sends 300 ms apart per server. PublicEndpoint is set by OnStun
                    // on the UDP thread, which ends the wait early.
                    for (int i = 0; i < 3 && PublicEndpoint == null; i++)
                    {
                        udp.Send(req, req.Length, new IPEndPoint(ip, port));
                        Thread.Sleep(300);
                    }
                    if (PublicEndpoint != null) return;
                }
                catch { }
            }
        }
        /// <summary>
        /// Transaction id of the latest request; it is replaced for each server tried.
        /// </summary>
        byte[] stunTx;

        void OnStun(byte[] d)
        {
            // Only a Binding success response for our own transaction is accepted.
            if (d.Length < 20 || d[0] != 0x01 || d[1] != 0x01) return;
            if (stunTx == null || !d.Skip(8).Take(12).SequenceEqual(stunTx)) return;
            int i = 20;
            while (i + 4 <= d.Length)
            {
                // Attributes follow the 20-byte header, each a 2-byte type and a 2-byte length.
                int type = (d[i] << 8) | d[i + 1], len = (d[i + 2] << 8) | d[i + 3];
                // Only attribute type 0x0020 with family byte 0x01 (IPv4) is read; others are
                // skipped.
                if (type == 0x0020 && len >= 8 && d[i + 5] == 0x01)
                {
                    // Port and address are XORed with the same four bytes written at offset 4 of
                    // the request.
                    int port = ((d[i + 6] << 8) | d[i + 7]) ^ 0x2112;
                    var ip = new byte[] { (byte)(d[i + 8] ^ 0x21), (byte)(d[i + 9] ^ 0x12), (byte)(d[i + 10] ^ 0xA4), (byte)(d[i + 11] ^ 0x42) };
                    PublicEndpoint = new IPEndPoint(new IPAddress(ip), port);
                    return;
                }
                // Values are padded to 4 bytes: a length of 5 advances i by 4 + 8 = 12.
                i += 4 + ((len + 3) & ~3);
            }
        }

        // The STUN-mapped endpoint plus every local IPv4 address on our UDP port;
        // the peer probes them all and whichever answers wins.
        IEnumerable<IPEndPoint> MyCandidates()
        {
            // Every candidate advertises the one port the UDP socket is bound to.
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            if (PublicEndpoint != null) yield return PublicEndpoint;
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    yield return new IPEndPoint(ua.Address, port);
                }
            }
        }

        // Candidates travel over the already-authenticated websocket, sealed with
        // the room key — the server never sees an address.
        void SendCandidates(string to)
        {
            if (udp == null) return;
            // Each IPv4 endpoint becomes "address:port", joined with commas.
            var bundle = string.Join(",", MyCandidates().Select(e => e.ToString()));
            var sealedCandidates = Crypto.Seal(Encoding.UTF8.GetBytes(bundle));
            SendText("{\"t\":\"signal\",\"to\":\"" + to + "\",\"data\":\"" + Convert.ToBase64String(sealedCandidates) + "\"}");
        }

        /// <summary>
        /// Handles a peer's sealed candidate list; it is ignored if the sender is unknown, the
        /// base64 is invalid or Open rejects it.
        /// </summary>
        void OnSignal(string from, string data)
        {
            if (from == null || data == null || !Links.TryGetValue(from, out var link)) return;
            byte[] raw;
            try { raw = Convert.FromBase64String(data); }
            catch { return; }
            var body = Crypto.Open(raw, 0, raw.Length);
            if (body == null) return;
            var cands = new List<IPEndPoint>();
            foreach (var part in Encoding.UTF8.GetString(body).Split(','))
            {
                // The last colon splits address from port; entries that fail to parse or have a
                // port outside 1–65535 are skipped.
                int colon = part.LastIndexOf(':');
                if (colon <= 0) continue;
                if (!IPAddress.TryParse(part.Substring(0, colon), out var ip)) continue;
                if (!int.TryParse(part.Substring(colon + 1), out int port) || port <= 0 || port > 65535) continue;
                cands.Add(new IPEndPoint(ip, port));
            }
            // At most 8 candidates are kept, bounding how many probes each punch round sends.
            link.candidates = cands.Take(8).ToArray();
            // Punch back only if we don't already have a path.
            link.punchUntil = DateTime.UtcNow.Ticks + TimeSpan.TicksPerSecond * 20;
            if (!link.Direct) SendCandidates(from);
        }

        /// <summary>
        /// Links with a live direct path get one probe per round to keep the path alive. Others are
        /// probed on all candidates during their window, and a window that closed more than 30 s
        /// ago is reopened for 10 s.
        /// </summary>
        void PunchLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                var now = DateTime.UtcNow.Ticks;
                foreach (var link in Links.Values)
                {
                    if (ForceRelay) continue;
                    if (link.Direct)
                    {
                        // Keep the NAT mapping open.
                        SendProbe(link.direct, link.id, false);
                        continue;
                    }
                    if (now < link.punchUntil)
                        foreach (var c in link.candidates)
                            SendProbe(c, link.id, false);
                    else if (link.candidates.Length != 0 && now - link.punchUntil > TimeSpan.TicksPerSecond * 30)
                        link.punchUntil = now + TimeSpan.TicksPerSecond * 10;
                }
                // Rounds run every 250 ms while any link is punching and every 2 s otherwise; that
                // 2 s keepalive stays inside the 6 s freshness window of Link.Direct.
                Thread.Sleep(Links.Values.Any(l => !l.Direct && DateTime.UtcNow.Ticks < l.punchUntil) ? 250 : 2000);
            }
        }

        /// <summary>
        /// Plaintext of 18 bytes: ProbeType, the target's 8-byte id, the send time in ticks, and an
        /// ack flag. The reply echoes the ticks back so the sender can measure the round trip.
        /// </summary>
        void SendProbe(IPEndPoint ep, string to, bool ack)
        {
            var p = new byte[1 + 8 + 8 + 1];
            p[0] = ProbeType;
            Buffer.BlockCopy(HexBytes(to), 0, p, 1, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(DateTime.UtcNow.Ticks), 0, p, 9, 8);
            p[17] = (byte)(ack ? 1 : 0);
            SendUdp(ep, p);
        }

        /// <summary>
        /// Datagram layout: Magic, Version, our 8-byte id, then the sealed body. Send errors are
        /// swallowed.
        /// </summary>
        void SendUdp(IPEndPoint ep, byte[] plain)
        {
            if (udp == null) return;
            var body = Crypto.Seal(plain);
            var datagram = new byte[2 + 8 + body.Length];
            datagram[0] = Magic; datagram[1] = Version;
            Buffer.BlockCopy(myIdBytes, 0, datagram, 2, 8);
            Buffer.BlockCopy(body, 0, datagram, 10, body.Length);
            try { udp.Send(datagram, datagram.Length, ep); } catch { }
        }

        /// <summary>
        /// Receive overwrites any with the sender's address each time.
        /// </summary>
        void UdpLoop()
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (!cts.IsCancellationRequested)
            {
                byte[] d;
                // A SocketException (for example, a previous send to a closed port) only ends the
                // loop once cancellation has been requested.
                try { d = udp.Receive(ref any); }
                catch (SocketException) { if (cts.IsCancellationRequested) break; continue; }
                catch (ObjectDisposedException) { break; }
                // STUN replies are unsealed and are told apart by their first two bytes.
                if (d.Length >= 20 && d[0] == 0x01 && d[1] == 0x01) { OnStun(d); continue; }
                if (d.Length < 58 || d[0] != Magic || d[1] != Version) continue;
                var from = Invite.Hex(d.Skip(2).Take(8).ToArray());
                // Copied because any is overwritten by the next Receive.
                Deliver(from, d, 10, d.Length - 10, false, new IPEndPoint(any.Address, any.Port));
            }
        }

        /// <summary>
        /// Only relayed frames (remote null) and UDP datagrams reach here. A direct datagram that
        /// opens correctly refreshes lastUdp and takes its real source as the direct path, which
        /// makes Link.Direct true without any other handshake.
        /// </summary>
        void Deliver(string from, byte[] d, int off, int len, bool relayed, IPEndPoint remote)
        {
            if (!Links.TryGetValue(from, out var link)) return;
            var plain = Crypto.Open(d, off, len);
            if (plain == null || plain.Length == 0) return;
            if (!relayed)
            {
                link.lastUdp = DateTime.UtcNow.Ticks;
                if (link.direct == null || !link.direct.Equals(remote)) link.direct = remote;
            }
            if (plain[0] == ProbeType)
            {
                // Probes naming a different target id are ignored.
                if (plain.Length < 18 || Invite.Hex(plain.Skip(1).Take(8).ToArray()) != MyId) return;
                long echo = BitConverter.ToInt64(plain, 9);
                // An incoming probe is answered with an ack, sent back to the address it came
                // from.
                if (plain[17] == 0) SendProbe(remote ?? link.direct, from, true);
                else link.rttMs = (DateTime.UtcNow.Ticks - echo) / (float)TimeSpan.TicksPerMillisecond;
                return;
            }
            Post(new Event { kind = Kind.Message, peer = from, data = plain });
        }

        // --------------------------------------------------------------- sending
        public void Send(string to, byte[] plain)
        {
            var viaRelay = new List<string>();
            foreach (var l in Links.Values)
            {
                if (to != null && l.id != to) continue;
                if (l.Direct && !ForceRelay) SendUdp(l.direct, plain);
                else viaRelay.Add(l.id);
            }
            if (viaRelay.Count == 0 || !Connected) return;
            var body = Crypto.Seal(plain);
            // If every peer needs the relay, the message goes to all of them and there is more
            // than one, a single frame without a target id replaces one frame per peer.
            foreach (var id in viaRelay.Count == Links.Count && to == null && viaRelay.Count > 1
                ? new[] { (string)null } : viaRelay.ToArray())
            {
                var f = new byte[1 + 8 + body.Length];
                f[0] = 0x01;
                if (id != null) Buffer.BlockCopy(HexBytes(id), 0, f, 1, 8);
                Buffer.BlockCopy(body, 0, f, 9, body.Length);
                realtime.Enqueue((f, WebSocketMessageType.Binary));
                // Keeps at most 16 frames by discarding the oldest.
                while (realtime.Count > 16 && realtime.TryDequeue(out _)) { }
                sendSignal.Release();
            }
        }

        Task SendText(string s) => SendBulk(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);
        Task SendBinary(byte[] b) => SendBulk(b, WebSocketMessageType.Binary);
        /// <summary>
        /// Each returned task completes once the pump has sent the frame, or faults if it could not
        /// be sent.
        /// </summary>
        Task SendBulk(byte[] b, WebSocketMessageType type)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bulk.Enqueue((b, type, done));
            sendSignal.Release();
            // Once sending has failed for good, this enqueue is failed at once rather than
            // waiting.
            if (sendsFail) FailQueued();
            return done.Task;
        }

        /// <summary>
        /// The inner loop drains all realtime frames before each bulk frame, so relayed messages
        /// never wait behind a long upload. It runs until both queues are empty, then waits for the
        /// next signal.
        /// </summary>
        async Task SendPump()
        {
            while (!cts.IsCancellationRequested)
            {
                try { await sendSignal.WaitAsync(cts.Token).ConfigureAwait(false); }
                catch { break; }
                while (true)
                {
                    bool any = false;
                    while (realtime.TryDequeue(out var r)) { any = true; await Raw(r.bytes, r.type).ConfigureAwait(false); }
                    if (bulk.TryDequeue(out var x))
                    {
                        any = true;
                        // A send that didn't go out fails its task, so an upload doesn't report
                        // data that was never sent.
                        if (await Raw(x.bytes, x.type).ConfigureAwait(false)) x.done.TrySetResult(true);
                        else x.done.TrySetException(new InvalidOperationException("not sent: the collab connection is closed"));
                    }
                    if (!any) break;
                }
            }
        }

        /// <returns>false when the message could not be sent.</returns>
        async Task<bool> Raw(byte[] b, WebSocketMessageType type)
        {
            try
            {
                if (ws != null && ws.State == WebSocketState.Open)
                {
                    await ws.SendAsync(new ArraySegment<byte>(b), type, true, cts.Token).ConfigureAwait(false);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // With no pump to send them (never connected, or disposed), queued and later sends fail
        // at once instead of waiting forever.
        volatile bool sendsFail;
        /// <summary>
        /// Sets the flag before draining, so a SendBulk racing with this still sees the flag and
        /// fails its own entry.
        /// </summary>
        void FailQueued()
        {
            sendsFail = true;
            while (bulk.TryDequeue(out var x)) x.done.TrySetException(new InvalidOperationException("not sent: the collab connection is closed"));
        }

        // ------------------------------------------------------------ attachments
        public Task<string> Upload(string path, byte[] sha256, Action<float> progress)
            => Task.Run(() => UploadWork(path, sha256, progress));

        /// <summary>
        /// The wait on uploadLock is cancelled by Dispose, which faults the returned task.
        /// </summary>
        async Task<string> UploadWork(string path, byte[] sha256, Action<float> progress)
        {
            await uploadLock.WaitAsync(cts.Token).ConfigureAwait(false);
            try { return await UploadOne(path, sha256, progress).ConfigureAwait(false); }
            finally { uploadLock.Release(); }
        }

        /// <summary>
        /// Progress runs from 0 to 0.3 while sealing and from 0.3 to 1 while sending. Example:
        /// 500,000 of 1,000,000 bytes sent gives 0.3 + 0.7 × 0.5 = 0.65.
        /// </summary>
        async Task<string> UploadOne(string path, byte[] sha256, Action<float> progress)
        {
            var fid = Crypto.FileId(sha256);
            // The temp file is named after the file id, so the same content always maps to the
            // same path.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vtl-collab-" + fid);
            using (var src = System.IO.File.OpenRead(path))
            using (var dst = System.IO.File.Create(tmp))
                Crypto.SealFile(src, dst, p => progress?.Invoke(p * 0.3f));
            var size = new System.IO.FileInfo(tmp).Length;
            // "put" announces the id and sealed size before any chunk; "put-end" follows the last
            // chunk.
            await SendText($"{{\"t\":\"put\",\"file\":\"{fid}\",\"size\":{size}}}").ConfigureAwait(false);
            var head = new byte[1 + 16];
            head[0] = 0x02;
            Buffer.BlockCopy(HexBytes(fid), 0, head, 1, 16);
            using (var src = System.IO.File.OpenRead(tmp))
            {
                var buf = new byte[256 * 1024];
                long done = 0;
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    // Each chunk is the 17-byte header (type 2 and the 16-byte file id) followed
                    // by up to 256 KiB of sealed data.
                    var chunk = new byte[17 + n];
                    Buffer.BlockCopy(head, 0, chunk, 0, 17);
                    Buffer.BlockCopy(buf, 0, chunk, 17, n);
                    // Awaiting each chunk holds reading back until the frame is sent, and a failed
                    // send ends the upload with an exception.
                    await SendBinary(chunk).ConfigureAwait(false);
                    done += n;
                    progress?.Invoke(0.3f + 0.7f * done / size);
                }
            }
            await SendText("{\"t\":\"put-end\",\"file\":\"" + fid + "\"}").ConfigureAwait(false);
            try { System.IO.File.Delete(tmp); } catch { }
            return fid;
        }

        /// <summary>
        /// A second request for an id already in progress is ignored. The sealed bytes are written
        /// to sealedPath, and maxBytes caps what OnBinary writes and what the "got" case keeps.
        /// </summary>
        public void Download(string fid, string sealedPath, long maxBytes = long.MaxValue)
        {
            lock (downloads)
            {
                if (downloads.ContainsKey(fid)) return;
                downloads[fid] = System.IO.File.Create(sealedPath);
                downloadPaths[fid] = sealedPath;
                downloadBytes[fid] = 0;
                downloadLimits[fid] = maxBytes;
            }
            SendText("{\"t\":\"get\",\"file\":\"" + fid + "\"}");
        }

        /// <summary>
        /// Bytes received so far, or -1 once the download has finished or if the id is unknown.
        /// </summary>
        public long Downloaded(string fid) { lock (downloads) return downloadBytes.TryGetValue(fid, out var b) ? b : -1; }

        /// <summary>
        /// Two hex characters per byte, so a 16-character id gives 8 bytes.
        /// </summary>
        static byte[] HexBytes(string hex)
        {
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Per-peer state, read and written by the UDP, punch and websocket threads.
        /// </summary>
        public class Link
        {
            public string id;
            /// <summary>
            /// Volatile because the UDP thread sets it while the punch loop and Send read it.
            /// </summary>
            public volatile IPEndPoint direct;
            public long lastUdp, punchUntil;
            public float rttMs;
            public IPEndPoint[] candidates = new IPEndPoint[0];
            /// <summary>
            /// True only while a datagram from this peer arrived within the last 6 seconds.
            /// </summary>
            public bool Direct => direct != null && DateTime.UtcNow.Ticks - lastUdp < TimeSpan.TicksPerSecond * 6;
        }

        public enum Kind { Joined, PeerJoin, PeerLeave, Message, FileAvailable, FileStored, FileDownloaded, Error, Closed }

        /// <summary>
        /// Which fields are set depends on kind: peer for peer events and messages, data for
        /// messages, file and size for files, text for errors and the downloaded path.
        /// </summary>
        public struct Event
        {
            public Kind kind;
            public string peer, file, text;
            public byte[] data;
            public long size;
        }
    }
}
