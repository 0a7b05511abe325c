// Stand-in of the Unity engine (not Unity's code): UnityEngine.Object, its destroyed-equals-null rule,
// Destroy/DestroyImmediate, Instantiate (a deep clone of a GameObject tree) and FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int s_NextId;
        readonly int m_Id = Interlocked.Increment(ref s_NextId);
        internal volatile bool m_Destroyed;
        internal string m_Name = "";

        public string name
        {
            get => this is Component c && c.m_GO != null ? c.m_GO.m_Name : m_Name;
            set { if (this is Component c && c.m_GO != null) c.m_GO.m_Name = value ?? ""; else m_Name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Hook for assets that hold resources: runs once when the object is destroyed.</summary>
        internal virtual void OnObjectDestroyed() { }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            // allowDestroyingAssets is ignored, so assets are destroyed like scene objects,
            // whereas Unity refuses to destroy an asset unless it is true.
            PlayerLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target) { } // there is a single scene; nothing is unloaded

        // ---- finding ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (var go in PlayerLoop.s_Objects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) r.Add(go);
                foreach (var c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) r.Add(c);
            }
            return r.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);

        /// <summary>Copy of a non-GameObject asset (Mesh, Material...): fields copied, arrays and lists duplicated.
        /// Types that hold other state may override it.</summary>
        internal virtual Object CloneAsset()
        {
            var o = (Object)MemberwiseClone();
            Unsafe_SetId(o);
            for (var t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(o);
                    if (v is Array a) f.SetValue(o, a.Clone());
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(o, Activator.CreateInstance(v.GetType(), l));
                }
            return o;
        }
        static readonly FieldInfo s_IdField = typeof(Object).GetField(nameof(m_Id), BindingFlags.Instance | BindingFlags.NonPublic);
        static void Unsafe_SetId(Object o) { s_IdField.SetValue(o, Interlocked.Increment(ref s_NextId)); o.m_Destroyed = false; }

        static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 p, Quaternion r)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GO;
            if (srcGo == null)
            {
                var copy = original.CloneAsset();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var gos = new List<(GameObject src, GameObject dst)>();
            GameObject root = CloneTree(srcGo, map, pairs, gos);
            root.m_Name = srcGo.m_Name + "(Clone)";
            foreach (var (s, d) in pairs) ObjectCloner.CopyFields(s, d, map);
            // place the clone
            var st = srcGo.transform; var rt = root.transform;
            rt.m_LocalScale = st.m_LocalScale;
            if (pose.HasValue) { rt.SetParentInternal(parent); rt.SetPositionAndRotation(pose.Value.p, pose.Value.r); }
            else if (parent != null && !worldSpace) { rt.m_LocalPosition = st.m_LocalPosition; rt.m_LocalRotation = st.m_LocalRotation; rt.SetParentInternal(parent); }
            else { rt.SetParentInternal(parent); rt.SetPositionAndRotation(st.position, st.rotation); }
            // wake the clone
            foreach (var (s, d) in gos) d.m_ActiveSelf = s.m_ActiveSelf;
            PlayerLoop.RefreshTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs, List<(GameObject, GameObject)> gos)
        {
            var go = new GameObject(src.m_Name) { m_ActiveSelf = false, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            map[src] = go; gos.Add((src, go));
            var t = go.transform; var s = src.transform;
            map[s] = t;
            t.m_LocalPosition = s.m_LocalPosition; t.m_LocalRotation = s.m_LocalRotation; t.m_LocalScale = s.m_LocalScale;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var d = go.AddComponentInternal(c.GetType(), false);
                map[c] = d; pairs.Add((c, d));
            }
            foreach (var ch in s.m_Children.ToArray())
            {
                var cg = CloneTree(ch.m_GO, map, pairs, gos);
                cg.transform.m_LocalPosition = ch.m_LocalPosition; cg.transform.m_LocalRotation = ch.m_LocalRotation; cg.transform.m_LocalScale = ch.m_LocalScale;
                cg.transform.SetParentInternal(t);
            }
            return go;
        }
    }

    /// <summary>Field copy for Instantiate: Unity's serialized fields for scripts, every field for engine types;
    /// references to objects inside the copied tree are remapped to their copies.</summary>
    internal static class ObjectCloner
    {
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_All = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_Core = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        static FieldInfo[] AllFields(Type t)
        {
            lock (s_All)
            {
                if (s_All.TryGetValue(t, out var f)) return f;
                var l = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object) && !s_Core.Contains(b); b = b.BaseType)
                    l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(x => !x.IsLiteral));
                return s_All[t] = l.ToArray();
            }
        }
        static bool IsEngine(Type t) => t.Assembly == Engine;

        internal static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            bool engine = IsEngine(src.GetType());
            foreach (var f in engine ? AllFields(src.GetType()) : SerializedFields.Of(src.GetType()))
            {
                if (s_Core.Contains(f.DeclaringType)) continue;
                if (!engine && !Serializable(f.FieldType)) continue;
                f.SetValue(dst, Copy(f.GetValue(src), map, engine, 0));
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsEngine(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Copy(object v, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case string _: return v;
                case Array a:
                    {
                        var et = a.GetType().GetElementType();
                        if (et.IsPrimitive || et.IsEnum) return a.Clone();
                        if (a.Rank != 1) return engine ? a.Clone() : v;
                        var r = Array.CreateInstance(et, a.Length);
                        for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map, engine, depth + 1), i);
                        return r;
                    }
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var r = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src) r.Add(Copy(e, map, engine, depth + 1));
                return r;
            }
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t)) return v; // shared as is
            if (!engine && !IsEngine(t) && !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            var fields = engine || IsEngine(t) ? AllFields(t) : SerializedFields.Of(t);
            if (t.IsValueType && !fields.Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && !f.FieldType.IsValueType)) return v;
            object copy = t.IsValueType ? System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v) : null;
            if (copy == null) { var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); copy = ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            foreach (var f in fields) f.SetValue(copy, Copy(f.GetValue(v), map, engine, depth + 1));
            return copy;
        }
    }
}

namespace UnityEngine
{
    /// <summary>A data asset that is not on a GameObject.</summary>
    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity's CreateInstance also calls the new object's Awake and
        /// OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
