/*
 * Keeps the viewer's one current avatar and swaps it in a coroutine. Load starts LoadRoutine only
 * when no load is running. The routine unloads the previous avatar, acquires a shared handle from
 * AvatarFactory, builds the object, ensures it has a VTAvatar, takes its humanoid animator and
 * writes a status line before raising Loaded. Unload destroys the object and releases the handle,
 * so the factory can drop the bundle once no other borrower holds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Runtime;

namespace VTuber.Avatar
{
    /// <summary>Loads the avatar shown in the viewer. `Load` swaps it (a coroutine,
    /// guarded by `Loading` so only one load runs at a time); `AvatarFactory` does the
    /// actual loading and building.</summary>
    public class AvatarLoader : MonoBehaviour
    {
        /// <summary>
        /// Raised only after a successful load, once Current, Info, Animator and CurrentPath are
        /// set; a failed load never raises it.
        /// </summary>
        public event Action<AvatarLoader> Loaded;

        public GameObject Current { get; private set; }
        public VTAvatar Info { get; private set; }
        public Animator Animator { get; private set; }       // null for non-humanoid models
        public string Status { get; private set; } = "No avatar loaded";
        public string CurrentPath { get; private set; }
        /// <summary>
        /// Null when nothing is loaded, because the handle is cleared by Unload and set only after
        /// a successful acquire.
        /// </summary>
        public string CurrentSha => handle?.sha;
        public bool Loading { get; private set; }

        AvatarFactory.Handle handle;

        public static string AvatarDir => Product.AvatarDir;

        public static string[] ListAvatarFiles()
        {
            // A missing folder gives an empty list rather than an exception.
            if (!Directory.Exists(AvatarDir)) return new string[0];
            return Directory.GetFiles(AvatarDir)
                .Where(IsAvatarFile)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static bool IsAvatarFile(string f) =>
            f.EndsWith(".vtav", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".vsfavatar", StringComparison.OrdinalIgnoreCase);

        /// <summary>Loads a .vtav (an Asset Bundle holding a VTAvatar prefab) or a
        /// .vsfavatar and swaps it in. No-op while a load is in flight.</summary>
        public void Load(string path)
        {
            if (Loading) return;
            StartCoroutine(LoadRoutine(path));
        }

        IEnumerator LoadRoutine(string path)
        {
            // Set before the first yield, so a second Load in the same frame returns at once; the
            // finally below resets it on every exit, including the failure path.
            Loading = true;
            Status = "Loading " + Path.GetFileName(path) + "…";
            try
            {
                // The old avatar goes before the new one is acquired, so after a failed load
                // nothing is shown and Status holds the error.
                Unload();
                AvatarFactory.Handle h = null;
                string error = null;
                // A null known hash makes the factory hash the file itself; the callback only
                // copies its results into these locals.
                yield return AvatarFactory.Acquire(path, null, (hh, e) => { h = hh; error = e; });
                if (h == null) { Status = error; Debug.LogWarning("[Avatar] " + path + ": " + error); yield break; }

                // Stored before Build so that a later Unload releases this borrower.
                handle = h;
                Current = AvatarFactory.Build(h, Path.GetFileNameWithoutExtension(path));

                var rends = Current.GetComponentsInChildren<Renderer>(true);
                if (rends.Length > 0)
                {
                    var b = rends[0].bounds;
                    foreach (var r in rends) b.Encapsulate(r.bounds);
                    Debug.Log($"[Avatar] {rends.Length} renderer(s), bounds centre {b.center} size {b.size}, root scale {Current.transform.localScale}");
                }

                Info = Current.GetComponent<VTAvatar>();
                // Files without a VTAvatar get one, so Info is never null after a successful load.
                if (Info == null) Info = Current.AddComponent<VTAvatar>();

                Animator = AvatarFactory.HumanAnimator(Current);

                CurrentPath = path;
                var unsupported = CountUnsupportedShaders(Current);
                bool empty = !Current.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.sharedMesh)
                          && !Current.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh);
                // For example, a non-humanoid model with 2 unsupported materials reads "Name — not
                // humanoid, tracking limited — 2 material(s) with unsupported shaders".
                Status = (Info.avatarName ?? Current.name)
                         + (empty ? " — this file has no meshes (broken export), nothing to show: export it again" : "")
                         + (Animator == null || !Animator.isHuman ? " — not humanoid, tracking limited" : "")
                         + (unsupported > 0 ? $" — {unsupported} material(s) with unsupported shaders" : "");
                Loaded?.Invoke(this);
            }
            finally { Loading = false; }
        }

        static int CountUnsupportedShaders(GameObject go)
        {
            return go.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .Count(m => m && m.shader && !m.shader.isSupported);
        }

        public void Unload()
        {
            if (Current) Destroy(Current);
            Current = null; Info = null; Animator = null; CurrentPath = null;
            // Release ignores a null handle, so with nothing loaded Unload only clears the fields.
            AvatarFactory.Release(handle);
            handle = null;
        }
    }
}
