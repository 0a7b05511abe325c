/*
 * Serializable data for constraint components: an abstract base holds a target, an active flag, a
 * global weight, rest and offset values, per-axis flags and a list of weighted sources, and four
 * empty subclasses give the parent, rotation, position and scale variants their own component
 * types. Sources sit in sixteen inline fields plus an overflow list, and All walks them in that
 * order, skipping null entries. An empty AddComponentMenu path keeps the subclasses out of the
 * component menu.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VRC.SDK3.Dynamics.Constraint.Components
{
    [System.Serializable]
    public class Source
    {
        public Transform SourceTransform;

        public float Weight;

        public Vector3 ParentPositionOffset;

        public Vector3 ParentRotationOffset;
    }

    [System.Serializable]
    public class SourceList
    {
        public Source source0, source1, source2, source3, source4, source5, source6, source7, source8, source9, source10, source11, source12, source13, source14, source15;
        /// <summary>
        /// Sets how many inline slots All reads; it has no effect on the overflow list.
        /// </summary>
        public int totalLength;
        public List<Source> overflowList = new List<Source>();
        
        public IEnumerable<Source> All()
        {
            Source[] inline = new[]
            {
                source0, source1, source2, source3, source4, source5, source6, source7, source8, source9, source10,
                source11, source12, source13, source14, source15
            };
            // Example: totalLength 3 yields non-null source0 to source2, while totalLength 20
            // still stops after source15 because of the second bound.
            for (int i = 0; i < totalLength && i < 16; i++)
            {
                Source candidate = inline[i];
                if (candidate != null) yield return candidate;
            }

            // A null overflow list yields only the inline entries.
            if (overflowList != null)
            {
                foreach (var candidate in overflowList)
                {
                    if (candidate != null) yield return candidate;
                }
            }
        }
    }

    public abstract class VRCConstraintCompat : MonoBehaviour
    {
        public Transform TargetTransform;
        public bool IsActive = true;
        public float GlobalWeight = 1.0f;

        public SourceList Sources = new SourceList();

        public Vector3 PositionAtRest;
        public Vector3 RotationAtRest;
        public Vector3 ScaleAtRest = Vector3.one;

        public bool SolveInLocalSpace;

        public Vector3 PositionOffset;
        public Vector3 RotationOffset;
        public Vector3 ScaleOffset = Vector3.one;

        public bool AffectsPositionX = true;
        public bool AffectsPositionY = true;
        public bool AffectsPositionZ = true;
        public bool AffectsRotationX = true;
        public bool AffectsRotationY = true;
        public bool AffectsRotationZ = true;
        public bool AffectsScaleX = true;
        public bool AffectsScaleY = true;
        public bool AffectsScaleZ = true;

        public int cachedExecutionGroupIndex = 0;
    }

    [AddComponentMenu("")]
    public class VRCParentConstraint : VRCConstraintCompat
    {
    }

    [AddComponentMenu("")]
    public class VRCRotationConstraint : VRCConstraintCompat
    {
    }

    [AddComponentMenu("")]
    public class VRCPositionConstraint : VRCConstraintCompat
    {
    }

    [AddComponentMenu("")]
    public class VRCScaleConstraint : VRCConstraintCompat
    {
    }
}
