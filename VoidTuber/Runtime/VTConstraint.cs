/*
 * Blends the position, rotation or scale of weighted source transforms onto one target transform,
 * once per frame. Every enabled instance registers in a shared static list. Whichever instance's
 * LateUpdate runs first in a frame re-sorts the list if entries were added, then solves every
 * active entry, so the later instances return early. Results are written as local values, mixed
 * with a rest pose by the weight and the per-axis flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// A constraint driven natively, with per-axis control over which axes it affects.
    /// All active constraints are solved once per frame, ordered by execution group and then by depth.
    /// </summary>
    [DefaultExecutionOrder(300)] // after the animator
    public class VTConstraint : MonoBehaviour
    {
        public enum Kind { Rotation, Position, Scale, Parent }

        public bool active = true;
        [Range(0f, 1f)]
        public float weight = 1f;
        public Kind kind;

        [Serializable]
        public class Source
        {
            public Transform transform;
            public Vector3 parentPositionOffset;
            public Vector3 parentRotationOffset;   // degrees
            public float weight = 1f;
        }
        public List<Source> sources = new List<Source>();

        public Transform target;            // null = this transform
        public bool localSpace;             // space the combination is evaluated in
        public Vector3 scaleAtRest = Vector3.one;
        public Vector3 scaleOffset = Vector3.one;

        /// <summary>Lower runs first, ties break by depth.</summary>
        public int executionGroup;
        public bool affectsPosX = true, affectsPosY = true, affectsPosZ = true;
        public bool affectsRotX = true, affectsRotY = true, affectsRotZ = true;
        public bool affectsScaleX = true, affectsScaleY = true, affectsScaleZ = true;

        /// <summary>The "off" pose per axis for a partially-affected constraint.</summary>
        public Vector3 positionAtRest, rotationAtRest;

        public Vector3 positionOffset, rotationOffset;

        static readonly List<VTConstraint> all = new List<VTConstraint>();
        /// <summary>
        /// Frame last solved, shared by all instances, so the list is solved once per frame no
        /// matter how many instances update.
        /// </summary>
        static int solvedFrame = -1;
        /// <summary>
        /// Set only when an instance is added. Removal keeps the remaining order, so it needs no
        /// re-sort.
        /// </summary>
        static bool dirty;
        /// <summary>
        /// Count of the driven transform plus its ancestors, taken at enable, so a root-level
        /// target gets 1. It is not recomputed if the hierarchy changes afterwards.
        /// </summary>
        int depth;

        Transform T => target ? target : transform;

        void OnEnable()
        {
            depth = 0;
            for (var p = T; p != null; p = p.parent) depth++;
            all.Add(this);
            dirty = true;
        }

        void OnDisable() => all.Remove(this);

        /// <summary>The first constraint to update in a frame solves all of them.</summary>
        void LateUpdate()
        {
            // Every instance receives LateUpdate. The first one to run this frame does the work
            // for the others.
            if (solvedFrame == Time.frameCount) return;
            solvedFrame = Time.frameCount;
            if (dirty)
            {
                // Within one executionGroup, shallower targets are solved before deeper ones, so a
                // parent is placed before its children read it.
                all.Sort((x, y) => x.executionGroup != y.executionGroup
                    ? x.executionGroup.CompareTo(y.executionGroup)
                    : x.depth.CompareTo(y.depth));
                dirty = false;
            }
            // Unity's bool conversion skips components that were destroyed but are still in the
            // list.
            foreach (var c in all)
                if (c && c.active) c.Solve();
        }

        void Solve()
        {
            var t = T;
            float total = 0f;
            Vector3 position = Vector3.zero, scale = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            bool first = true;
            foreach (var src in sources)
            {
                // Skipped sources add nothing to total, so they do not dilute the average.
                if (src == null || !src.transform || src.weight <= 0f) continue;
                Vector3 p, sc;
                Quaternion r;
                if (localSpace)
                {
                    p = src.transform.localPosition;
                    r = src.transform.localRotation;
                    sc = src.transform.localScale;
                }
                else
                {
                    p = src.transform.position;
                    r = src.transform.rotation;
                    sc = src.transform.lossyScale;
                }
                if (kind == Kind.Parent)
                {
                    // The per-source offset is applied in the source's own frame, so it rotates
                    // with the source.
                    p = localSpace ? p + r * src.parentPositionOffset : src.transform.TransformPoint(src.parentPositionOffset);
                    r *= Quaternion.Euler(src.parentRotationOffset);
                }
                float w = src.weight;
                position += p * w;
                scale += sc * w;
                // A running slerp keeps a weighted average of rotations. With weights 1 and 3, the
                // second slerp uses t = 3/4.
                rotation = first ? r : Quaternion.Slerp(rotation, r, w / (total + w));
                first = false;
                total += w;
            }
            // With no usable source, the target keeps whatever pose it already has.
            if (total <= 0f) return;
            position /= total;
            scale /= total;
            // Total source weight above 1 does not strengthen the effect, but below 1 it weakens
            // it. For example, weight 1 with total 0.5 gives amount 0.5.
            float amount = Mathf.Clamp01(weight) * Mathf.Clamp01(total);

            if (kind == Kind.Rotation || kind == Kind.Parent)
            {
                var wanted = kind == Kind.Rotation ? rotation * Quaternion.Euler(rotationOffset) : rotation;
                // The result is written as localRotation, so a world rotation is brought into the
                // parent's frame first.
                var local = localSpace || !t.parent ? wanted : Quaternion.Inverse(t.parent.rotation) * wanted;
                var result = Quaternion.Slerp(Quaternion.Euler(rotationAtRest), local, amount);
                // Unaffected axes are replaced with rest values after an Euler decomposition of
                // the blended rotation.
                if (!affectsRotX || !affectsRotY || !affectsRotZ)
                {
                    var e = result.eulerAngles;
                    var rest = rotationAtRest;
                    result = Quaternion.Euler(affectsRotX ? e.x : rest.x, affectsRotY ? e.y : rest.y, affectsRotZ ? e.z : rest.z);
                }
                t.localRotation = result;
            }

            if (kind == Kind.Position || kind == Kind.Parent)
            {
                // positionOffset is added only for the Position kind. The Parent kind relies on
                // the per-source offsets instead.
                var wanted = kind == Kind.Position ? position + positionOffset : position;
                var local = localSpace || !t.parent ? wanted : t.parent.InverseTransformPoint(wanted);
                var result = Vector3.Lerp(positionAtRest, local, amount);
                t.localPosition = new Vector3(affectsPosX ? result.x : positionAtRest.x,
                                              affectsPosY ? result.y : positionAtRest.y,
                                              affectsPosZ ? result.z : positionAtRest.z);
            }

            if (kind == Kind.Scale)
            {
                var wanted = Vector3.Scale(scale, scaleOffset);
                // Lossy world scale is divided per axis by the parent's lossy scale to get a local
                // scale.
                if (!localSpace && t.parent)
                {
                    var ps = t.parent.lossyScale;
                    wanted = new Vector3(wanted.x / Nz(ps.x), wanted.y / Nz(ps.y), wanted.z / Nz(ps.z));
                }
                var result = Vector3.Lerp(scaleAtRest, wanted, amount);
                t.localScale = new Vector3(affectsScaleX ? result.x : scaleAtRest.x,
                                           affectsScaleY ? result.y : scaleAtRest.y,
                                           affectsScaleZ ? result.z : scaleAtRest.z);
            }
        }

        /// <summary>
        /// Clamps near-zero divisors. A parent axis scaled to 0 divides by 1e-6 instead, giving a
        /// very large local scale rather than infinity.
        /// </summary>
        static float Nz(float v) => Mathf.Abs(v) < 1e-6f ? 1e-6f : v;
    }
}
