/*
 * Logs chosen avatar bones for debugging: Attach adds the probe only when VTL_PROBE holds
 * comma-separated bone names, then logs each matching bone's path, covering springs and skinning
 * renderers. LateUpdate then logs their local rotations about once per second.
 */
using System;
using System.Linq;
using UnityEngine;

namespace VTuber.DebugTools
{
    /// <summary>
    /// The late order makes LateUpdate log rotations after lower-ordered scripts have changed them.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class BoneProbe : MonoBehaviour
    {
        Transform[] bones;
        float next;

        public static void Attach(GameObject avatar)
        {
            var names = Environment.GetEnvironmentVariable("VTL_PROBE");
            if (string.IsNullOrEmpty(names)) return;
            var p = avatar.AddComponent<BoneProbe>();
            // Names are not trimmed, so "a, b" looks for " b"; duplicate transform names all
            // match.
            var wanted = names.Split(',');
            p.bones = avatar.GetComponentsInChildren<Transform>(true)
                            .Where(t => wanted.Contains(t.name)).ToArray();
            foreach (var bone in p.bones)
            {
                var owners = avatar.GetComponentsInChildren<VTuber.Runtime.VTSpringBone>(true)
                    .Where(s => bone.IsChildOf(s.rootTransform ? s.rootTransform : s.transform))
                    .Select(s => s.name);
                var renderers = avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.bones.Contains(bone)).Select(r => r.name);
                Debug.Log($"[Probe] {bone.name} path={Path(bone)} springOwners=[{string.Join(",", owners)}] skinnedBy=[{string.Join(",", renderers)}]");
            }
        }

        static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

        void LateUpdate()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            foreach (var b in bones)
                Debug.Log($"[Probe] t={Time.time:0.0} {b.name} local={b.localEulerAngles}");
        }
    }
}
