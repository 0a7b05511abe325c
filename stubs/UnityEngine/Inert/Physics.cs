// Stand-in of the Unity engine (not Unity's code): rigid bodies and colliders. Real: a Rigidbody moves
// its transform by its velocity, gravity and forces each physics step. Inert: there are no collisions.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public static partial class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
    }

    public partial class Rigidbody : Component
    {
        static readonly List<Rigidbody> bodies = new();
        [SerializeField] float m_Mass = 1f, m_Drag, m_AngularDrag = 0.05f;
        [SerializeField] bool m_UseGravity = true, m_IsKinematic;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;
        Vector3 accel;
        // The first body joins the physics step to the player loop (PlayerLoop.FixedStepHook).
        static Rigidbody() => PlayerLoop.FixedStepHook += Tick;
        public Rigidbody() { lock (bodies) bodies.Add(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float drag { get => m_Drag; set => m_Drag = value; }
        public float angularDrag { get => m_AngularDrag; set => m_AngularDrag = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetection; set => m_CollisionDetection = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }

        /// <summary>One physics step of dt seconds (after FixedUpdate) for every live body on an active object.</summary>
        internal static void Tick(float dt)
        {
            Rigidbody[] all;
            lock (bodies) { bodies.RemoveAll(b => !b); all = bodies.ToArray(); }
            foreach (var b in all) if (b && b.gameObject.activeInHierarchy) b.Step(dt);
        }

        void Step(float dt)
        {
            if (m_IsKinematic) { accel = Vector3.zero; return; }
            // Unlike Unity, nothing stops a body at a collider, so it keeps moving by v·dt every
            // step. For example, falling from rest with default gravity and dt 0.02, it gains
            // −0.1962 in speed and moves down about 0.0039 in the first step.
            var v = velocity + (accel + (m_UseGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= 1f / (1f + m_Drag * dt);
            var w = angularVelocity * (1f / (1f + m_AngularDrag * dt));
            velocity = v; angularVelocity = w; accel = Vector3.zero;
            var t = transform;
            t.position += v * dt;
            float ang = w.magnitude * dt * Mathf.Rad2Deg;
            if (ang > 0f) t.rotation = Quaternion.AngleAxis(ang, w.normalized) * t.rotation;
        }
    }

    public partial class Collider : Component { }

    public partial class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
    }

    public partial class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
    }

    /// <summary>A contact report (never raised: the stand-in has no collisions).</summary>
    public partial class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }
}
