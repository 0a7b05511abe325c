/*
 * Holds an editable node graph as plain serializable data and keeps it on disk. Nodes carry an id,
 * a type, a canvas position and string key/value properties, links join a port on one node to
 * another node, and the graph also stores its own zoom and pan. Each graph is written as indented
 * JSON by Unity's JsonUtility to its own file in a graphs folder under the settings directory, and
 * LoadAll reads every .json file back. The non-serialized file field ties a loaded graph to its
 * file, so Save after a rename replaces the old file instead of adding a second one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace VTuber.Graph {
    [Serializable] public class Prop { public string k, v; }
    [Serializable]
    public class NodeData {
        public int id;
        public string type;
        public float x, y;
        public List<Prop> props = new List<Prop>();
        /// <summary>
        /// Linear search that returns the first match; a matching property whose value is null
        /// gives the default, the same as a missing key.
        /// </summary>
        public string Get(string key, string def = "") {
            foreach (var p in props) if (p.k == key) return p.v ?? def;
            return def;
        }
        public void Set(string key, string value) {
            // Overwrites the first property with this key or appends a new one, so keys stay
            // unique while props is changed only through Set.
            foreach (var p in props) if (p.k == key) { p.v = value; return; }
            props.Add(new Prop { k = key, v = value });
        }
    }
    [Serializable]
    public class LinkData {
        /// <summary>
        /// from and to are node ids, and port tells apart several links between the same two nodes;
        /// nothing here checks that the ids exist.
        /// </summary>
        public int from, port, to;
    }
    [Serializable]
    public class GraphData {
        public string name = "New graph";
        public bool enabled = true;
        /// <summary>
        /// Add hands this out and then increments it, so ids are not reused after Remove for as
        /// long as this value is saved with the graph.
        /// </summary>
        public int nextId = 1;
        public float zoom = 1f, panX, panY;
        public List<NodeData> nodes = new List<NodeData>();
        public List<LinkData> links = new List<LinkData>();

        /// <summary>File it was loaded from, so a rename doesn't leave two copies. Not serialized.</summary>
        [NonSerialized] public string file;

        public static string Dir => Path.Combine(App.Settings.Dir, "graphs");

        public NodeData Node(int id) => nodes.FirstOrDefault(n => n.id == id);

        public NodeData Add(string type, float x, float y) {
            var def = NodeLibrary.Get(type);
            // Copies every property default the library declares for the type; an unknown type
            // still gets a node, just with no properties.
            var n = new NodeData { id = nextId++, type = type, x = x, y = y };
            if (def != null)
                foreach (var p in def.props) n.Set(p.key, p.def);
            nodes.Add(n);
            return n;
        }

        public void Remove(NodeData n) {
            nodes.Remove(n);
            // Drops every link that touches the node, so no link is left pointing at a missing id.
            links.RemoveAll(l => l.from == n.id || l.to == n.id);
        }

        public void Link(int from, int port, int to) {
            // Self-links and exact duplicates with the same from, port and to are ignored without
            // any error.
            if (from == to) return;
            if (links.Any(l => l.from == from && l.port == port && l.to == to)) return;
            links.Add(new LinkData { from = from, port = port, to = to });
        }

        public void Save() {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, Safe(name) + ".json");
            // When another file already has this name, a suffix from the clock's ticks modulo
            // 100000 (0..99999) is added, e.g. Scene.json taken gives Scene-4271.json.
            if (file != path && File.Exists(path))
                path = Path.Combine(Dir, Safe(name) + "-" + (DateTime.Now.Ticks % 100000) + ".json");
            // After a rename the old file is deleted, and file then points at the new path for
            // later saves.
            if (file != null && file != path && File.Exists(file))
                File.Delete(file);
            file = path;
            File.WriteAllText(file, UnityEngine.JsonUtility.ToJson(this, true));
        }

        public void Delete() {
            if (file == null || !File.Exists(file)) return;
            string trash = Path.Combine(Dir, ".deleted");
            Directory.CreateDirectory(trash);
            // Moves the file into a .deleted subfolder by copying and then deleting it,
            // overwriting an earlier trashed file with the same name.
            File.Copy(file, Path.Combine(trash, Path.GetFileName(file)), true);
            File.Delete(file);
        }

        public static List<GraphData> LoadAll() {
            var list = new List<GraphData>();
            if (!Directory.Exists(Dir)) return list;
            // Files are read in sorted path order; a file that fails to parse only logs a warning
            // and is skipped.
            foreach (var f in Directory.GetFiles(Dir, "*.json").OrderBy(f => f)) {
                try {
                    var g = UnityEngine.JsonUtility.FromJson<GraphData>(File.ReadAllText(f));
                    if (g == null) continue;
                    g.file = f;
                    // A zoom of zero or less is reset to 1, so the view is never scaled to
                    // nothing.
                    if (g.zoom <= 0f) g.zoom = 1f;
                    list.Add(g);
                } catch (Exception e) {
                    Debug.LogWarning("[Graph] " + Path.GetFileName(f) + ": " + e.Message);
                }
            }
            return list;
        }

        static string Safe(string s) {
            // Replaces each character the OS forbids in file names with '_', trims, and falls back
            // to "graph" if nothing is left, e.g. " a/b " becomes "a_b".
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim();
            return s.Length != 0 ? s : "graph";
        }
    }
}
