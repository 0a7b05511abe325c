using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VTuber.App;

namespace VTuber.Graph
{
    public class PropDef
    {
        public string key, label, hint, def = "";
        public PropKind kind;
        /// <summary>Suggested values for the setting.</summary>
        public Func<IEnumerable<string>> options;
        public bool strict;
    }

    /// <summary>One run through the graph. Variables follow the chain.</summary>
    public class Ctx
    {
        public Dictionary<string, string> vars = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public int depth;
        /// <summary>
        /// Missing keys read as an empty string and null writes are stored as empty, so nodes never
        /// see null.
        /// </summary>
        public string this[string k] { get => vars.TryGetValue(k, out var v) ? v : ""; set => vars[k] = value ?? ""; }
        /// <summary>
        /// The copy carries the depth, so the loop limit still covers every branch.
        /// </summary>
        public Ctx Clone() => new Ctx
        {
            vars = new Dictionary<string, string>(vars, System.StringComparer.OrdinalIgnoreCase),
            depth = depth
        };
    }

    /// <summary>What an exec sees: its own node's settings, the run's variables, the world.</summary>
    public class Run
    {
        public GraphRunner runner;
        public GraphData graph;
        public NodeData node;
        public Ctx ctx;
        public readonly List<int> fired = new List<int>();   // output ports to pulse, in order

        public AppController App => AppController.Instance;
        public void Out(int port = 0) => fired.Add(port);
        /// <summary>
        /// Pulses right away, sharing this run's variables, instead of waiting for the exec to
        /// finish like Out does.
        /// </summary>
        public void OutLater(int port) => runner.Pulse(graph, node, port, ctx);

        /// <summary>A setting, with {variables} expanded. Empty settings take the type's default.</summary>
        public string P(string key)
        {
            // The type's default applies only when the node has no value of its own for the key;
            // the result is always expanded against the run.
            return runner.Expand(node.Get(key, NodeLibrary.Get(node.type)?.props.FirstOrDefault(p => p.key == key)?.def ?? ""), ctx);
        }
        public float F(string key, float def = 0)
            => float.TryParse(P(key), System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;
        /// <summary>
        /// Any value other than true, yes, 1 or on, ignoring case and spaces, counts as false.
        /// </summary>
        public bool B(string key) => P(key).Trim().ToLowerInvariant() is "true" or "yes" or "1" or "on";

        public void Log(string s) => runner.AddLog($"{graph.name} › {NodeLibrary.Get(node.type)?.title}: {s}");
    }

    public class NodeDef
    {
        public string type, title, category, help;
        public bool trigger;
        public PropDef[] props = new PropDef[0];
        public string[] outputs = { "next" };
        /// <summary>Outputs that depend on the node's own settings.</summary>
        public Func<NodeData, string[]> dynOutputs;
        public string[] Outputs(NodeData n) => dynOutputs != null ? dynOutputs(n) : outputs;
        public Func<NodeData, Ctx, bool> match;          // triggers: does this event count?
        public Func<Run, IEnumerator> exec;              // actions: do it. Null = pass straight through.
        public Func<NodeData, string> summary;           // one line for the node body

        public string Summary(NodeData n)
        {
            if (summary != null) return summary(n);
            // Shows the first two non-empty settings, with defaults filled in, when the type gives
            // no summary of its own.
            var bits = props.Where(p => p.kind != PropKind.Multiline || true)
                            .Select(p => n.Get(p.key, p.def)).Where(v => !string.IsNullOrEmpty(v)).Take(2);
            return string.Join(" · ", bits);
        }
    }
}
