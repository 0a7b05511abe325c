/*
 * Receives OSC packets over UDP on one port and hands them to the main thread as parsed messages.
 * The constructor binds the port on every interface and starts a background thread; Loop blocks in
 * Receive, parses each datagram, descending into bundles, and enqueues one OscMessage per message.
 * Drain dequeues on the caller's thread. Dispose clears the running flag and then closes the
 * socket, so the Receive that throws as a result ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace VTuber.Tracking
{
    /// <summary>One parsed OSC message: address plus arguments (float/int/string/bool).</summary>
    public struct OscMessage
    {
        public string address;
        public object[] args;

        /// <summary>
        /// Numbers are cast, a bool gives 1 or 0, and a missing index or any other type, including
        /// strings and longs, gives 0.
        /// </summary>
        public float F(int i)
        {
            if (i >= args.Length) return 0;
            switch (args[i])
            {
                case float f: return f;
                case int n: return n;
                case double d: return (float)d;
                case bool b: return b ? 1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Null when the index is past the end or the argument is not a string.
        /// </summary>
        public string S(int i) => i < args.Length ? args[i] as string : null;
    }

    /// <summary>
    /// Minimal OSC-over-UDP receiver (OSC 1.0: 4-byte aligned strings, big-endian).
    /// One per port; a background thread parses datagrams into a queue that the main
    /// thread drains each frame. No third-party dependencies.
    /// </summary>
    public class OscReceiver : IDisposable
    {
        public int Port { get; }
        /// <summary>
        /// Incremented with Interlocked on the receive thread for each parsed message, bundled ones
        /// included.
        /// </summary>
        public long Received;

        readonly UdpClient udp;
        readonly Thread thread;
        readonly ConcurrentQueue<OscMessage> queue = new ConcurrentQueue<OscMessage>();
        volatile bool running = true;

        public OscReceiver(int port)
        {
            Port = port;
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            thread = new Thread(Loop) { IsBackground = true, Name = "osc-" + port };
            thread.Start();
        }

        void Loop()
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                try
                {
                    var data = udp.Receive(ref any);
                    Parse(data, 0, data.Length);
                }
                catch (SocketException) // port closed on shutdown
                {
                    if (!running) break;   // else keep receiving (ICMP unreachable on UDP)
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[OSC] {e.Message}");
                }
            }
        }

        /// <summary>Apply up to max queued messages. Call from the main thread.</summary>
        public void Drain(Action<OscMessage> handler, int max = 20000)
        {
            // The cap keeps a flood from stalling one frame; the rest stays queued. With 25000
            // waiting, one call handles 20000 and the next handles 5000.
            while (max-- > 0 && queue.TryDequeue(out var m))
                handler(m);
        }

        void Parse(byte[] b, int off, int len)
        {
            int end = off + len;
            // Bundle?
            if (len >= 16 && b[off] == '#')
            {
                // "#bundle" plus its terminator fills 8 bytes, and the timetag takes 8 more, hence
                // the 16-byte minimum.
                string tag = ReadString(b, ref off);
                if (tag == "#bundle")
                {
                    off += 8; // timetag
                    // Each bundle element is a 4-byte big-endian size followed by that many bytes,
                    // parsed recursively.
                    while (off + 4 <= end)
                    {
                        int n = ReadInt(b, ref off);
                        // A non-positive or overrunning size stops the bundle, but elements
                        // already parsed stay queued.
                        if (n <= 0 || off + n > end) return;
                        Parse(b, off, n);
                        off += n;
                    }
                    return;
                }
            }
            string address = ReadString(b, ref off);
            if (address == null || off >= end) return;
            string types = ReadString(b, ref off);
            // A type tag string must start with ','; otherwise the message is dropped.
            if (types == null || types.Length == 0 || types[0] != ',') return;

            var args = new System.Collections.Generic.List<object>(types.Length - 1);
            // T and F consume no bytes, and unknown tags add and consume nothing. A blob is
            // skipped without being added, so later arguments shift down one index.
            for (int i = 1; i < types.Length && off <= end; i++)
            {
                switch (types[i])
                {
                    case 'f': args.Add(ReadFloat(b, ref off)); break;
                    case 'i': args.Add(ReadInt(b, ref off)); break;
                    case 's': args.Add(ReadString(b, ref off)); break;
                    case 'd': { long l = ReadLong(b, ref off); args.Add(BitConverter.Int64BitsToDouble(l)); break; }
                    case 'h': args.Add(ReadLong(b, ref off)); break;
                    case 'T': args.Add(true); break;
                    case 'F': args.Add(false); break;
                    // The blob length is padded to 4 bytes: n = 5 skips 8.
                    case 'b': { int n = ReadInt(b, ref off); off += (n + 3) & ~3; break; }
                }
            }
            Interlocked.Increment(ref Received);
            queue.Enqueue(new OscMessage { address = address, args = args.ToArray() });
        }

        // --- primitives (advance offset, 4-byte alignment) ---

        static string ReadString(byte[] b, ref int off)
        {
            int start = off;
            while (off < b.Length && b[off] != 0) off++;
            if (off >= b.Length) return null;
            string s = Encoding.UTF8.GetString(b, start, off - start);
            // Steps past the terminator and pads to 4 bytes: "abc" ending at 3 gives off 4; "abcd"
            // ending at 4 gives off 8.
            off = (off + 4) & ~3;
            return s;
        }

        static int ReadInt(byte[] b, ref int off)
        {
            // Big-endian, as OSC sends it.
            int v = (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];
            off += 4;
            return v;
        }

        static long ReadLong(byte[] b, ref int off)
        {
            // Both halves pass through uint so the low word's sign bit does not spill into the
            // high word.
            ulong hi = (uint)ReadInt(b, ref off);
            long lo = (uint)ReadInt(b, ref off);
            return (long)((hi << 32) | (ulong)lo);
        }

        static float ReadFloat(byte[] b, ref int off)
        {
            return BitConverter.Int32BitsToSingle(ReadInt(b, ref off));
        }

        public void Dispose()
        {
            // The flag is cleared before the close, so Loop treats the resulting exception as
            // shutdown rather than retrying.
            running = false;
            try { udp.Close(); } catch { }
        }
    }
}
