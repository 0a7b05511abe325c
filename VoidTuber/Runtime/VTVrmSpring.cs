/*
 * Simulates simpler spring bones, one step per frame, for every bone under each root. Setup builds
 * a joint per bone with a rest rotation, a bone axis and a length, parents first. Update restores
 * rest rotations. LateUpdate moves each tail by inertia, stiffness toward the rest axis and
 * gravity, keeps the tail at its length, pushes it out of sphere colliders, and rotates the bone
 * toward it. Tails are stored relative to center when it is set, so moving that transform carries
 * them along. Stiffness and drag are scaled by VTSpringBone's global multipliers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// Simplified VRM 0.x style secondary motion (spring bones with sphere colliders).
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class VTVrmSpring : MonoBehaviour
    {
        public float stiffness = 1f;
        /// <summary>Gravity direction (VRM: -Y).</summary>
        public Vector3 gravityDir = new Vector3(0, -1, 0);
        public float gravityPower;
        [Range(0f, 1f)] public float drag = 0.4f;
        public List<Transform> rootBones = new();
        public float hitRadius = 0.02f;
        /// <summary>
        /// Each sphere radius is scaled by the largest absolute axis of its transform's lossyScale.
        /// </summary>
        public List<Sphere> colliders = new();
        public Transform center;
        public float strength = 1f;

        [System.Serializable]
        public class Sphere
        {
            public Transform transform;
            public Vector3 offset;
            public float radius;
        }

        class Joint
        {
            public Transform bone;
            public Quaternion localRest;
            public Vector3 boneAxis;      // child local pos normalized
            public float length;
            public Vector3 tail, prevTail; // world, or center-space when center != null
            public float hitRadius;
        }

        readonly List<Joint> joints = new();
        bool ready;

        void Start() => Setup();

        public void Setup()
        {
            joints.Clear();
            foreach (var rb in rootBones)
                if (rb) Collect(rb);
            ready = joints.Count > 0;
        }

        void Collect(Transform t)
        {
            Vector3 axis;
            if (t.childCount == 0)
            {
                // Leaf: a virtual child a short way further along the bone.
                Vector3 parentPos = t.parent ? t.parent.position : t.position - t.up;
                // A leaf with no parent falls back to extending along its own up axis.
                Vector3 outward = (t.position - parentPos).normalized;
                axis = Vector3.Scale(t.InverseTransformPoint(t.position + outward * 0.07f * UniformScale(t)), t.lossyScale);
            }
            else
            {
                // Only the first child sets the axis, but every child is still collected as its
                // own joint.
                var child = t.GetChild(0);
                // Only the first child sets the bone axis. Its local position is in the bone's
                // space, so the bone's scale makes the length a world-space distance.
                axis = Vector3.Scale(child.localPosition, t.lossyScale);
            }

            var j = new Joint
            {
                bone = t,
                localRest = t.localRotation,
                boneAxis = axis.normalized,
                length = axis.magnitude,
                hitRadius = hitRadius * UniformScale(t),
            };
            Vector3 worldTail = t.TransformPoint(axis);
            j.prevTail = j.tail = ToCenter(worldTail);
            // Zero-length joints are dropped, but their children are still collected.
            if (j.length > 1e-6f) joints.Add(j);

            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i));
        }

        static float UniformScale(Transform t)
        {
            var s = t.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        Vector3 ToCenter(Vector3 world) => center ? center.InverseTransformPoint(world) : world;
        Vector3 ToWorld(Vector3 c) => center ? center.TransformPoint(c) : c;

        void Update()
        {
            if (!ready) return;
            foreach (var j in joints) j.bone.localRotation = j.localRest;
        }

        void LateUpdate()
        {
            if (!ready) return;
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            float blend = Mathf.Clamp01(strength);
            // The multiplier is floored at 0.05, and scaling by dt makes the stiffness term a
            // per-frame displacement along the rest axis.
            float stiff = stiffness * dt * Mathf.Max(0.05f, VTSpringBone.GlobalStiffness);
            // Higher GlobalBounce keeps more of the previous motion; with drag 0.4, bounce 1 gives
            // 0.6 and bounce 2 gives 0.92.
            float damping = Mathf.Clamp01(1f - drag * Mathf.Max(0.2f, 2f - VTSpringBone.GlobalBounce));
            Vector3 gravity = gravityDir.normalized * (gravityPower * dt);

            foreach (var j in joints)
            {
                var bone = j.bone;
                Quaternion parentRot = bone.parent ? bone.parent.rotation : Quaternion.identity;
                Quaternion target = parentRot * j.localRest;

                Vector3 tail = ToWorld(j.tail), prev = ToWorld(j.prevTail);
                Vector3 head = bone.position;
                Vector3 next = tail + (tail - prev) * damping + target * j.boneAxis * stiff + gravity;
                // Puts the tail back at the bone length from the head before collisions run.
                next = head + (next - head).normalized * j.length;
                next = Collide(head, next, j.length, j.hitRadius);

                j.prevTail = ToCenter(tail);
                j.tail = ToCenter(next);

                Vector3 from = target * j.boneAxis;
                // Rotates from the rest-pose axis to the new tail, on top of the rest orientation;
                // blend below 1 slerps from the rest pose.
                Quaternion to = Quaternion.FromToRotation(from, next - head) * target;
                bone.rotation = blend >= 1f ? to : Quaternion.Slerp(target, to, blend);
            }
        }

        Vector3 Collide(Vector3 head, Vector3 tail, float length, float jointRadius)
        {
            foreach (var c in colliders)
            {
                if (c == null || !c.transform) continue;
                Vector3 cc = c.transform.TransformPoint(c.offset);
                float r = jointRadius + c.radius * UniformScale(c.transform);
                Vector3 d = tail - cc;
                if (d.sqrMagnitude > r * r) continue;
                Vector3 n = d.normalized;
                // The tail is moved to the sphere's surface along the line from the centre, then
                // reprojected to the bone length; a later sphere can push it back into an earlier
                // one.
                tail = head + (cc + n * r - head).normalized * length;
            }
            return tail;
        }

        void OnDisable()
        {
            if (!ready) return;
            // Runs only after a successful Setup and skips destroyed bones.
            foreach (var j in joints) if (j.bone) j.bone.localRotation = j.localRest;
        }
    }
}
