using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using VTuber.Graph;
using Xunit;

namespace VoidTuber.Tests
{
    /// Helpers the test classes share (`using static VoidTuber.Tests.TestTools;`).
    public static class TestTools
    {
        // ---- the program's log ----

        /// Every message the program logs while it lives.
        public sealed class LogCapture : IDisposable
        {
            readonly List<(string msg, LogType type)> lines = new List<(string, LogType)>();
            public LogCapture() => Application.logMessageReceived += On;
            void On(string msg, string stack, LogType type) { lock (lines) lines.Add((msg, type)); }
            public bool Has(string part) { lock (lines) return lines.Any(l => l.msg.Contains(part)); }
            /// The messages of these types (of every type when none is given).
            public string[] Of(params LogType[] types) { lock (lines) return lines.Where(l => types.Length == 0 || types.Contains(l.type)).Select(l => l.msg).ToArray(); }
            public void Dispose() => Application.logMessageReceived -= On;
        }

        // ---- the environment, stand-in servers and tools ----

        /// Sets environment variables for one test and puts the old values back; both in .NET and in the
        /// C environment (which native code such as libvtpw reads and Environment.SetEnvironmentVariable leaves alone).
        public sealed class Env : IDisposable
        {
            [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
            [DllImport("libc")] static extern int unsetenv(string name);
            readonly Dictionary<string, string> old = new Dictionary<string, string>();
            public Env(params (string name, string value)[] vars)
            {
                foreach (var (n, v) in vars) { old[n] = Environment.GetEnvironmentVariable(n); Set(n, v); }
            }
            static void Set(string name, string value)
            {
                Environment.SetEnvironmentVariable(name, value);
                if (value == null) unsetenv(name); else setenv(name, value, 1);
            }
            public void Dispose() { foreach (var kv in old) Set(kv.Key, kv.Value); }
        }

        /// One stand-in server (`dotnet Servers.dll NAME ...`) as a child process; its stdout lines are kept.
        public sealed class Server : IDisposable
        {
            readonly System.Diagnostics.Process p;
            readonly List<string> lines = new List<string>();
            public readonly int Port;

            public Server(params string[] args)
            {
                var psi = new System.Diagnostics.ProcessStartInfo("dotnet")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Servers.dll"));
                foreach (var a in args) psi.ArgumentList.Add(a);
                p = System.Diagnostics.Process.Start(psi);
                var first = p.StandardOutput.ReadLine() ?? "";
                Assert.Contains("listening on", first);
                var m = Regex.Match(first, @"127\.0\.0\.1:(\d+)");
                if (m.Success) Port = int.Parse(m.Groups[1].Value);
                new System.Threading.Thread(() => { string l; while ((l = p.StandardOutput.ReadLine()) != null) lock (lines) lines.Add(l); }) { IsBackground = true }.Start();
            }

            public void Command(string line) => p.StandardInput.WriteLine(line);
            public bool Saw(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }

            public void Dispose()
            {
                try { p.StandardInput.Close(); if (!p.WaitForExit(3000)) p.Kill(); } catch (InvalidOperationException) { }
                p.Dispose();
            }
        }

        /// A shell script (the #! line is added) made executable in dir: a fake tool to put on PATH.
        public static string FakeTool(string dir, string name, string script)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllText(f, "#!/bin/sh\n" + script);
            File.SetUnixFileMode(f, (UnixFileMode)Convert.ToInt32("755", 8));
            return f;
        }

        // ---- OSC over UDP ----

        static byte[] BigEndian(byte[] x) { if (BitConverter.IsLittleEndian) Array.Reverse(x); return x; }

        /// One OSC message: strings, ints and floats, big-endian and 4-byte aligned.
        public static byte[] Osc(string address, params object[] args)
        {
            var b = new List<byte>();
            void Str(string s) { b.AddRange(Encoding.UTF8.GetBytes(s)); do b.Add(0); while (b.Count % 4 != 0); }
            Str(address);
            Str("," + string.Concat(args.Select(a => a is string ? "s" : a is int ? "i" : "f")));
            foreach (var a in args)
                if (a is string s) Str(s);
                else b.AddRange(BigEndian(a is int i ? BitConverter.GetBytes(i) : BitConverter.GetBytes(Convert.ToSingle(a))));
            return b.ToArray();
        }

