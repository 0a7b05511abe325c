/*
 * Drives a chain of bones from simulated tail points. Setup walks the hierarchy under the root,
 * parents before children, and records each bone's rest rotation and a local tail. Each frame,
 * Update puts every simulated bone back to that rest rotation. LateUpdate then runs a fixed-rate
 * spring integration per tail, with stiffness, angle limits and colliders applied in Constrain and
 * ApplyLimit. It then rotates each bone toward its simulated tail. The static multipliers and Mode
 * flags are shared by every instance, and GlobalStiffness and GlobalBounce are also read by
 * VTVrmSpring.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// PhysBone-style spring chain. Global static settings are set by the app.
    /// </summary>
    [DefaultExecutionOrder(10000)] // after other drivers so the bone rotation wins
    public class VTSpringBone : MonoBehaviour
    {
        /// <summary>
        /// Selects which branch of ApplyLimit runs; Hinge and Polar share the basis-and-tangent
        /// path and differ only in whether the second angle is zeroed.
        /// </summary>
        public enum Limit
        {
            None,     // free swing
            Angle,    // cone of maxAngleX around the limit axis
            Hinge,    // swing in one plane, up to maxAngleX
            Polar,    // maxAngleX on one axis, maxAngleZ on the other
        }

        /// <summary>Global stiffness multiplier, set by the app.</summary>
        public static float GlobalStiffness = 1f;
        /// <summary>Global bounce multiplier, set by the app.</summary>
        public static float GlobalBounce = 1f;
        /// <summary>Behaviour bit flags, set by the app.</summary>
        public static int Mode = 5;

        /// <summary>1 = stiffness is applied; any other value leaves it out.</summary>
        [Header("PhysBone semantics (copied by the exporter)")]
        public int integrationType = 0;
        /// <summary>0 = gravity as acceleration, 1 and up = gravity bends the bone's rest direction.</summary>
        public int version = 0;
        /// <summary>PhysBone MultiChildType (0 Ignore / 1 First / 2 Average) decides what a bone with >1 children does.</summary>
        public int multiChildType = 0;

        /// <summary>
        /// Clamped to 0..1 and used as the slerp weight between the rest direction and the
        /// simulated direction, so 0.5 applies half of the simulated swing.
        /// </summary>
        [Tooltip("Global multiplier, set by the app (0 = frozen to rest pose).")]
        public float strength = 1f;
        /// <summary>
        /// A listed child and its whole subtree are skipped by Collect, and the child does not
        /// count toward Kids for multi-child handling.
        /// </summary>
        public List<Transform> ignoreTransforms = new();
        [Range(0f, 1f)] public float pull = 0.2f;
        [Range(0f, 1f)] public float spring = 0.2f;
        [Range(0f, 1f)] public float stiffness = 0.2f;
        public float maxAngleX = 45f;
        public float maxAngleZ = 45f;
        public List<VTSpringCollider> colliders = new();

        /// <summary>Root of the chain (defaults to this component's object).</summary>
        public Transform rootTransform;
        /// <summary>
        /// Used only for bones with no unignored child; left at zero, such leaves get no node at
        /// all.
        /// </summary>
        [Tooltip("Local offset of a virtual tail added to leaf bones (PhysBone Endpoint Position).")]
        public Vector3 endpointPosition = Vector3.zero;
        [Range(-1f, 1f)] public float gravity;
        [Range(0f, 1f)] public float gravityFalloff;
        [Range(0f, 1f)] public float immobile;
        /// <summary>
        /// Each curve is sampled at the node's t and multiplies its matching base value; a null or
        /// keyless curve leaves the base value unchanged.
        /// </summary>
        public AnimationCurve pullCurve, springCurve, stiffnessCurve, gravityCurve, immobileCurve, radiusCurve;
        /// <summary>
        /// Scaled by the root's lossyScale.x before it is passed to the colliders as the tail
        /// radius.
        /// </summary>
        public float radius = 0f;
        public Limit limitType = Limit.None;
        /// <summary>
        /// Euler angles applied in the bone's own frame to tilt the limit axis away from the rest
        /// direction.
        /// </summary>
        public Vector3 limitRotation = Vector3.zero;

        // ---------------- runtime ----------------
        readonly List<Node> nodes = new();

        /// <summary>
        /// Simulated state for one bone; cur and vel are world-space tail position and velocity,
        /// and localTail is fixed in the bone's local space.
        /// </summary>
        class Node
        {
            public Transform bone;
            public Vector3 localTail;
            public Quaternion localRest;
            public Vector3 cur, prev, vel;
            public Vector3 lastHead;
            public bool hasHead;
            public float t; // 0 root → 1 tip
        }

        /// <summary>
        /// Sets the substep count; at dt 0.02 s, CeilToInt(2.4) gives 3 substeps of about 0.0067 s
        /// each.
        /// </summary>
        const float StepRate = 120f; // fixed physics step (Hz), independent of framerate/scene dt
        Transform root;
        Vector3 lastRootPos;
        bool ready;

        void OnEnable() => Setup();

        public void Setup()
        {
            nodes.Clear();
            // Setup can rebuild at any time, and it captures localRest from the current pose, so
            // it should run while the bones are at their rest pose.
            root = rootTransform != null ? rootTransform : transform;
            var ignore = new HashSet<Transform>(ignoreTransforms ?? new());
            int maxDepth = 1;
            var list = new List<(Transform b, Transform child, int depth)>();
            Collect(root, 0, ignore, list, ref maxDepth);
            foreach (var (b, child, depth) in list)
            {
                var kids = Kids(b, ignore);
                Vector3 tail;
                if (kids.Count > 1)
                {
                    // A skipped bone gets no node, so Update never resets it and LateUpdate never
                    // rotates it.
                    if (multiChildType == 0) continue; // Ignore: the bone stays rigid
                    // First/Average: the tail points at the first child or at the children's mean position.
                    tail = multiChildType == 2
                        ? b.InverseTransformPoint(kids.Aggregate(Vector3.zero, (a, t) => a + t.position) / kids.Count)
                        : b.InverseTransformPoint(kids[0].position);
                }
                else tail = child != null ? b.InverseTransformPoint(child.position) : endpointPosition;

                var n = new Node { bone = b, localTail = tail, localRest = b.localRotation,
                    t = maxDepth > 0 ? (depth + 1f) / maxDepth : 1f };
                // A tail that coincides with the bone position gives no direction to rotate
                // around, so the bone is dropped.
                if (n.localTail.sqrMagnitude < 1e-10f) continue;
                n.cur = n.prev = b.TransformPoint(n.localTail);
                n.vel = Vector3.zero;
                nodes.Add(n);
            }
            lastRootPos = root.position;
            ready = true;
        }

        static List<Transform> Kids(Transform b, HashSet<Transform> ignore)
        {
            var l = new List<Transform>();
            for (int i = 0; i < b.childCount; i++)
            {
                var c = b.GetChild(i);
                if (!ignore.Contains(c)) l.Add(c);
            }
            return l;
        }

        /// <summary>
        /// Depth-first and pre-order, so every parent is listed before its descendants; LateUpdate
        /// depends on this order, because a child's head must reflect its parent's new rotation.
        /// </summary>
        void Collect(Transform b, int depth, HashSet<Transform> ignore, List<(Transform, Transform, int)> outList, ref int maxDepth)
        {
            Transform next = null;
            for (int i = 0; i < b.childCount; i++)
            {
                var c = b.GetChild(i);
                if (ignore.Contains(c)) continue;
                if (next == null) next = c;
            }
            if (next != null)
                outList.Add((b, next, depth));
            else if (endpointPosition != Vector3.zero)
                outList.Add((b, null, depth)); // virtual leaf = PhysBone endpoint

            // Counts leaves too, so maxDepth is the deepest level visited plus one, even when that
            // level produced no node.
            maxDepth = Mathf.Max(maxDepth, depth + 1);
            for (int i = 0; i < b.childCount; i++)
            {
                var c = b.GetChild(i);
                if (!ignore.Contains(c)) Collect(c, depth + 1, ignore, outList, ref maxDepth);
            }
        }

        void Update()
        {
            if (!ready) return;
            // Restore the rest pose in Update so other drivers read the rest pose,
            // not last frame's simulated one.
            foreach (var n in nodes) n.bone.localRotation = n.localRest;
        }

        static float Eval(AnimationCurve c, float t, float v) => c != null && c.length > 0 ? v * c.Evaluate(t) : v;

        void LateUpdate()
        {
            if (!ready) return;

            // The clamp keeps a frame hitch from feeding more than 0.05 s into the integration.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt * StepRate), 1, 8);
            float sdt = dt / steps;
            Vector3 rootDelta = root.position - lastRootPos;
            lastRootPos = root.position;
            // Only the X axis of the root scale is used, so non-uniform scale is ignored for the
            // collision radius.
            float scale = Mathf.Abs(root.lossyScale.x);
            float blend = Mathf.Clamp01(strength);
            // The floor of 0.05 keeps some pull toward the rest tail even if the app sets the
            // global stiffness to zero.
            float stiffK = Mathf.Max(0.05f, GlobalStiffness);
            float bounceK = Mathf.Max(0f, GlobalBounce);

            foreach (var n in nodes)
            {
                Vector3 head = n.bone.position;
                Vector3 tail = n.bone.TransformPoint(n.localTail);
                Vector3 dir = tail - head;
                float len = dir.magnitude;
                if (len < 1e-6f) continue;
                dir /= len;
                Vector3 restWorldDir = dir;

                float immo = Mathf.Clamp01(Eval(immobileCurve, n.t, immobile));
                // Carries the tail along with the root's translation; at immo 1 a moving root
                // causes no lag or swing from that motion.
                n.cur += rootDelta * immo;
                if ((Mode & 2) != 0 && n.hasHead) n.cur += head - n.lastHead; // follow the head's movement
                n.lastHead = head; n.hasHead = true;
                float pullV = Mathf.Clamp01(Eval(pullCurve, n.t, pull));
                float springV = Mathf.Clamp01(Eval(springCurve, n.t, spring) * bounceK);
                float stiffV = integrationType == 1
                    ? Mathf.Clamp01(Eval(stiffnessCurve, n.t, stiffness) * stiffK) : 0f;

                // Pull maps to an attraction rate from 20 to 420; at pull 0.2 and GlobalStiffness
                // 1, this gives 100.
                float attr = Mathf.Lerp(20f, 420f, pullV) * stiffK; // per second²
                // Higher spring lowers damping; at spring 0.2 and GlobalBounce 1, this gives 16 −
                // 14.8·0.2 = 13.04 per second.
                float damping = Mathf.Lerp(16f, 1.2f, springV);   // 1/s
                float g = Eval(gravityCurve, n.t, gravity);
                Vector3 gDir = g >= 0 ? Vector3.down : Vector3.up;
                // Weakens gravity when the bone already points along it; with gravityFalloff 1 and
                // a bone aimed straight down, falloff is 0.
                float falloff = 1f - gravityFalloff * Mathf.Max(0f, Vector3.Dot(dir, gDir));
                Vector3 push = Vector3.zero;
                if (version >= 1) // gravity bends the rest direction
                {
                    dir = Vector3.Slerp(dir, gDir, Mathf.Clamp01(Mathf.Abs(g) * falloff)).normalized;
                    tail = head + dir * len;
                }
                else push = gDir * (Mathf.Abs(g) * falloff * 4f); // gravity as acceleration
                // Keeps the per-substep stiffness blend independent of the step size; at stiffV 1
                // and sdt 1/60 it is 0.6.
                float stiffBlend = 1f - Mathf.Pow(1f - stiffV * 0.6f, sdt * 60f);
                float velDamp = Mathf.Exp(-damping * sdt);
                float rad = Eval(radiusCurve, n.t, radius) * scale;

                for (int i = 0; i < steps; i++)
                {
                    // Semi-implicit Euler step: velocity is updated first, then position.
                    Vector3 acc = (tail - n.cur) * attr + push;
                    n.vel = (n.vel + acc * sdt) * velDamp;
                    Vector3 prevPos = n.cur;
                    n.cur += n.vel * sdt;

                    // Mode bit 16 switches stiffness off even when integrationType is 1.
                    Constrain(n, head, dir, len, (Mode & 16) != 0 ? 0f : stiffBlend, rad);

                    // Bit 4 (set by the default Mode of 5) removes radial velocity; otherwise
                    // velocity is rebuilt from the constrained position change, Verlet-style.
                    if ((Mode & 4) != 0)
                    {
                        Vector3 outward = (n.cur - head).normalized;
                        n.vel -= Vector3.Dot(n.vel, outward) * outward; // drop the velocity along the bone
                    }
                    else
                        n.vel = (n.cur - prevPos) / sdt; // velocity from the position change
                    if ((Mode & 1) != 0) // cap the velocity
                    {
                        // Caps speed at 40 bone lengths per second.
                        float cap = len * 40f;
                        if (n.vel.sqrMagnitude > cap * cap) n.vel = n.vel.normalized * cap;
                    }
                }

                Vector3 target = Vector3.Slerp(restWorldDir, (n.cur - head).normalized, blend);
                // The delta is applied on top of the pose restored in Update and any changes other
                // drivers made since then; at blend 0 it is the identity.
                n.bone.rotation = Quaternion.FromToRotation(restWorldDir, target) * n.bone.rotation;
            }
        }

        /// <summary>Keeps the bone length and applies stiffness, angle limits and colliders.</summary>
        void Constrain(Node n, Vector3 head, Vector3 restDir, float len, float stiff, float rad)
        {
            // Order matters: stiffness, then limits, then colliders, so a collider can push the
            // tail back outside the limit range.
            Vector3 dir = n.cur - head;
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : restDir;
            // Pull the direction toward the rest shape; the limits below are applied after it.
            if (stiff > 0f) { dir = Vector3.Slerp(dir, restDir, stiff).normalized; }
            if (limitType != Limit.None) dir = ApplyLimit(n, restDir, dir);

            Vector3 p = head + dir * len;
            // Mode bit 8 turns collisions off; a collider the rest pose already lies in is skipped.
            if (colliders != null && (Mode & 8) == 0)
            {
                Vector3 restTail = head + restDir * len;
                foreach (var c in colliders)
                {
                    if (c == null || !c.isActiveAndEnabled) continue;
                    Vector3 restProbe = restTail;
                    // Resolve receives a copy of the rest tail, so that probe does not change p;
                    // when p is pushed, it is put back on the bone-length sphere.
                    if (!c.Resolve(ref restProbe, rad) && c.Resolve(ref p, rad))
                    {
                        p = head + (p - head).normalized * len;
                    }
                }
            }
            n.cur = p;
        }

        Vector3 ApplyLimit(Node n, Vector3 restDir, Vector3 dir)
        {
            // Conjugating by the bone's world rotation applies limitRotation about the bone's
            // local axes, expressed in world space.
            Quaternion worldRot = n.bone.rotation * Quaternion.Euler(limitRotation) * Quaternion.Inverse(n.bone.rotation);
            Vector3 axis = (worldRot * restDir).normalized;

            switch (limitType)
            {
                case Limit.Angle:
                {
                    if (maxAngleX >= 180f) return dir;
                    float a = Vector3.Angle(axis, dir);
                    if (a <= maxAngleX) return dir;
                    // Pulls the direction back onto the cone's edge; a 90° swing with maxAngleX 45
                    // slerps halfway, to 45°.
                    return Vector3.Slerp(axis, dir, maxAngleX / a).normalized;
                }
                default:
                {
                    Vector3 bi = Vector3.ProjectOnPlane(worldRot * n.bone.right, axis).normalized;
                    if (bi.sqrMagnitude < 1e-6f) bi = Vector3.Cross(axis, Vector3.up).normalized;
                    Vector3 bj = Vector3.Cross(axis, bi);
                    // The floor treats directions at or behind the plane perpendicular to the axis
                    // as just in front of it, so the angles stay below 90°.
                    float dz = Mathf.Max(1e-4f, Vector3.Dot(dir, axis));
                    float azimuth = Mathf.Atan2(Vector3.Dot(dir, bj), dz) * Mathf.Rad2Deg;
                    float elevation = Mathf.Atan2(Vector3.Dot(dir, bi), dz) * Mathf.Rad2Deg;
                    if (limitType == Limit.Hinge)
                    {
                        azimuth = Mathf.Clamp(azimuth, -maxAngleX, maxAngleX);
                        // Hinge keeps only the swing toward bj, so the result lies in the plane of
                        // axis and bj.
                        elevation = 0f;
                    }
                    else
                    {
                        azimuth = Mathf.Clamp(azimuth, -maxAngleX, maxAngleX);
                        elevation = Mathf.Clamp(elevation, -maxAngleZ, maxAngleZ);
                    }
                    // Keeps the tangents finite; 89° is the largest swing the tangent rebuild can
                    // produce.
                    azimuth = Mathf.Clamp(azimuth, -89f, 89f);
                    elevation = Mathf.Clamp(elevation, -89f, 89f);
                    // Rebuilds the direction from the two angles; an azimuth of 30° adds bj·0.577
                    // to the axis.
                    Vector3 r = axis + bj * Mathf.Tan(azimuth * Mathf.Deg2Rad) + bi * Mathf.Tan(elevation * Mathf.Deg2Rad);
                    return r.normalized;
                }
            }
        }

        void OnDisable()
        {
            // Skips destroyed bones so that disabling after hierarchy changes does not throw.
            foreach (var n in nodes) if (n.bone) n.bone.localRotation = n.localRest;
        }
    }
}
