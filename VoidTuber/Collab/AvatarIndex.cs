using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VTuber.Collab
{
    /// <summary>
    /// Index of an avatar's transforms and blend shapes, captured from its root.
    /// </summary>
    public class AvatarIndex : MonoBehaviour
    {
        public Transform[] objects;
        public SkinnedMeshRenderer[] shapeRenderers;
        public int[] shapeIndex;

        /// <summary>Per-object lock flags, computed once at capture. An object is
        /// locked if it carries anything the avatar security allowlist rejects.</summary>
        public bool[] locked;

        /// <summary>Y of the head in the avatar's own frame.</summary>
        public float headTop = -1f;

        public static AvatarIndex Capture(GameObject root)
        {
            // Reuses an existing index on the root so repeated captures overwrite one component
            // instead of stacking duplicates.
            var idx = root.GetComponent<AvatarIndex>();
            if (!idx) idx = root.AddComponent<AvatarIndex>();
            // Includes inactive children and the root itself, so indices line up with locked by
            // position.
            idx.objects = root.GetComponentsInChildren<Transform>(true);
            idx.locked = new bool[idx.objects.Length];
            for (int i = 0; i < idx.objects.Length; i++)
            {
                foreach (Component c in idx.objects[i].GetComponents<Component>())
                {
                    // Null components are skipped; the index's own component is exempt so capture
                    // never locks the root because of itself.
                    if (c != null && !VTuber.Avatar.AvatarSecurity.IsAllowed(c.GetType())
                        && c is not AvatarIndex)
                    {
                        idx.locked[i] = true;
                        break;
                    }
                }
            }

            var renderers = new List<SkinnedMeshRenderer>();
            var indices = new List<int>();
            // Flattens every blend shape into parallel arrays: a renderer with 3 shapes adds 3
            // entries sharing that renderer, with shapeIndex 0, 1, 2.
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers without a mesh contribute no entries.
                if (!r.sharedMesh) continue;
                for (int i = 0; i < r.sharedMesh.blendShapeCount; i++)
                {
                    renderers.Add(r);
                    indices.Add(i);
                }
            }
            idx.shapeRenderers = renderers.ToArray();
            idx.shapeIndex = indices.ToArray();
            return idx;
        }
    }
}
