// Stand-in of the Unity engine (not Unity's code): AssetBundle. A stand-in bundle is Unity's `UnityFS` header
// (signature, format 8, "5.x.x", the engine version, sizes and flags, big-endian as Unity writes them) followed
// by the stand-in's own binary serialisation of GameObject trees and the assets they reference, by Unity's field
// rules (scripts: the rule of SerializedFields.Of; engine types: all their instance fields), references by index, types by
// "Full.Name, Assembly" resolved across the loaded assemblies (a component whose type is missing is dropped).
// The writer (Unity's editor does that part) is AssetBundle.Build.
#pragma warning disable SYSLIB0050 // the [NonSerialized]/[Serializable] flags are Unity's rule here, not formatter serialisation
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        internal const string DefaultUnityVersion = "2022.3.22f1";
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        string m_Id;
        string[] m_Names = new string[0];   // lower-case asset paths, parallel to m_Assets
        Object[] m_Assets = new Object[0];
        Object[] m_All = new Object[0];     // every object the bundle holds
        bool m_Unloaded;

        AssetBundle() { }

        public string[] GetAllAssetNames() => (string[])m_Names.Clone();

        int Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            string n = name.ToLowerInvariant();
            int i = Array.IndexOf(m_Names, n);
            if (i < 0) i = Array.FindIndex(m_Names, x => Path.GetFileNameWithoutExtension(x) == n || Path.GetFileName(x) == n);
            return i;
        }

        public Object LoadAsset(string name, Type type)
        {
            if (m_Unloaded) return null;
            int i = Find(name);
            if (i < 0) return null;
            var a = m_Assets[i];
            if (a is GameObject g && typeof(Component).IsAssignableFrom(type)) return g.GetComponent(type);
            return a && type.IsInstanceOfType(a) ? a : null;
        }
        public Object[] LoadAllAssets(Type type) => m_Unloaded ? new Object[0] : m_All.Where(o => o && type.IsInstanceOfType(o)).ToArray();

        public AssetBundleRequest LoadAssetAsync<T>(string name) => LoadAssetAsync(name, typeof(T));
        public AssetBundleRequest LoadAssetAsync(string name, Type type) { var a = LoadAsset(name, type); return new AssetBundleRequest(a, a ? new[] { a } : new Object[0]); }
        public AssetBundleRequest LoadAllAssetsAsync<T>() => LoadAllAssetsAsync(typeof(T));
        public AssetBundleRequest LoadAllAssetsAsync(Type type) { var all = LoadAllAssets(type); return new AssetBundleRequest(all.FirstOrDefault(), all); }

        // unloadAllLoadedObjects destroys what was loaded from the bundle; otherwise it stays.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (m_Unloaded) return;
            m_Unloaded = true;
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (var o in m_All)
                {
                    if (!o || (o is Component) || (o is GameObject g && g.transform.parent)) continue;
                    Resources.assets.Remove(o);
                    DestroyImmediate(o, true);
                }
            DestroyImmediate(this);
        }

        // ---- loading ----
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            // The crc argument is never checked here. Unity fails the load when a nonzero crc does
            // not match the file.
            try
            {
                using var f = File.OpenRead(path);
                f.Position = (long)offset;
                return Read(f, Path.GetFileName(path));
            }
            catch (Exception e) { Debug.LogError($"Unable to open archive file: {path} ({e.Message})"); return null; }
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => new AssetBundleCreateRequest(LoadFromFile(path, crc, offset));

        const string Magic = "VTSTANDIN-BUNDLE-1";

        static AssetBundle Read(Stream s, string name)
        {
            var r = new BinaryReader(s, Encoding.UTF8, true);
            string sig = Encoding.ASCII.GetString(r.ReadBytes(8));
            if (sig != "UnityFS\0") { Debug.LogError($"Unable to read header from archive file: {name}"); return null; }
            r.ReadBytes(4);                                  // format version (big-endian)
            CString(r); CString(r);                          // "5.x.x", the engine version
            r.ReadBytes(8 + 4 + 4 + 4);                      // total size, blocks-info sizes, flags
            string magic;
            try { magic = r.ReadString(); } catch { magic = null; }
            // Only files written by Build get past this check. A bundle built by Unity's editor
            // has the same UnityFS header, but here it loads as null with this error.
            if (magic != Magic) { Debug.LogError($"Unable to read data from archive file: {name} (not written by the stand-in)"); return null; }
            string id = r.ReadString();
            if (s_Loaded.Any(b => b.m_Id == id))
            {
                Debug.LogError($"The AssetBundle '{name}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var objs = new BundleReader(r).ReadAll(out var names, out var assets);
            var bundle = new AssetBundle { m_Id = id, m_Names = names, m_Assets = assets, m_All = objs.Where(o => !ReferenceEquals(o, null)).ToArray() };
            bundle.name = name;
            foreach (var o in bundle.m_All) if (!(o is GameObject) && !(o is Component)) Resources.assets.Add(o);
            s_Loaded.Add(bundle);
            return bundle;
        }

        static string CString(BinaryReader r) { var b = new List<byte>(); for (byte c; (c = r.ReadByte()) != 0;) b.Add(c); return Encoding.ASCII.GetString(b.ToArray()); }

        // ---- writing (the editor's part) ----

        /// <summary>Writes a stand-in bundle holding these objects, each named "assets/NAME.prefab" (GameObjects)
        /// or "assets/NAME.asset", with everything they reference.</summary>
        public static void Build(string path, params Object[] assets) =>
            Build(path, assets.Select(a => ("assets/" + a.name + (a is GameObject ? ".prefab" : ".asset"), a)));

        /// <summary>Writes a stand-in bundle holding these named objects (names are stored lower-case; LoadAsset
        /// finds an asset by its whole name or its file name without extension) and everything they reference.
        /// unityVersion is the engine version written in the header.</summary>
        public static void Build(string path, IEnumerable<(string name, Object asset)> assets, string unityVersion = DefaultUnityVersion)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body, Encoding.UTF8, true);
            w.Write(Magic);
            w.Write(Guid.NewGuid().ToString("N"));
            new BundleWriter(w).WriteAll(assets.ToList());
            w.Flush();
            using var f = File.Create(path);
            var h = new BinaryWriter(f);
            h.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
            BE(h, 8u);
            h.Write(Encoding.ASCII.GetBytes("5.x.x\0"));
            h.Write(Encoding.ASCII.GetBytes(unityVersion + "\0"));
            long headerLen = 8 + 4 + 6 + unityVersion.Length + 1 + 8 + 12;
            BE(h, (ulong)(headerLen + body.Length));
            BE(h, (uint)body.Length); BE(h, (uint)body.Length); BE(h, 0x40u);
            h.Write(body.GetBuffer(), 0, (int)body.Length);
        }
        static void BE(BinaryWriter w, uint v) { var b = BitConverter.GetBytes(v); Array.Reverse(b); w.Write(b); }
        static void BE(BinaryWriter w, ulong v) { var b = BitConverter.GetBytes(v); Array.Reverse(b); w.Write(b); }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        /// <summary>
        /// The request is finished before it is returned, so isDone is already true and waiting on
        /// it takes no frame. Unity's create requests finish on a later frame.
        /// </summary>
        internal AssetBundleCreateRequest(AssetBundle b) { assetBundle = b; SetDone(); }
        public AssetBundle assetBundle { get; }
    }

    public partial class AssetBundleRequest : AsyncOperation
    {
        /// <summary>
        /// This request is also done at creation, because LoadAssetAsync and LoadAllAssetsAsync
        /// have already loaded synchronously. Unity's asset requests complete on a later frame.
        /// </summary>
        internal AssetBundleRequest(Object asset, Object[] all) { this.asset = asset; allAssets = all; SetDone(); }
        public Object asset { get; }
        public Object[] allAssets { get; }
    }

    // ---- the serialisation ----
    // Objects: 0 GameObject (with its Transform), 1 component, 2 asset. Per object a table entry (kind, type, owner
    // GameObject for components); then per object its body. Field values are written by their declared type; each
    // field as (name, byte length, bytes) so a reader skips fields its type no longer has.
    static class BundleFormat
    {
        internal static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly HashSet<Type> Core = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Raw = new Dictionary<Type, bool>();
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        internal static bool IsEngine(Type t) => t.Assembly == Engine;

        // Scripts: Unity's serialized fields; engine types: every instance field not marked [NonSerialized].
        internal static FieldInfo[] Fields(Type t)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(t, out var f)) return f;
                var l = new List<FieldInfo>();
                var chain = new List<Type>();
                for (var b = t; b != null && b != typeof(object) && !Core.Contains(b); b = b.BaseType) chain.Insert(0, b);
                foreach (var b in chain)
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsLiteral || (fi.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                        if (!IsEngine(b) && (fi.IsInitOnly || (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null))) continue;
                        if (!Storable(fi.FieldType, IsEngine(b))) continue;
                        l.Add(fi);
                    }
                return s_Fields[t] = l.ToArray();
            }
        }

        internal static bool Storable(Type t, bool engine)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            // A one-dimensional array or list passes whenever its element type does, so nested
            // forms such as List<int[]> or int[][] are stored. Unity's serialiser does not store
            // nested lists or jagged arrays.
            if (t.IsArray) return t.GetArrayRank() == 1 && Storable(t.GetElementType(), engine);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Storable(t.GetGenericArguments()[0], engine);
            // Dictionaries are stored only in fields of engine types. Unity's serialiser never
            // stores a Dictionary field, and script fields of that type are left out here as in
            // Unity.
            if (engine && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return t.GetGenericArguments().All(a => Storable(a, true));
            if (t.IsPointer || t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System")) return false;
            return IsEngine(t) || (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        // Value types without references are stored as their bytes.
        internal static bool Raw(Type t)
        {
            // A value type with no reference fields, a script's [Serializable] struct included, is
            // stored as its raw bytes. Its private fields without [SerializeField] therefore come
            // back after loading, where Unity would leave them at their defaults. A renamed or
            // reordered struct field is also not matched by name, unlike the per-field records
            // used elsewhere.
            if (!t.IsValueType || t.IsEnum) return false;
            lock (s_Raw)
            {
                if (s_Raw.TryGetValue(t, out var r)) return r;
                r = !(bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences)).MakeGenericMethod(t).Invoke(null, null);
                return s_Raw[t] = r;
            }
        }
        static byte[] ToBytes<T>(T[] a) where T : struct => MemoryMarshal.AsBytes(a.AsSpan()).ToArray();
        static T[] FromBytes<T>(byte[] b) where T : struct => MemoryMarshal.Cast<byte, T>(b).ToArray();
        static readonly MethodInfo s_ToBytes = typeof(BundleFormat).GetMethod(nameof(ToBytes), BindingFlags.Static | BindingFlags.NonPublic);
        static readonly MethodInfo s_FromBytes = typeof(BundleFormat).GetMethod(nameof(FromBytes), BindingFlags.Static | BindingFlags.NonPublic);
        internal static byte[] RawBytes(Array a) => (byte[])s_ToBytes.MakeGenericMethod(a.GetType().GetElementType()).Invoke(null, new object[] { a });
        internal static Array RawArray(Type e, byte[] b) => (Array)s_FromBytes.MakeGenericMethod(e).Invoke(null, new object[] { b });

        internal static string TypeName(Type t) => t.FullName + ", " + t.Assembly.GetName().Name;
        internal static Type Resolve(string name)
        {
            lock (s_Types)
            {
                if (s_Types.TryGetValue(name, out var t)) return t;
                try { t = Type.GetType(name, false); } catch { t = null; }
                if (t == null)
                {
                    string full = name.Split(',')[0].Trim();
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try { t = a.GetType(full, false); } catch { t = null; }
                        if (t != null) break;
                    }
                }
                return s_Types[name] = t;
            }
        }
    }

    class BundleWriter
    {
        readonly BinaryWriter w;
        readonly List<Object> objs = new List<Object>();
        readonly Dictionary<Object, int> index = new Dictionary<Object, int>(ReferenceEqualityComparer.Instance);
        internal BundleWriter(BinaryWriter w) { this.w = w; }

        int Ref(Object o)
        {
            if (!o) return -1;
            if (o is Component c && !index.ContainsKey(c)) AddTree(c.transform.root.gameObject);
            if (o is GameObject g && !index.ContainsKey(g)) AddTree(g.transform.root.gameObject);
            if (!index.TryGetValue(o, out int i)) { index[o] = i = objs.Count; objs.Add(o); }
            return i;
        }
        void AddTree(GameObject g)
        {
            index[g] = objs.Count; objs.Add(g);
            foreach (var c in g.m_Components) if (c && !index.ContainsKey(c)) { index[c] = objs.Count; objs.Add(c); }
            foreach (var ch in g.transform.m_Children) AddTree(ch.m_GO);
        }

        internal void WriteAll(List<(string name, Object asset)> assets)
        {
            var ids = assets.Select(a => Ref(a.asset)).ToList();
            // Bodies first (writing them finds every referenced object), then the table.
            var bodies = new List<byte[]>();
            for (int i = 0; i < objs.Count; i++)
            {
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms, Encoding.UTF8);
                Body(bw, objs[i]);
                bw.Flush();
                bodies.Add(ms.ToArray());
            }
            w.Write(objs.Count);
            foreach (var o in objs)
            {
                w.Write((byte)(o is GameObject ? 0 : o is Component ? 1 : 2));
                w.Write(BundleFormat.TypeName(o.GetType()));
                w.Write(o is Component c ? index[c.gameObject] : -1);
            }
            w.Write(assets.Count);
            for (int i = 0; i < assets.Count; i++) { w.Write(assets[i].name.ToLowerInvariant()); w.Write(ids[i]); }
            foreach (var b in bodies) { w.Write(b.Length); w.Write(b); }
        }

        void Body(BinaryWriter b, Object o)
        {
            switch (o)
            {
                case GameObject g:
                    b.Write(g.name); b.Write(g.m_ActiveSelf); b.Write(g.layer); b.Write(g.tag ?? "Untagged"); b.Write((int)g.hideFlags);
                    return;
                case Transform t:
                    b.Write(t.m_Parent ? Ref(t.m_Parent) : -1);
                    V(b, typeof(Vector3), t.m_LocalPosition, 0); V(b, typeof(Quaternion), t.m_LocalRotation, 0); V(b, typeof(Vector3), t.m_LocalScale, 0);
                    return;
                case Component c:
                    b.Write(c is Behaviour be ? be.m_Enabled : true);
                    FieldsOf(b, o.GetType(), o, 0);
                    return;
                default:
                    b.Write(o.name); b.Write((int)o.hideFlags);
                    FieldsOf(b, o.GetType(), o, 0);
                    return;
            }
        }

        void FieldsOf(BinaryWriter b, Type t, object o, int depth)
        {
            var fs = BundleFormat.Fields(t);
            b.Write(fs.Length);
            foreach (var f in fs)
            {
                var ms = new MemoryStream();
                var fw = new BinaryWriter(ms, Encoding.UTF8);
                V(fw, f.FieldType, f.GetValue(o), depth);
                fw.Flush();
                b.Write(f.Name); b.Write((int)ms.Length); b.Write(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        void V(BinaryWriter b, Type t, object v, int depth)
        {
            if (t == typeof(string)) { b.Write(v != null); if (v != null) b.Write((string)v); return; }
            if (t.IsEnum) { b.Write(Convert.ToInt64(v)); return; }
            if (t.IsPrimitive) { Prim(b, v); return; }
            if (typeof(Object).IsAssignableFrom(t)) { b.Write(Ref((Object)v)); return; }
            if (BundleFormat.Raw(t)) { var a = Array.CreateInstance(t, 1); a.SetValue(v, 0); b.Write(BundleFormat.RawBytes(a)); return; }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (v == null) { b.Write(-1); return; }
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)v;
                b.Write(list.Count);
                if (BundleFormat.Raw(e)) { var a = Array.CreateInstance(e, list.Count); list.CopyTo(a, 0); b.Write(BundleFormat.RawBytes(a)); }
                else foreach (var x in list) V(b, e, x, depth + 1);
                return;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                if (v == null) { b.Write(-1); return; }
                var d = (IDictionary)v; var ka = t.GetGenericArguments();
                b.Write(d.Count);
                foreach (DictionaryEntry kv in d) { V(b, ka[0], kv.Key, depth + 1); V(b, ka[1], kv.Value, depth + 1); }
                return;
            }
            if (!t.IsValueType) { bool has = v != null && depth < 10; b.Write(has); if (!has) return; }
            FieldsOf(b, t, v, depth + 1);
        }

        static void Prim(BinaryWriter b, object v)
        {
            switch (v)
            {
                case bool x: b.Write(x); break; case byte x: b.Write(x); break; case sbyte x: b.Write(x); break;
                case short x: b.Write(x); break; case ushort x: b.Write(x); break; case int x: b.Write(x); break;
                case uint x: b.Write(x); break; case long x: b.Write(x); break; case ulong x: b.Write(x); break;
                case float x: b.Write(x); break; case double x: b.Write(x); break; case char x: b.Write((ushort)x); break;
            }
        }
    }

    class BundleReader
    {
        readonly BinaryReader r;
        Object[] objs;
        internal BundleReader(BinaryReader r) { this.r = r; }

        internal Object[] ReadAll(out string[] names, out Object[] assets)
        {
            int n = r.ReadInt32();
            var kinds = new byte[n]; var types = new Type[n]; var owners = new int[n];
            for (int i = 0; i < n; i++) { kinds[i] = r.ReadByte(); types[i] = BundleFormat.Resolve(r.ReadString()); owners[i] = r.ReadInt32(); }
            int na = r.ReadInt32();
            names = new string[na]; var ids = new int[na];
            for (int i = 0; i < na; i++) { names[i] = r.ReadString(); ids[i] = r.ReadInt32(); }
            var bodies = new byte[n][];
            for (int i = 0; i < n; i++) bodies[i] = r.ReadBytes(r.ReadInt32());

            // Create: GameObjects (outside the scene: templates that never wake), their components in order
            // (without Awake; a missing script type is dropped), then assets.
            objs = new Object[n];
            for (int i = 0; i < n; i++) if (kinds[i] == 0) objs[i] = Template();
            for (int i = 0; i < n; i++)
            {
                // A component whose type cannot be resolved is simply left out, so the GameObject
                // ends up with fewer components. Unity keeps such an entry as a missing-script
                // component.
                if (kinds[i] != 1 || types[i] == null || !typeof(Component).IsAssignableFrom(types[i]) || !(objs[owners[i]] is GameObject g)) continue;
                objs[i] = types[i] == typeof(Transform) ? g.transform : g.AddComponentInternal(types[i], true);
            }
            for (int i = 0; i < n; i++)
                if (kinds[i] == 2 && types[i] != null) { try { objs[i] = Resources.Blank(types[i], ""); } catch (Exception e) { Debug.LogWarning($"[AssetBundle] can't make a {types[i]}: {e.Message}"); } }
            // Fill
            for (int i = 0; i < n; i++)
            {
                if (objs[i] is null) continue;
                var b = new BinaryReader(new MemoryStream(bodies[i]), Encoding.UTF8);
                try { Body(b, objs[i]); }
                catch (Exception e) { Debug.LogWarning($"[AssetBundle] reading {objs[i].GetType().Name}: {e.Message}"); }
            }
            assets = ids.Select(i => i >= 0 && i < n ? objs[i] : null).ToArray();
            return objs;
        }

        static GameObject Template()
        {
            var g = new GameObject("");
            PlayerLoop.s_Objects.Remove(g);
            return g;
        }

        Object Obj(int i) => i >= 0 && i < objs.Length ? objs[i] : null;

        void Body(BinaryReader b, Object o)
        {
            switch (o)
            {
                case GameObject g:
                    g.name = b.ReadString(); g.m_ActiveSelf = b.ReadBoolean(); g.layer = b.ReadInt32(); g.tag = b.ReadString(); g.hideFlags = (HideFlags)b.ReadInt32();
                    return;
                case Transform t:
                    var p = Obj(b.ReadInt32()) as Transform;
                    t.m_LocalPosition = (Vector3)V(b, typeof(Vector3), 0); t.m_LocalRotation = (Quaternion)V(b, typeof(Quaternion), 0); t.m_LocalScale = (Vector3)V(b, typeof(Vector3), 0);
                    if (p) t.SetParentInternal(p);
                    return;
                case Component c:
                    bool en = b.ReadBoolean();
                    if (c is Behaviour be) be.m_Enabled = en;
                    FieldsInto(b, o.GetType(), o, 0);
                    return;
                default:
                    o.name = b.ReadString(); o.hideFlags = (HideFlags)b.ReadInt32();
                    FieldsInto(b, o.GetType(), o, 0);
                    return;
            }
        }

        object FieldsInto(BinaryReader b, Type t, object o, int depth)
        {
            var fs = BundleFormat.Fields(t);
            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string name = b.ReadString();
                var data = b.ReadBytes(b.ReadInt32());
                var f = fs.FirstOrDefault(x => x.Name == name);
                if (f == null) continue;
                try { f.SetValue(o, V(new BinaryReader(new MemoryStream(data), Encoding.UTF8), f.FieldType, depth)); }
                catch (Exception e) { Debug.LogWarning($"[AssetBundle] {t.Name}.{name}: {e.Message}"); }
            }
            return o;
        }

        object V(BinaryReader b, Type t, int depth)
        {
            if (t == typeof(string)) return b.ReadBoolean() ? b.ReadString() : null;
            if (t.IsEnum) return Enum.ToObject(t, b.ReadInt64());
            if (t.IsPrimitive) return Prim(b, t);
            if (typeof(Object).IsAssignableFrom(t)) { var o = Obj(b.ReadInt32()); return o != null && t.IsInstanceOfType(o) ? o : null; }
            if (BundleFormat.Raw(t)) return BundleFormat.RawArray(t, b.ReadBytes(SizeOf(t))).GetValue(0);
            bool isList = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
            if (t.IsArray || isList)
            {
                int n = b.ReadInt32();
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                Array a;
                if (n < 0) a = Array.CreateInstance(e, 0);
                else if (BundleFormat.Raw(e)) a = BundleFormat.RawArray(e, b.ReadBytes(n * SizeOf(e)));
                else { a = Array.CreateInstance(e, n); for (int i = 0; i < n; i++) a.SetValue(V(b, e, depth + 1), i); }
                if (t.IsArray) return a;
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in a) l.Add(x);
                return l;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                int n = b.ReadInt32();
                var d = (IDictionary)Activator.CreateInstance(t);
                var ka = t.GetGenericArguments();
                for (int i = 0; i < n; i++) { var k = V(b, ka[0], depth + 1); var v = V(b, ka[1], depth + 1); if (k != null) d[k] = v; }
                return d;
            }
            // A null plain class comes back as a new instance in a script's fields (Unity's rule), as null in the engine's.
            bool has = t.IsValueType || b.ReadBoolean();
            if (!has && (BundleFormat.IsEngine(t) || depth >= 10)) return null;
            object inst;
            if (t.IsValueType) inst = Activator.CreateInstance(t);
            else
            {
                var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                inst = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
            }
            return has ? FieldsInto(b, t, inst, depth + 1) : inst;
        }

        static readonly Dictionary<Type, int> s_Size = new Dictionary<Type, int>();
        static int SizeOf(Type t)
        {
            lock (s_Size)
            {
                if (!s_Size.TryGetValue(t, out int n))
                    s_Size[t] = n = (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(t).Invoke(null, null);
                return n;
            }
        }

        static object Prim(BinaryReader b, Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return b.ReadBoolean(); case TypeCode.Byte: return b.ReadByte(); case TypeCode.SByte: return b.ReadSByte();
                case TypeCode.Int16: return b.ReadInt16(); case TypeCode.UInt16: return b.ReadUInt16(); case TypeCode.Int32: return b.ReadInt32();
                case TypeCode.UInt32: return b.ReadUInt32(); case TypeCode.Int64: return b.ReadInt64(); case TypeCode.UInt64: return b.ReadUInt64();
                case TypeCode.Single: return b.ReadSingle(); case TypeCode.Double: return b.ReadDouble(); case TypeCode.Char: return (char)b.ReadUInt16();
            }
            throw new NotSupportedException(t.Name);
        }
    }
}
