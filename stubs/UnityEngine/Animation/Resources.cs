// Stand-in of the Unity engine (not Unity's code): Resources (files `<name>.*` under the program's
// VoidTuber_Data/Resources folder become blank objects of the asked type named after them; pictures are
// decoded, text assets read) and Shader (found by name; property ids; nothing is compiled or drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        // The engine type each file extension holds; ".asset" holds whatever type is asked for.
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "Texture2D", [".jpg"] = "Texture2D", [".jpeg"] = "Texture2D", [".tga"] = "Texture2D", [".exr"] = "Texture2D", [".hdr"] = "Texture2D",
            [".wav"] = "AudioClip", [".ogg"] = "AudioClip", [".mp3"] = "AudioClip",
            [".shader"] = "Shader", [".compute"] = "ComputeShader", [".mat"] = "Material", [".anim"] = "AnimationClip",
            [".ttf"] = "Font", [".otf"] = "Font", [".txt"] = "TextAsset", [".json"] = "TextAsset", [".bytes"] = "TextAsset",
            [".xml"] = "TextAsset", [".csv"] = "TextAsset", [".asset"] = null,
        };
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        internal static readonly HashSet<Object> assets = new HashSet<Object>();

        static string Root => Path.Combine(Application.dataPath, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || systemTypeInstance == null) return null;
            var dir = Path.Combine(Root, Path.GetDirectoryName(path.Replace('\\', '/')) ?? "");
            if (!Directory.Exists(dir)) return null;
            string stem = Path.GetFileName(path);
            var files = Directory.GetFiles(dir).Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileNameWithoutExtension(f) == stem ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal);
            foreach (var f in files) { var o = FromFile(f, systemTypeInstance); if (o) return o; }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(Root, path ?? "");
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => FromFile(f, systemTypeInstance)).Where(o => o).ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            var key = ("builtin:" + path, type);
            if (loaded.TryGetValue(key, out var o) && o) return o;
            // Any path gives a new blank object of the asked type, named after the path's file,
            // whereas Unity hands back its built-in asset with its real contents.
            o = Blank(type, Path.GetFileNameWithoutExtension(path));
            if (o) { assets.Add(o); loaded[key] = o; }
            return o;
        }

        // Unity frees an asset's memory (it is loaded again when next asked for); anything that is not an asset is refused.
        public static void UnloadAsset(Object assetToUnload)
        {
            if (ReferenceEquals(assetToUnload, null)) return;
            if (assetToUnload is GameObject || assetToUnload is Component || !assets.Contains(assetToUnload))
                throw new ArgumentException("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components / AssetBundles or GameObjects");
            foreach (var k in loaded.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList()) loaded.Remove(k);
        }

        static Object FromFile(string file, Type asked)
        {
            if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) return null;
            string ext = Path.GetExtension(file);
            if (!Kinds.TryGetValue(ext, out var kind)) return null;
            var native = kind == null ? asked : typeof(Object).Assembly.GetType("UnityEngine." + kind);
            if (native == null || asked == null || !asked.IsAssignableFrom(native) || native.IsAbstract || native == typeof(Object)) return null;
            var key = (Path.GetFullPath(file), native);
            if (loaded.TryGetValue(key, out var o) && o) return o;
            string name = Path.GetFileNameWithoutExtension(file);
            if (native == typeof(Texture2D))
            {
                var t = new Texture2D(2, 2) { name = name };
                try { t.LoadImage(File.ReadAllBytes(file)); } catch (Exception e) { Debug.LogWarning($"[Resources] {file}: {e.Message}"); }
                o = t;
            }
            else if (native == typeof(AudioClip)) { o = AudioClip.Create(name, 1, 1, 44100, false); }
            // A custom render texture asset comes with the material that updates it.
            else if (native == typeof(CustomRenderTexture)) o = new CustomRenderTexture(1, 1) { material = new Material(Shader.Find(name)) };
            else if (native == typeof(Shader)) o = Shader.Find(name);
            else o = Blank(native, name, file);
            if (!o) return null;
            o.name = name;
            assets.Add(o);
            return loaded[key] = o;
        }

        // A new, empty object of an engine type: its parameterless constructor, else one taking a shader, a string
        // (a text asset's text, from the file) or sizes (1 each).
        internal static Object Blank(Type t, string name, string file = null)
        {
            const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            if (t == null || t.IsAbstract || !typeof(Object).IsAssignableFrom(t)) return null;
            Object o = null;
            if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
            else foreach (var c in t.GetConstructors(All).OrderBy(c => c.GetParameters().Length))
                {
                    var ps = c.GetParameters();
                    object[] args = null;
                    if (ps.Length == 0) args = new object[0];
                    else if (ps.Length == 1 && ps[0].ParameterType == typeof(Shader)) args = new object[] { Shader.Find("Standard") };
                    else if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) args = new object[] { file != null ? File.ReadAllText(file) : "" };
                    else if (ps.All(p => p.ParameterType == typeof(int))) args = ps.Select(p => (object)1).ToArray();
                    if (args == null) continue;
                    o = (Object)c.Invoke(args);
                    break;
                }
            if (o) o.name = name;
            return o;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();
        [SerializeField] bool m_Supported = true;

        Shader() { }

        /// <summary>
        /// This is always true, with one pass and one sub-shader, whereas Unity reports these
        /// values from the shader as loaded on the device.
        /// </summary>
        public bool isSupported => m_Supported;
        public int passCount => 1;
        public int subshaderCount => 1;
        // No shader source is kept here, so no sub-shader carries tags.
        public UnityEngine.Rendering.ShaderTagId FindSubshaderTagValue(int subshaderIndex, UnityEngine.Rendering.ShaderTagId tagName) => default;

        // Every name gives a shader (the same object each time).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (byName)
            {
                if (byName.TryGetValue(name, out var s) && s) return s;
                // Unity returns null for a name that no shader has; here such a name gets a new
                // shader of its own.
                return byName[name] = new Shader { name = name };
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count + 1; return id; }
        }

        /// <summary>
        /// The texture is only stored in this table, whereas Unity binds it for every shader that
        /// reads that property.
        /// </summary>
        public static void SetGlobalTexture(int nameID, Texture value) => globalTextures[nameID] = value;
    }
}
