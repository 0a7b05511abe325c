/*
 * Runs the node graphs: it loads them and the saved global variables, turns app, OBS, dance,
 * avatar, Twitch, timer and hotkey events into trigger firings, and runs each chain from a trigger
 * as coroutines. Fire finds matching enabled trigger nodes, FireNode and Pulse follow links by
 * output port, and RunNode executes one node's exec and then pulses the ports it chose. Runs share
 * Globals, per-node State and LastRun, and expression hold generations, while each branch carries
 * its own Ctx of variables. Graph edits are saved one second after the last MarkDirty, and again
 * on quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VTuber.App;
using VTuber.Avatar;
using VTuber.Mmd;
using VTuber.Twitch;

namespace VTuber.Graph
{
    /// <summary>
    /// Loads the graphs, subscribes to every trigger source, and runs them.
    ///
    /// Triggers (the Twitch panel's signals, plus the app's own) start a run;
    /// each action node runs, then pulses its outputs, and so on until the
    /// chain ends. A run is a coroutine, so a node can wait without the rest
    /// of the graph waiting with it.
    /// </summary>
    public class GraphRunner : MonoBehaviour
    {
        public List<GraphData> Graphs { get; private set; } = new List<GraphData>();
        /// <summary>
        /// Case-insensitive, so {Score} and {score} name the same global; SetGlobal writes the
        /// whole map to variables.json on every change.
        /// </summary>
        public readonly Dictionary<string, string> Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Per-node scratch state.</summary>
        public readonly Dictionary<NodeData, object> State = new Dictionary<NodeData, object>();
        /// <summary>When each node last ran, for the canvas highlight.</summary>
        public readonly Dictionary<NodeData, float> LastRun = new Dictionary<NodeData, float>();
        /// <summary>The Graphs panel's log — which graph fired, what it did.</summary>
        public readonly List<string> Log = new List<string>();

        AppController app;
        static string GlobalsFile => Path.Combine(Settings.Dir, "variables.json");
        /// <summary>
        /// Graphs waiting to be saved; saveAt is when the next save is allowed, pushed back by
        /// every MarkDirty.
        /// </summary>
        readonly HashSet<GraphData> dirty = new HashSet<GraphData>();
        float saveAt;
        /// <summary>
        /// Next fire time for each timer trigger node, set the first time Update sees the node.
        /// </summary>
        readonly Dictionary<NodeData, float> timers = new Dictionary<NodeData, float>();
        /// <summary>
        /// Generation number per expression name. Each set bumps it, and a pending Release only
        /// clears the expression if the generation it captured is still current.
        /// </summary>
        readonly Dictionary<string, int> holdGen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Earliest unscaled time at which each trigger node may start another run.
        /// </summary>
        readonly Dictionary<NodeData, float> triggerCooldowns = new Dictionary<NodeData, float>();

        void Start()
        {
            app = GetComponent<AppController>();
            Graphs = GraphData.LoadAll();
            // A fresh install gets the disabled example graph, saved at once so it loads from disk
            // next time.
            if (Graphs.Count == 0) { Graphs.Add(Example()); Graphs[0].Save(); }
            try
            {
                if (File.Exists(GlobalsFile))
                    foreach (var kv in JsonUtility.FromJson<KvList>(File.ReadAllText(GlobalsFile)).items)
                        Globals[kv.k] = kv.v;
            }
            catch (Exception e) { Debug.LogWarning("[Graph] variables: " + e.Message); }

            // Twitch and OBS are tested with Unity's object truth check before subscribing, while
            // mmd and loader are subscribed without a check.
            if (app.twitch) app.twitch.Received += OnTwitch;
            if (app.obs) app.obs.SceneChanged += s => Fire("trigger.obsScene",
                new Dictionary<string, string> { ["scene"] = s });
            app.mmd.Started += d => Fire("trigger.danceStart", new Dictionary<string, string> { ["dance"] = d.title });
            app.mmd.Finished += d => Fire("trigger.danceEnd", new Dictionary<string, string> { ["dance"] = d.title });
            app.loader.Loaded += l => StartCoroutine(AfterAvatar(l));
            StartCoroutine(StartupTrigger());
            AddLog($"{Graphs.Count} graph(s) loaded from {GraphData.Dir}");
        }

        /// <summary>After a frame, so settings, rigs and services have all initialised.</summary>
        IEnumerator StartupTrigger()
        {
            // Two yields put the start trigger a couple of frames after Start, by which time other
            // components' Start methods have run.
            yield return null; yield return null;
            Fire("trigger.start", new Dictionary<string, string>());
        }

        IEnumerator AfterAvatar(AvatarLoader l)
        {
            yield return null;
            // Bumping the generations orphans every pending Release, so a hold on the new model
            // can't be cleared by an old one's timer.
            ClearExpressions();    // an expression held on the old model is gone with it
            Fire("trigger.avatar", new Dictionary<string, string>
            {
                ["avatar"] = Path.GetFileNameWithoutExtension(l.CurrentPath)
            });
        }

        void OnTwitch(TwitchEvent e)
        {
            // Copied so adding "badges" doesn't change the event's own dictionary; kinds not
            // listed below start nothing.
            var vars = new Dictionary<string, string>(e.vars);
            vars["badges"] = string.Join(",", e.badges);
            switch (e.kind)
            {
                case "redeem": Fire("trigger.redeem", vars); break;
                case "command": Fire("trigger.command", vars); break;
                case "chat": Fire("trigger.chat", vars); break;
                case "bits": Fire("trigger.bits", vars); break;
                case "follow": Fire("trigger.follow", vars); break;
                case "sub": Fire("trigger.sub", vars); break;
                case "raid": Fire("trigger.raid", vars); break;
            }
        }

        /// <summary>Start a run at every enabled trigger matching this event.</summary>
        /// <returns>How many chains were started.</returns>
        public int Fire(string triggerType, Dictionary<string, string> vars, int depth = 0)
        {
            int started = 0;
            // Snapshots of Graphs and of each node list, because a chain that never yields runs
            // entirely inside StartCoroutine and can add or remove graphs or nodes while this loop
            // is still going.
            foreach (var g in Graphs.ToList())
            {
                if (!g.enabled) continue;
                foreach (var node in g.nodes.Where(x => x.type == triggerType).ToList())
                {
                    var def = NodeLibrary.Get(node.type);
                    // Each trigger node gets a fresh Ctx, so matches never see each other's
                    // changes. The depth passed in lets a chain that fires a trigger keep counting
                    // towards the 256-node limit.
                    var ctx = new Ctx { depth = depth };
                    foreach (var kv in vars) ctx[kv.Key] = kv.Value;
                    if (def?.match != null && !def.match(node, ctx)) continue;
                    // Checked after match, so an event the trigger rejects doesn't use up its
                    // cooldown.
                    if (!TriggerCooldownOk(node)) continue;
                    FireNode(g, node, ctx);
                    started++;
                }
            }
            return started;
        }

        bool TriggerCooldownOk(NodeData node)
        {
            // Unparseable, empty or non-positive cooldowns mean no cooldown. Unscaled time keeps
            // cooldowns independent of Time.timeScale. Example: "60" lets the first !dance through
            // and drops any further one for 60 seconds.
            float secs = float.TryParse(node.Get("cooldown", ""), System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 0;
            if (secs <= 0) return true;
            if (triggerCooldowns.TryGetValue(node, out float until) && Time.unscaledTime < until)
                return false;
            triggerCooldowns[node] = Time.unscaledTime + secs;
            return true;
        }

        /// <summary>Start a run from this trigger node.</summary>
        public void FireNode(GraphData g, NodeData trigger, Ctx ctx)
        {
            LastRun[trigger] = Time.unscaledTime;
            Pulse(g, trigger, 0, ctx);
        }

        /// <summary>
        /// Fire a trigger from its own node body — builds plausible test data from
        /// the node's configuration.
        /// </summary>
        public void TestTrigger(GraphData g, NodeData trigger)
        {
            var ctx = new Ctx();
            ctx["user"]     = "TestViewer";
            ctx["login"]    = "testviewer";
            // Comma lists take their first entry, and a sub trigger set to "any" is tested as
            // "new". FireNode is called directly, so match and cooldown are skipped.
            ctx["reward"]   = trigger.Get("reward", "").Split(',')[0].Trim();
            ctx["input"]    = ctx["message"] = "test message";
            ctx["amount"]   = ctx["viewers"] = "100";
            ctx["months"]   = "3";
            ctx["tier"]     = "1";
            ctx["sub_kind"] = trigger.Get("kind", "new") == "any" ? "new" : trigger.Get("kind", "new");
            var cmd = trigger.Get("command", "").Split(',')[0].Trim();
            ctx["command"]  = cmd;
            ctx["args"]     = ctx["arg1"] = "test";
            ctx["trigger"]  = trigger.Get("name", "");
            ctx["scene"]    = trigger.Get("scene", "");
            ctx["dance"]    = trigger.Get("dance", "");
            ctx["badges"]   = "broadcaster";
            AddLog("test: " + g.name + " › " + NodeLibrary.Get(trigger.type)?.title);
            FireNode(g, trigger, ctx);
        }

        /// <summary>Run every chain hanging off one of a node's output ports.</summary>
        public void Pulse(GraphData g, NodeData from, int port, Ctx ctx)
        {
            // Null results from g.Node are dropped; several links from the same port give several
            // parallel branches.
            var targets = g.links.Where(l => l.from == from.id && l.port == port)
                                 .Select(l => g.Node(l.to)).Where(x => x != null).ToList();
            // Each branch gets its own copy, so one setting its variables can't
            // reach into the other, which is still waiting to run.
            foreach (var n in targets)
                StartCoroutine(RunNode(g, n, targets.Count > 1 ? ctx.Clone() : ctx));
        }

        IEnumerator RunNode(GraphData g, NodeData node, Ctx ctx)
        {
            // A run can be resumed after its graph was disabled, deleted or edited, so it checks
            // that the graph and node still exist before doing anything.
            if (!g.enabled || !Graphs.Contains(g) || !g.nodes.Contains(node)) yield break;
            // Depth is carried in the Ctx and copied on Clone, so this caps one chain's length;
            // the frame budget below caps the total over all chains.
            if (++ctx.depth > 256) { AddLog($"{g.name}: stopped a chain that ran 256 nodes deep (loop?)"); yield break; }
            if (Time.frameCount != budgetFrame) { budgetFrame = Time.frameCount; budget = 0; }
            // 5000 node starts per frame across every run, reset when the frame number changes.
            if (++budget > 5000)   // guaranteed to end whatever the links do
            { AddLog($"{g.name}: too many nodes in one frame — stopped (loop?)"); yield break; }

            var def = NodeLibrary.Get(node.type);
            if (def == null) { AddLog($"{g.name}: unknown node type {node.type}"); yield break; }

            LastRun[node] = Time.unscaledTime;
            var run = new Run { runner = this, graph = g, node = node, ctx = ctx };
            if (def.exec != null)
            {
                // C# doesn't allow yield return inside a try with a catch, so the enumerator is
                // stepped by hand. Each MoveNext is guarded, and its Current is yielded outside
                // the try.
                IEnumerator it;
                try { it = def.exec(run); }
                catch (Exception e) { run.Log("error: " + e.Message); Debug.LogException(e); yield break; }
                if (it != null)
                    while (true)
                    {
                        try { if (!it.MoveNext()) break; }
                        catch (Exception e) { run.Log("error: " + e.Message); Debug.LogException(e); yield break; }
                        yield return it.Current;
                        if (!g.enabled) yield break;   // disabling the graph stops every run in it
                    }
            }
            else run.Out();

            // Ports run in the order exec called Out. With more than one port, each gets a clone
            // so that branches don't share variables.
            foreach (int port in run.fired)
                Pulse(g, node, port, run.fired.Count > 1 ? ctx.Clone() : ctx);
        }

        int budgetFrame, budget;

        // ------------------------ Expansion & state -------------------------
        public string Expand(string s, Ctx ctx)
        {
            // A null string becomes "", and text without '{' is returned without running the
            // regex.
            if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0) return s ?? "";
            return VarRx.Replace(s, m =>
            {
                string key = m.Groups[1].Value;
                string arg = m.Groups[2].Success ? m.Groups[2].Value : null;
                // {random:1-6} gives an integer from 1 to 6, because Random.Range's int upper
                // bound is exclusive. Reversed bounds are swapped. Anything else, such as
                // {random:a|b|c}, picks one '|' option; "-3-5" splits into three parts and so
                // comes back whole as the single option.
                if (key.Equals("random", StringComparison.OrdinalIgnoreCase) && arg != null)
                {
                    var range = arg.Split('-');
                    if (range.Length == 2 && int.TryParse(range[0], out int lo) && int.TryParse(range[1], out int hi))
                        return UnityEngine.Random.Range(Mathf.Min(lo, hi), Mathf.Max(lo, hi) + 1).ToString();
                    var opts = arg.Split('|');
                    return opts[UnityEngine.Random.Range(0, opts.Length)];
                }
                // Lookup order: run variables, then globals, then the built-in names below, so a
                // run variable called "time" hides the clock. Unknown keys expand to "".
                if (ctx != null && ctx.vars.TryGetValue(key, out var v)) return v;
                if (Globals.TryGetValue(key, out var g)) return g;
                switch (key.ToLowerInvariant())
                {
                    case "dancing": return app.mmd.Playing != null ? "true" : "false";
                    case "dance":   return app.mmd.Playing?.title ?? "";
                    case "avatar":  return app.loader.CurrentPath == null ? "" : Path.GetFileNameWithoutExtension(app.loader.CurrentPath);
                    case "obs_scene": return app.obs ? app.obs.CurrentScene : "";
                    case "time":    return DateTime.Now.ToString("HH:mm");
                    case "date":    return DateTime.Now.ToString("yyyy-MM-dd");
                    case "channel": return app.twitch ? app.twitch.config.login : "";
                }
                return "";
            });
        }

        public void SetGlobal(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) return;
            Globals[name] = value;
            var list = new KvList();
            foreach (var kv in Globals) list.items.Add(new Kv { k = kv.Key, v = kv.Value });
            try { Directory.CreateDirectory(Settings.Dir); File.WriteAllText(GlobalsFile, JsonUtility.ToJson(list, true)); }
            catch (Exception e) { Debug.LogWarning("[Graph] variables: " + e.Message); }
        }

        public void SetExpression(string name, float w)
        {
            // Bumping the generation even on a plain set means a new value cancels any hold still
            // counting down on this name.
            holdGen[name] = holdGen.TryGetValue(name, out var g) ? g + 1 : 1;
            if (!app.face) return;
            if (w > 0) app.face.Overrides[name] = w;
            else app.face.Overrides.Remove(name);
        }

        public void HoldExpression(string name, float w, float seconds, Action ended)
        {
            SetExpression(name, w);
            // Example: a 6-second hold at generation 1, then a second hold 3 seconds later at
            // generation 2. The first Release wakes, sees 2, and does nothing, and the second
            // clears the expression 9 seconds after the first hold began.
            StartCoroutine(Release(name, holdGen[name], seconds, ended));
        }

        IEnumerator Release(string name, int gen, float seconds, Action ended)
        {
            yield return new WaitForSeconds(seconds);
            // Only the current generation clears the override and invokes ended; a superseded or
            // cleared hold never calls its callback.
            if (holdGen.TryGetValue(name, out var g) && g == gen)
            {
                if (app.face) app.face.Overrides.Remove(name);
                ended?.Invoke();
            }
        }

        /// <summary>
        /// Let go of every held expression, now — when the model they were on
        /// goes away. Their coroutines will still come home, and do nothing.
        /// </summary>
        public void ClearExpressions()
        {
            foreach (var name in holdGen.Keys.ToList())
            {
                holdGen[name]++;
                if (app.face) app.face.Overrides.Remove(name);
            }
        }

        // ------------------------------ Ticks -------------------------------
        void Update()
        {
            float now = Time.unscaledTime;
            // Non-zero while an IMGUI control has keyboard focus, so typing in a text field
            // doesn't fire hotkeys.
            bool typing = UnityEngine.GUIUtility.keyboardControl != 0;
            // Copies, as in Fire: a chain started here can add or remove graphs and nodes.
            foreach (var g in Graphs.ToList())
            {
                if (!g.enabled) continue;
                foreach (var n in g.nodes.ToList())
                {
                    if (n.type == "trigger.timer")
                    {
                        // Missing or unparseable seconds give 300, and anything under 1 is raised
                        // to 1. The first fire comes a full interval after the node is first seen,
                        // and a changed interval takes effect after the next fire.
                        float secs = Mathf.Max(1, float.TryParse(n.Get("seconds", ""), System.Globalization.NumberStyles.Float,
                                          System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 300);
                        if (!timers.TryGetValue(n, out float next)) timers[n] = now + secs;
                        else if (now >= next)
                        {
                            timers[n] = now + secs;
                            FireNode(g, n, new Ctx());
                        }
                    }
                    else if (n.type == "trigger.hotkey")
                    {
                        // anyKeyDown skips the combo parsing on frames where no key went down.
                        if (typing || !Input.anyKeyDown) continue;
                        if (KeyPressed(n.Get("key", "")))
                            FireNode(g, n, new Ctx { vars = { ["key"] = n.Get("key", "") } });
                    }
                }
            }
            if (dirty.Count > 0 && now >= saveAt) SaveDirty();
        }

        static bool KeyPressed(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo)) return false;
            // The last '+' part is the key, and the rest are modifiers. Modifiers must match
            // exactly: "ctrl+F5" won't fire while Shift is also held, and "F5" won't fire with
            // Ctrl held.
            var parts = combo.Split('+').Select(p => p.Trim()).ToList();
            string name = parts.Last();
            bool ctrl = parts.Any(p => p.Equals("ctrl", StringComparison.OrdinalIgnoreCase));
            bool shift = parts.Any(p => p.Equals("shift", StringComparison.OrdinalIgnoreCase));
            bool alt = parts.Any(p => p.Equals("alt", StringComparison.OrdinalIgnoreCase));
            if (ctrl != (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) return false;
            if (shift != (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return false;
            if (alt != (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) return false;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;   // "1" is Alpha1
            return Enum.TryParse(name, true, out KeyCode k) && Input.GetKeyDown(k);
        }

        // ------------------------------ Files -------------------------------
        public void MarkDirty(GraphData g) { dirty.Add(g); saveAt = Time.unscaledTime + 1f; }
        /// <summary>
        /// Every graph leaves the dirty set whether its save succeeded or not; failures are logged
        /// to the panel.
        /// </summary>
        public void SaveDirty() { foreach (var g in dirty) { try { g.Save(); } catch (Exception e) { AddLog("save failed: " + e.Message); } } dirty.Clear(); }

        public GraphData NewGraph(string name)
        {
            var g = new GraphData { name = UniqueName(name) };
            Graphs.Add(g); g.Save(); return g;
        }
        /// <summary>
        /// Also dropped from the dirty set, so a pending save doesn't write the graph back after
        /// deletion.
        /// </summary>
        public void DeleteGraph(GraphData g) { Graphs.Remove(g); dirty.Remove(g); g.Delete(); }

        public void SetEnabled(GraphData g, bool on)
        {
            if (g.enabled == on) return;
            g.enabled = on; MarkDirty(g);
            // Enabling a graph runs its start triggers, just as app startup does, and skips their
            // cooldown check.
            if (on) foreach (var n in g.nodes.Where(x => x.type == "trigger.start"))
                FireNode(g, n, new Ctx());
        }

        public string UniqueName(string name)
        {
            string n = name;
            // Case-insensitive. With "Alerts" and "Alerts 2" taken, the loop tries "Alerts", then
            // "Alerts 2", then returns "Alerts 3".
            for (int i = 2; Graphs.Any(g => g.name.Equals(n, StringComparison.OrdinalIgnoreCase)); n = $"{name} {i++}") { }
            return n;
        }

        public void AddLog(string s)
        {
            Log.Add(DateTime.Now.ToString("HH:mm:ss ") + s);
            // Keeps the 100 newest lines, each stamped with the local time.
            if (Log.Count > 100) Log.RemoveAt(0);
            Debug.Log("[Graph] " + s);
        }

        /// <summary>
        /// Group 1 is a name that starts with a letter or underscore, and group 2 is an optional
        /// ":argument" up to the next '}'. Text such as "{ user}" doesn't match and is left as
        /// written.
        /// </summary>
        static readonly Regex VarRx = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)(?::([^}]*))?\}");
        /// <summary>
        /// JsonUtility can't serialise dictionaries, so globals go to disk as a list of key/value
        /// pairs.
        /// </summary>
        [Serializable] class Kv { public string k, v; }
        [Serializable] class KvList { public List<Kv> items = new List<Kv>(); }

        void OnApplicationQuit() => SaveDirty();

        // ---------------------------- Examples ------------------------------
        /// <summary>Written once, on first run — one of each shape, to copy from.</summary>
        static GraphData Example()
        {
            // Disabled, so the examples only react once someone turns them on.
            var g = new GraphData { name = "Examples", enabled = false };

            // A chat command with a cooldown, and a channel-point redeem.
            var dance   = g.Add("trigger.command", 40, 40);
            dance.Set("command", "!dance");
            // Stored as text, like every setting; TriggerCooldownOk parses it with invariant
            // culture.
            dance.Set("cooldown", "60");
            var pick    = g.Add("media.dance", 320, 40);
            var said    = g.Add("media.text", 600, 40);
            said.Set("text", "{user} picked {dance}!");
            said.Set("position", "bottom");
            g.Link(dance.id, 0, pick.id);
            g.Link(pick.id, 0, said.id);

            var drink   = g.Add("trigger.redeem", 40, 220);
            drink.Set("reward", "Hydrate");
            var wink    = g.Add("avatar.expression", 320, 220);
            wink.Set("name", "Face_Happy");
            wink.Set("seconds", "6");
            var thanks  = g.Add("twitch.say", 600, 220);
            thanks.Set("text", "Thanks for the water, {user}!");
            g.Link(drink.id, 0, wink.id);
            g.Link(wink.id, 0, thanks.id);

            // Branching: the output port the `if` takes decides which branch runs.
            var cheer   = g.Add("trigger.bits", 40, 400);
            cheer.Set("min", "100");
            var big     = g.Add("flow.if", 320, 400);
            // Settings hold {variables} that are expanded per run, so the comparison sees the bits
            // amount from the event.
            big.Set("a", "{amount}"); big.Set("op", ">="); big.Set("b", "1000");
            var huge    = g.Add("media.text", 600, 360);
            huge.Set("text", "WOW {amount} bits from {user}!"); huge.Set("size", "80");
            var small   = g.Add("media.text", 600, 500);
            small.Set("text", "{user} cheered {amount}");
            g.Link(cheer.id, 0, big.id);
            // Port 0 of the if feeds the large text and port 1 the small one; only the port the if
            // fires runs.
            g.Link(big.id, 0, huge.id);
            g.Link(big.id, 1, small.id);
            return g;
        }
    }
}
