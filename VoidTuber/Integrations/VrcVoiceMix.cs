/*
 * Unity's main thread only copies the inspector fields into volatile fields each frame. All pactl,
 * pw-cli and pw-link work runs on a background thread that wakes about every two seconds and
 * either calls Ensure to build and relink, or Teardown when switched off. Each Ensure pass loads
 * only the sinks that are missing, moves the recording stream only when it is not already on the
 * mix monitor, and accepts links that already exist. Shutdown waits briefly for the worker and
 * then tears everything down on the calling thread. pactl JSON and pw-cli text are read with small
 * hand-written parsers rather than a JSON library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VTuber.Integrations {
    /// <summary>
    /// Builds "VoidTuber to VRChat": a virtual mic that carries your real mic plus whatever
    /// VoidTuber is playing (the voice, sound effects, the avatar's audio), and moves VRChat's
    /// mic stream onto it.
    ///
    /// Two null sinks are loaded through pactl: the mix VRChat records from, and a music send
    /// whose volume sets the app audio level. The real mic and VoidTuber's own playback streams
    /// are linked into them with pw-link. Only our own process's streams are picked up; other
    /// applications' audio stays personal.
    ///
    /// On shutdown VRChat is moved back to the mic it was using and our modules are unloaded.
    /// </summary>
    public class VrcVoiceMix : MonoBehaviour {
        /// <summary>
        /// Requested state; Update forwards it each frame to the worker through want.
        /// </summary>
        public bool on;
        /// <summary>Music and sound effects level as it reaches VRChat, 0..1.5.</summary>
        [Range(0f, 1.5f)] public float musicVolume = 0.5f;
        public string Status { get; private set; } = "Off";

        const string Mix = "vtl_vrchat_mix", Music = "vtl_music", Send = "vtl_music_send";

        /// <summary>
        /// Written by the main thread and read by the worker. wantVolume starts at -1, so no volume
        /// is applied before the first Update.
        /// </summary>
        volatile bool want, quit;
        volatile float wantVolume = -1f;
        /// <summary>
        /// Last volume sent to pactl, or -1 to make the next Ensure set it again, e.g. after the
        /// music sink is reloaded or torn down.
        /// </summary>
        float appliedVolume = -1f;
        System.Threading.Thread worker;
        readonly int pid = Process.GetCurrentProcess().Id;
        bool built;              // we've loaded modules this session and haven't torn them down
        /// <summary>
        /// Lets the first pass while switched off run Teardown once, even if nothing was built this
        /// session.
        /// </summary>
        bool leftoversChecked;
        string vrcOriginalSource;   // the real mic, so moving VRChat onto the mix can be undone
        string lastDiag;

        void Start() {
            if (!Native.Platform.HasPipeWire) {
                // The pactl route below is PipeWire-specific.
                Status = "Not available on Windows yet.";
                // Because quit is set and no worker exists, Shutdown later returns at once and
                // Teardown is never attempted.
                quit = true;
                return;
            }
            worker = new System.Threading.Thread(Loop) { IsBackground = true, Name = "VrcVoiceMix" };
            worker.Start();
        }

        void Update() { want = on; wantVolume = musicVolume; }
        void OnApplicationQuit() { Shutdown(); }
        void OnDestroy() { Shutdown(); }

        void Shutdown() {
            // OnApplicationQuit and OnDestroy both call this; the quit flag makes the second call
            // do nothing.
            if (quit) return;
            quit = true;
            // Gives the worker up to 1.5 s to leave its loop before Teardown runs here.
            try { worker?.Join(1500); } catch { }
            try {
                Teardown();
            } catch (Exception e) {
                Debug.LogWarning("[VoiceMix] teardown: " + e.Message);
            }
        }

        void Loop() {
            Thread.Sleep(500);
            while (!quit) {
                try {
                    if (want) Ensure();
                    else {
                        if (built || !leftoversChecked) {
                            // A previous run may have left our sinks loaded.
                            leftoversChecked = true;
                            Teardown();
                            Status = "Off";
                        }
                    }
                } catch (Exception e) { Status = "Error: " + e.Message; }
                // Sleeps about 2 s in 100 ms steps, so quit is noticed within about 100 ms.
                for (int i = 0; i < 20 && !quit; i++) Thread.Sleep(100);
            }
        }

        void Ensure() {
            var ours = OurModules();
            // Matches the argument string from pactl's short module list, so sinks left loaded
            // from an earlier pass are reused rather than loaded twice.
            if (!ours.Any(m => m.args.Contains("sink_name=" + Mix)))
                Pactl($"load-module module-null-sink sink_name={Mix} \"sink_properties=device.description='VoidTuber to VRChat (voice + music)'\"");
            if (!ours.Any(m => m.args.Contains("sink_name=" + Music))) {
                // monitor.channel-volumes=true makes this sink's volume apply to its monitor
                // output, which is what feeds the mix.
                Pactl($"load-module module-null-sink sink_name={Music} \"sink_properties=device.description='VoidTuber music send' monitor.channel-volumes=true\"");
                appliedVolume = -1f;
            }
            built = true;

            // Put VRChat's mic stream on the mix, remembering the real mic it was on.
            var vrc = SourceOutputs().FirstOrDefault(s => s.app == "VRChat.exe");
            var sources = Sources();
            var mixSource = sources.FirstOrDefault(s => s.name == Mix + ".monitor");
            if (vrc != null && mixSource != null && vrc.source != mixSource.index) {
                var current = sources.FirstOrDefault(s => s.index == vrc.source);
                // Remembered only if it is not one of the vtl_ sinks, so a stream already on a mix
                // is never recorded as the mic to return to.
                if (current != null && !current.name.StartsWith("vtl_")) vrcOriginalSource = current.name;
                Pactl($"move-source-output {vrc.index} {Mix}.monitor");
                Debug.Log($"[VoiceMix] VRChat mic stream {vrc.index} moved from {vrcOriginalSource} to {Mix}.monitor");
            }

            // Falls back to the system default source when the original mic is unknown; the next
            // line filters out vtl_ names so the mix never feeds itself.
            string micName = vrcOriginalSource ?? Pactl("get-default-source").Trim();
            var mic = sources.FirstOrDefault(s => s.name == micName && !s.name.StartsWith("vtl_"));
            var ports = Ports();
            var sinks = Sinks();
            // -2 matches no parsed port node, so a missing sink produces empty port lists and
            // LinkChannels does nothing.
            int mixNode = sinks.FirstOrDefault(s => s.name == Mix)?.nodeId ?? -2;
            int musicNode = sinks.FirstOrDefault(s => s.name == Music)?.nodeId ?? -2;

            var mixIn = ports.Where(p => p.node == mixNode && !p.dirOut).ToList();
            if (mic != null)
                LinkChannels(ports.Where(p => p.node == mic.nodeId && p.dirOut && !p.monitor).ToList(), mixIn);

            // VoidTuber's own playback, but only ever ours: other apps' streams stay personal.
            var mine = SinkInputs().Where(s => s.pid == pid).ToList();
            // Only the first stream is kept here, and it is used just for the status text and the
            // diagnostic line.
            var music = mine.FirstOrDefault();
            var musicIn = ports.Where(p => p.node == musicNode && !p.dirOut).ToList();
            foreach (var m in mine) LinkChannels(ports.Where(p => p.node == m.nodeId && p.dirOut).ToList(), musicIn);
            // The music sink's output ports feed the mix, so app audio reaches the recording after
            // the send volume is applied.
            LinkChannels(ports.Where(p => p.node == musicNode && p.dirOut).ToList(), mixIn);

            string diag = $"ports {ports.Count}, mix in {mixIn.Count}, music in {musicIn.Count}, mic {(mic == null ? "none" : mic.name + " node " + mic.nodeId + " outs " + ports.Count(p => p.node == mic.nodeId && p.dirOut))}, app {(music == null ? "none" : "node " + music.nodeId + " outs " + ports.Count(p => p.node == music.nodeId && p.dirOut))}";
            // Logs only when the summary changes, so a poll every 2 s does not flood the log.
            if (diag != lastDiag) { lastDiag = diag; Debug.Log("[VoiceMix] " + diag); }

            float vol = wantVolume;
            if (vol >= 0f && Mathf.Abs(vol - appliedVolume) > 0.005f) {
                // pactl percentages follow a cubic curve, so taking the cube root makes the slider
                // a rough linear gain, e.g. 0.5 gives 79% and 1.5 gives 114%. Changes under 0.005
                // are skipped.
                Pactl($"set-sink-volume {Music} {Mathf.RoundToInt(Mathf.Pow(vol, 1f/3f) * 100)}%");
                appliedVolume = vol;
            }
            Status = vrc == null ? "Ready — VRChat isn't recording yet (join a world / unmute)" :
                music == null ? "VRChat hears your mic through the mix; app audio appears when something plays" :
                $"Sending your mic + app audio to VRChat (music {Mathf.RoundToInt(vol * 100)}%)";
        }

        void Teardown() {
            // Nothing to do when this session built nothing and no matching modules are loaded.
            if (!built && OurModules().Count == 0) return;
            var vrc = SourceOutputs().FirstOrDefault(s => s.app == "VRChat.exe");
            if (vrc != null) {
                // The recording stream is moved back before the sinks it records from are
                // unloaded.
                string back = vrcOriginalSource ?? Pactl("get-default-source").Trim();
                if (!string.IsNullOrEmpty(back)) Pactl($"move-source-output {vrc.index} {back}");
            }
            foreach (var m in OurModules()) Pactl("unload-module " + m.id);
            built = false;
            appliedVolume = -1f;
            Debug.Log("[VoiceMix] removed; VRChat back on " + (vrcOriginalSource ?? "the default mic"));
        }

        static void LinkChannels(List<Port> outs, List<Port> ins) {
            if (outs.Count == 0 || ins.Count == 0) return;
            foreach (var i in ins) {
                // Pairs ports by audio.channel, e.g. FL to FL and FR to FR. A single output with
                // no matching name is linked to every input, and an input with no match and no
                // single output stays unlinked.
                var o = outs.FirstOrDefault(p => p.channel == i.channel) ?? (outs.Count == 1 ? outs[0] : null);
                if (o != null) {
                    string err = Run("pw-link", $"{o.id} {i.id}", stderr: true);
                    // pw-link reports a link that already exists with "File exists" on stderr;
                    // this is expected on every pass after the first, so it is not logged.
                    if (err.Length > 0 && !err.Contains("File exists"))
                        Debug.LogWarning($"[VoiceMix] pw-link {o.id} {i.id}: {err.Trim()}");
                }
            }
        }

        static List<Module> OurModules() {
            var list = new List<Module>();
            foreach (var line in Pactl("list short modules").Split('\n')) {
                var f = line.Split('\t');
                if (f.Length < 3) continue;
                // A module counts as ours if its arguments name either sink or the send node; f[0]
                // is the id that unload-module takes.
                if (f[2].Contains("sink_name=" + Mix) || f[2].Contains("sink_name=" + Music) || f[2].Contains("node.name=" + Send))
                    list.Add(new Module { id = f[0], name = f[1], args = f[2] });
            }
            return list;
        }

        // Splits pactl's JSON list output into its top-level objects.
        static IEnumerable<string> JsonObjects(string json) {
            // Tracks brace depth outside string literals, honouring backslash escapes, and yields
            // each object whose braces return to depth 0, e.g. [{"a":{"b":1}},{"c":"}"}] yields
            // {"a":{"b":1}} and {"c":"}"}.
            int depth = 0, start = -1; bool str = false, esc = false;
            for (int i = 0; i < json.Length; i++) {
                char c = json[i];
                if (str) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') str = false; continue; }
                if (c == '"') { str = true; continue; }
                if (c == '{') { if (depth++ == 0) start = i; }
                else if (c == '}' && --depth == 0 && start >= 0) { yield return json.Substring(start, i - start + 1); start = -1; }
            }
        }
        static string J(string obj, string key) {
            // Takes the first "key": value pair anywhere in the object, nested ones included. A
            // string comes back without quotes and with its escapes as written, a number as its
            // leading integer digits, and null or a bool as null.
            var m = Regex.Match(obj, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|-?\\d+)");
            return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value) : null;
        }
        /// <summary>
        /// A missing or non-integer value becomes -1.
        /// </summary>
        static int I(string obj, string key) => int.TryParse(J(obj, key), out var v) ? v : -1;

        /// <summary>
        /// source is the index of the source the stream records from, which Ensure compares with
        /// Source.index.
        /// </summary>
        static List<Stream> SourceOutputs() => JsonObjects(Pactl("-f json list source-outputs")).Select(o => new Stream {
            index = I(o, "index"), source = I(o, "source"), app = J(o, "application.name"), nodeId = I(o, "object.id")
        }).ToList();

        static List<Stream> SinkInputs() => JsonObjects(Pactl("-f json list sink-inputs")).Select(o => new Stream {
            index = I(o, "index"), nodeId = I(o, "object.id"), pid = I(o, "application.process.id"),
            nodeName = J(o, "node.name"), app = J(o, "application.name")
        }).ToList();

        static List<Source> Sources() => JsonObjects(Pactl("-f json list sources")).Select(o => new Source {
            index = I(o, "index"), name = J(o, "name"), nodeId = I(o, "object.id")
        }).ToList();

        /// <summary>
        /// Sinks reuse the Source shape because only index, name and node id are needed.
        /// </summary>
        static List<Source> Sinks() => JsonObjects(Pactl("-f json list sinks")).Select(o => new Source {
            index = I(o, "index"), name = J(o, "name"), nodeId = I(o, "object.id")
        }).ToList();

        static List<Port> Ports() {
            var list = new List<Port>(); Port cur = null;
            // An "id N, type PipeWire:Interface:Port" line starts a new port, and the key =
            // "value" lines after it fill that port until the next header.
            foreach (var raw in Run("pw-cli", "ls Port", false).Split('\n')) {
                string l = raw.Trim();
                var m = Regex.Match(l, @"^id (\d+), type PipeWire:Interface:Port");
                if (m.Success) { cur = new Port { id = int.Parse(m.Groups[1].Value) }; list.Add(cur); continue; }
                if (cur == null) continue;
                m = Regex.Match(l, @"^([\w.]+) = ""(.*)""$");
                if (!m.Success) continue;
                string key = m.Groups[1].Value, value = m.Groups[2].Value;
                // A node.id that does not parse leaves node at 0.
                if (key == "node.id") int.TryParse(value, out cur.node);
                else if (key == "port.alias") cur.alias = value;
                else if (key == "audio.channel") cur.channel = value;
                else if (key == "port.direction") cur.dirOut = value == "out";
                else if (key == "port.monitor") cur.monitor = value == "true";
            }
            return list;
        }

        static string Pactl(string args) => Run("pactl", args);

        static string Run(string exe, string args, bool stderr = false) {
            var (code, stdout, err) = Native.ChildProcess.Run(exe, args, 3000);
            // Warns only when the code is -1 and stdout is empty; the caller still gets the
            // requested stream's text, which may be empty.
            if (code == -1 && stdout.Length == 0)
                Debug.LogWarning("[VoiceMix] " + exe + " " + args + ": " + err);
            return stderr ? err : stdout;
        }

        class Module {
            public string id, name, args;
        }
        class Stream {
            public int index;
            public string app, nodeName;
            /// <summary>
            /// -1 means pactl did not report the value.
            /// </summary>
            public int source = -1, nodeId = -1, pid = -1;
        }
        class Source {
            public int index;
            public string name;
            public int nodeId = -1;
        }
        class Port {
            public int id, node;
            public bool dirOut, monitor;
            public string alias = "", channel = "";
        }
    }
}