        /// An OSC bundle (time tag 0) of these messages.
        public static byte[] Bundle(params byte[][] messages)
        {
            var b = new List<byte>(Encoding.UTF8.GetBytes("#bundle\0"));
            b.AddRange(new byte[8]);
            foreach (var m in messages) { b.AddRange(BigEndian(BitConverter.GetBytes(m.Length))); b.AddRange(m); }
            return b.ToArray();
        }

        /// Sends the packets to a loopback UDP port.
        public static void SendUdp(int port, params byte[][] packets)
        {
            using var u = new UdpClient();
            foreach (var p in packets) u.Send(p, p.Length, "127.0.0.1", port);
        }

        // ---- files ----

        /// A mono 16-bit PCM WAV of `seconds` at `rate`; sample(i) gives sample i (silence without it).
        public static byte[] Wav(float seconds, int rate, Func<int, double> sample = null)
        {
            int n = (int)(seconds * rate);
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(sample?.Invoke(i) ?? 0));
            return m.ToArray();
        }

        /// A 48 kHz WAV of summed sine tones (Hz, amplitude) written to path.
        public static string Wav(string path, float seconds, params (float hz, float amp)[] tones)
        {
            const int rate = 48000;
            File.WriteAllBytes(path, Wav(seconds, rate, i => tones.Sum(t => t.amp * Math.Sin(2 * Math.PI * t.hz * i / rate)) * 32767));
            return path;
        }

        /// A VMD: header, bone keys (name hex from Mmd/Names.cs), morph keys, camera keys.
        public static byte[] Vmd((string hex, int frame, Quaternion rot)[] bones, (string hex, int frame, float w)[] morphs = null, (int frame, float dist, uint fov)[] cams = null)
        {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            void Name(string hex, int len) { var b = Convert.FromHexString(hex); w.Write(b); w.Write(new byte[len - b.Length]); }
            w.Write(Encoding.ASCII.GetBytes("Vocaloid Motion Data 0002")); w.Write(new byte[5]); w.Write(new byte[20]);
            w.Write(bones.Length);
            foreach (var (hex, f, q) in bones)
            { Name(hex, 15); w.Write(f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); w.Write(new byte[64]); }
            w.Write(morphs?.Length ?? 0);
            foreach (var (hex, f, wt) in morphs ?? new (string, int, float)[0]) { Name(hex, 15); w.Write(f); w.Write(wt); }
            w.Write(cams?.Length ?? 0);
            foreach (var (f, d, fov) in cams ?? new (int, float, uint)[0])
            { w.Write(f); w.Write(d); w.Write(new byte[12 + 12 + 24]); w.Write(fov); w.Write((byte)0); }
            return m.ToArray();
        }

        // ---- graphs ----

        /// Adds a node of this type with these settings (name, value, name, value ...).
        public static NodeData AddNode(this GraphData g, string type, params string[] settings)
        {
            var n = g.Add(type, 0, 0);
            for (int i = 0; i < settings.Length; i += 2) n.Set(settings[i], settings[i + 1]);
            return n;
        }

        /// Links each node's first output to the next node.
        public static void Chain(this GraphData g, params NodeData[] nodes)
        {
            for (int i = 1; i < nodes.Length; i++) g.Link(nodes[i - 1].id, 0, nodes[i].id);
        }

        // ---- avatars ----

        /// Waits until the avatar has loaded and returns it.
        public static GameObject Loaded(TestApp t)
        {
            Assert.True(TestApp.Until(() => t.App.loader.Current != null && !t.App.loader.Loading), t.App.loader.Status);
            return t.App.loader.Current;
        }

        /// Writes the avatar (the test avatar "Mika" without one) into the data folder, boots and waits for it to load.
        public static Transform LoadAvatar(TestApp t, GameObject root = null)
        {
            root ??= TestAvatar.Build("Mika");
            TestAvatar.Write(Path.Combine(t.DataFolder("avatars"), root.name + ".vtav"), root);
            t.Boot();
            return Loaded(t).transform;
        }
    }
}
