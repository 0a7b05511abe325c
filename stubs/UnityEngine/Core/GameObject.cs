// Stand-in of the Unity engine (not Unity's code): GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name ?? "";
            m_Transform = (Transform)AddComponentInternal(typeof(Transform), true);
            PlayerLoop.s_Objects.Add(this);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any number is taken as a layer and any string as a tag, whereas Unity refuses a layer
        /// outside 0 to 31 and a tag not defined in the project.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GO.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) PlayerLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => AddComponentInternal(componentType, false);

        internal Component AddComponentInternal(Type t, bool clone)
        {
            if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract || (t == typeof(Transform) && m_Transform != null))
            { Debug.LogError($"AddComponent: can't add a component of type {t} to '{m_Name}'"); return null; }
            // DisallowMultipleComponent is never checked, so a second such component is added,
            // whereas Unity refuses it.
            if (!clone)
                foreach (var rc in t.GetCustomAttributes<RequireComponent>(true))
                    if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponentInternal(rc.m_Type0, false);
            var prev = s_Constructing; s_Constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(t, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_Constructing = prev; }
            c.m_GO = this;
            m_Components.Add(c);
            PlayerLoop.Register(c);
            if (!clone) PlayerLoop.Refresh(c);
            return c;
        }

        // ---- component look-ups (depth-first, the object itself first) ----
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();

        static void Walk(GameObject g, Type t, bool all, bool active, List<Component> into, bool one)
        {
            if (!all && !active) return;
            foreach (var c in g.m_Components) if (!c.m_Destroyed && t.IsInstanceOfType(c)) { into.Add(c); if (one) return; }
            foreach (var ch in g.m_Transform.m_Children.ToArray())
            {
                if (one && into.Count > 0) return;
                Walk(ch.m_GO, t, all, active && ch.m_GO.m_ActiveSelf, into, one);
            }
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(1); Walk(this, type, includeInactive, activeInHierarchy, l, true); return l.FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Walk(this, type, includeInactive, activeInHierarchy, l, false); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GO.activeInHierarchy) { var c = t.m_GO.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    }

    public partial class Component : Object
    {
        internal GameObject m_GO = GameObject.s_Constructing;
        internal bool m_Awoken, m_EnabledCalled, m_Started;
        internal long m_Seq;
        internal int m_Order;
        internal bool EnabledFlag => !(this is Behaviour b) || b.m_Enabled;

        public GameObject gameObject => m_GO;
        public Transform transform => m_GO?.m_Transform;
        public bool CompareTag(string tag) => m_GO.CompareTag(tag);
        public T GetComponent<T>() => m_GO.GetComponent<T>();
        public T[] GetComponents<T>() => m_GO.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GO.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GO.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GO.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (!m_Destroyed) PlayerLoop.Refresh(this); }
        }
        public bool isActiveAndEnabled => m_EnabledCalled && !m_Destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);
        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time);
    }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        /// <summary>A GameObject with a MeshFilter, MeshRenderer and a collider. Only the quad (1x1 in XY,
        /// facing -Z) has a real mesh; the other kinds get an empty one.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad)
            {
                mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Every kind but the sphere gets a box collider here, a flat one for the quad, whereas
            // Unity gives capsules and cylinders a CapsuleCollider and planes and quads a
            // MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            return go;
        }
    }
}
