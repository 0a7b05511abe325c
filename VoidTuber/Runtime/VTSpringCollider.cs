using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// Sphere, capsule or plane collider used by VTSpringBone.
    /// Bones are kept outside the shape (or inside, if enabled).
    /// </summary>
    public class VTSpringCollider : MonoBehaviour
    {
        public enum Shape { Sphere, Capsule, Plane }

        public Transform rootTransform;
        public Shape shapeType = Shape.Sphere;
        public float radius = 0.05f;
        [Tooltip("Total capsule height including the round ends (PhysBone convention).")]
        public float height = 0.1f;
        public Vector3 position = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        [Tooltip("Keep bones inside the shape instead of outside.")]
        public bool insideBounds = false;

        Transform Root => rootTransform != null ? rootTransform : transform;

        /// <summary>
        /// Moves point p (bone tail candidate) if it intersects the collider.
        /// Returns true when corrected. r = bone radius added to the collider.
        /// </summary>
        public bool Resolve(ref Vector3 p, float r)
        {
            var rt = Root;
            // Only X of the lossy scale is used, so non-uniform scale is treated as uniform.
            float s = Mathf.Abs(rt.lossyScale.x);
            Vector3 center = rt.TransformPoint(position);
            Quaternion rot = rt.rotation * rotation;
            float rr = radius * s;

            if (shapeType == Shape.Plane)
            {
                // Infinite plane through position with normal = local +Y;
                // points are pushed to the upper side.
                Vector3 n = rot * Vector3.up;
                float d = Vector3.Dot(p - center, n);
                // Signed distance below the bone radius lifts the point along the normal until it
                // sits r above the plane. insideBounds has no effect for planes.
                if (d < r) { p += n * (r - d); return true; }
                return false;
            }

            Vector3 c = center;
            if (shapeType == Shape.Capsule)
            {
                // height is total length including caps, so the segment half-length is half-height
                // minus radius. A height under 2 × radius makes it a sphere.
                float side = Mathf.Max(0f, height * s * 0.5f - rr);
                Vector3 axis = rot * Vector3.up;
                float tc = Mathf.Clamp(Vector3.Dot(p - center, axis), -side, side);
                c = center + axis * tc;
            }
            Vector3 dif = p - c;
            float dist = dif.magnitude;
            if (insideBounds)
            {
                // Keeps the whole bone radius inside. If the bone radius exceeds the shape radius,
                // points collapse onto the centre.
                float maxD = Mathf.Max(0f, rr - r);
                if (dist > maxD && dist > 1e-6f) { p = c + dif / dist * maxD; return true; }
                return false;
            }
            float min = rr + r;
            if (dist < min)
            {
                // A point exactly at the centre has no direction, so it is pushed straight up.
                Vector3 dir = dist > 1e-6f ? dif / dist : Vector3.up;
                p = c + dir * min;
                return true;
            }
            return false;
        }
    }
}
