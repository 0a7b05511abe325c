using System;
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// A contact's shape and collision filter, common to senders and receivers.
    ///
    /// Shape: sphere or capsule only. A capsule is described by its axis segment and radius.
    /// Radii and lengths are scaled by the transform's largest axis.
    /// </summary>
    public abstract class VTContact : MonoBehaviour
    {
        public enum Shape { Sphere, Capsule }

        public Transform rootTransform; // null = this GameObject
        public Shape shapeType;
        public float radius = 0.05f;
        public float height;            // capsule only; axis along local up
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public List<string> collisionTags = new List<string>();

        /// <summary>Set on a component the loader synthesised.</summary>
        [NonSerialized] public bool builtIn;

        public Transform Root => rootTransform ? rootTransform : transform;

        /// <summary>World-space axis endpoints and scaled radius; equal endpoints for a sphere.</summary>
        public void World(out Vector3 a, out Vector3 b, out float r)
        {
            var t = Root;
            var s = t.lossyScale;
            // The largest absolute axis is used, so non-uniform or mirrored scale never shrinks
            // the shape. For example, scale (1, 2, -3) gives m = 3 and radius 0.05 becomes 0.15.
            float m = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            r = radius * m;
            var centre = t.TransformPoint(position);
            // A capsule no taller than its diameter degenerates to a sphere. For example, radius
            // 0.05 with height 0.1 gives equal endpoints.
            if (shapeType == Shape.Capsule && height > radius * 2f)
            {
                var axis = t.rotation * rotation * Vector3.up;
                // The endpoints are the centres of the end spheres. Height 0.3 and radius 0.05
                // give half 0.1, scaled by m.
                float half = (height * 0.5f - radius) * m;
                a = centre - axis * half; b = centre + axis * half;
            }
            else a = b = centre;
        }
    }
}
