using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using VRM;
using VTuber.Runtime;

namespace VTuber.Avatar
{
    /// <summary>One way to put an avatar file in the world, shared by every caller
    /// (the viewer's <see cref="AvatarLoader"/> among them) so all behave alike.</summary>
    public static class AvatarFactory
    {
        /// <summary>sha256 of the file's bytes — `Acquire`'s dedup key.</summary>
        public static string Sha256File(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }

        /// <summary>One working-memory copy of each avatar at a time: every borrower of
        /// the same file shares ONE AssetBundle. Each borrower counts as a reference;
        /// `Release` unloads the bundle after the last.
        /// (Main-thread only — no lock needed.)</summary>
        public class Handle
        {
            public string sha, path;
            public AssetBundle bundle;
            public GameObject prefab;
            /// <summary>
            /// Starts at 1 for the first borrower; each cache hit adds one and each Release removes
            /// one.
            /// </summary>
            internal int refs;
        }
        static readonly Dictionary<string, Handle> loaded = new Dictionary<string, Handle>();
        static readonly HashSet<string> loading = new HashSet<string>();

        /// <summary>The avatar file as a handle, loading it the first time (coroutine):
        /// security check first, then the file's hash off the main thread unless it is
        /// already known.</summary>
        public static IEnumerator Acquire(string path, string knownSha, Action<Handle, string> done)
        {
            // The security check runs first, so a rejected file is neither hashed nor loaded;
            // dataOffset is where the bundle data starts inside the file.
            if (AvatarSecurity.CheckFile(path, out var dataOffset) is string bad)
            { done(null, bad); yield break; }
            string sha = knownSha;
            if (string.IsNullOrEmpty(sha))
            {
                // Hashing a large file on a worker thread keeps frames running; the coroutine
                // polls once per frame until it is done.
                var hashTask = Task.Run(() => Sha256File(path));
                while (!hashTask.IsCompleted) yield return null;
                if (hashTask.IsFaulted) { done(null, "Can't read the file"); yield break; }
                sha = hashTask.Result;
            }
            // A second borrower of a file that is still loading waits for that load: the same
            // bundle can't be loaded twice.
            while (loading.Contains(sha)) yield return null;
            // A cached entry whose bundle has already been unloaded is not reused; the file is
            // loaded again and replaces the entry.
            if (loaded.TryGetValue(sha, out var h) && h.bundle)
            { h.refs++; done(h, null); yield break; }

            loading.Add(sha);
            var load = AssetBundle.LoadFromFileAsync(path, 0, dataOffset);
            yield return load;
            var bundle = load.assetBundle;
            if (!bundle)
            { loading.Remove(sha); done(null, "Not a valid avatar file (made for another Unity version or platform?)"); yield break; }

            GameObject named = null;
            // An asset named exactly vsfavatar takes precedence over every heuristic below.
            if (bundle.GetAllAssetNames().Any(n => n == "vsfavatar"))
            {
                var one = bundle.LoadAssetAsync<GameObject>("vsfavatar");
                yield return one;
                named = one.asset as GameObject;
            }
            var req = bundle.LoadAllAssetsAsync<GameObject>();
            yield return req;
            // Otherwise among root-level objects: one with VTAvatar first, then one with a valid
            // humanoid Animator, then the one with the most transforms.
            var prefab = named ? named : req.allAssets.OfType<GameObject>()
                .Where(g => g.transform.parent == null)
                .OrderByDescending(g => g.GetComponent<VTAvatar>() != null)
                .ThenByDescending(g => g.GetComponent<Animator>() is var a && a && a.avatar && a.avatar.isHuman)
                .ThenByDescending(g => g.GetComponentsInChildren<Transform>(true).Length)
                .FirstOrDefault();
            if (!prefab)
            { loading.Remove(sha); bundle.Unload(true); done(null, "The file has no avatar in it"); yield break; }
            h = new Handle { sha = sha, path = path, bundle = bundle, prefab = prefab, refs = 1 };
            loaded[sha] = h;
            loading.Remove(sha);
            done(h, null);
        }

        /// <summary>Drops one borrower; the bundle (and its CPU asset data) goes when
        /// the last one does.</summary>
        public static void Release(Handle h)
        {
            // A null handle is ignored; only the call that drops the count to zero removes the
            // entry and unloads the bundle with all its loaded objects.
            if (h == null || --h.refs > 0) return;
            loaded.Remove(h.sha);
            if (h.bundle) h.bundle.Unload(true);
        }

        /// <summary>Instantiates the handle's avatar, sanitizes it, converts a
        /// VSeeFace/VNyan avatar or swaps out shaders that can't run here, then places
        /// it at the origin, recentred and active.</summary>
        public static GameObject Build(Handle h, string displayName)
        {
            // Instantiated under a disabled parent so nothing on the clone runs before
            // it has been sanitized.
            var parent = new GameObject("Avatar (loading)");
            parent.SetActive(false);
            // Under an inactive parent the clone's components don't wake up, so its scripts can't
            // run before Sanitize strips them.
            var go = UnityEngine.Object.Instantiate(h.prefab, parent.transform);
            go.name = AvatarSecurity.SafeName(h.prefab.name, "Avatar");

            var rep = AvatarSecurity.Sanitize(go);
            if (rep.removed > 0 || rep.clamped > 0) Debug.Log("[Avatar] security: " + rep);

            bool vsf = h.path.EndsWith(".vsfavatar", StringComparison.OrdinalIgnoreCase)
                    || go.GetComponentInChildren<VRM.VRMMeta>(true);
            if (vsf)
            {
                Debug.Log("[Avatar] VSeeFace/VNyan avatar: " + VsfAvatarConverter.Convert(go, AvatarSecurity.SafeName(displayName, "Avatar")));
            }
            else
            {
                // Materials whose shaders can't run on this platform would render
                // nothing: swap in VTuber/Toon so the avatar shows instead.
                int swapped = VsfAvatarConverter.ReplaceUnsupportedShaders(go, everything: false);
                if (swapped > 0) Debug.Log($"[Avatar] {swapped} material(s) had shaders that can't run here: using VTuber/Toon");
            }

            // Unparenting keeps the local transform, and the model stays inactive until SetActive
            // below, after the temporary parent is gone.
            go.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(parent);
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.SetActive(true);
            // Recentring runs after the root is placed at the origin, so the shift is measured
            // from the origin.
            Recentre(go);
            // Before FreeMeshCopies, which discards the readable copy the measurement
            // needs: the avatar's head size.
            VTuber.Collab.AvatarIndex.Capture(go).headTop = MeasureHeadTop(go);
            // Blend shape setup must also see the meshes before their CPU copies are freed.
            GpuBlendShapes.Setup(go);
            FreeMeshCopies(go);
            return go;
        }

        /// <summary>Height of the avatar's head top above the Head bone, in the avatar's
        /// own scale: the highest vertex mainly weighted to the Head bone or one of its
        /// descendants, placed through its bind pose, and the top of any mesh renderer
        /// under the Head, divided by the root's scale. -1 when unmeasurable — no
        /// humanoid Head, nothing readable, or an error.</summary>
        static float MeasureHeadTop(GameObject go)
        {
            try
            {
                var anim = HumanAnimator(go);
                var head = anim ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
                if (!head) return -1f;
                float top = float.MinValue;
                foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    var mesh = smr.sharedMesh;
                    if (!smr.enabled || !mesh || !mesh.isReadable) continue;
                    var bones = smr.bones;
                    var binds = mesh.bindposes;
                    // Mismatched arrays would misalign bones and bind poses, so such a mesh is
                    // skipped.
                    if (binds.Length != bones.Length) continue;
                    var under = new bool[bones.Length]; bool any = false;
                    var poseOf = new Matrix4x4[bones.Length];
                    for (int b = 0; b < bones.Length; b++)
                        if (bones[b] && (bones[b] == head || bones[b].IsChildOf(head)))
                        { under[b] = any = true; poseOf[b] = bones[b].localToWorldMatrix * binds[b]; }
                    if (!any) continue;
                    var verts = mesh.vertices;
                    var weights = mesh.boneWeights;
                    if (weights.Length != verts.Length) continue;
                    for (int v = 0; v < verts.Length; v++)
                    {
                        var w = weights[v];
                        // Only vertices whose strongest weight is at least half and belongs to the
                        // head subtree count; stray low-weight hair or collar vertices don't.
                        if (w.weight0 < 0.5f || w.boneIndex0 >= bones.Length || !under[w.boneIndex0]) continue;
                        float y = poseOf[w.boneIndex0].MultiplyPoint3x4(verts[v]).y;
                        if (y > top) top = y;
                    }
                }
                foreach (var mr in head.GetComponentsInChildren<MeshRenderer>())
                    if (mr.enabled) top = Mathf.Max(top, mr.bounds.max.y);
                // Example: top 1.75, head bone at 1.55, root scale 2 gives 0.1. The divisor is at
                // least 0.0001 so a zero scale can't divide by zero.
                return top > float.MinValue ? (top - head.position.y) / Mathf.Max(0.0001f, go.transform.lossyScale.y) : -1f;
            }
            catch (Exception e) { Debug.LogWarning("[Avatar] head size: " + e.Message); return -1f; }
        }

        /// <summary>Frees the main-memory copies of readable avatar meshes, keeping only
        /// the GPU copy. Skipped when VTL_KEEP_MESH=1 or without compute shaders.</summary>
        static void FreeMeshCopies(GameObject go)
        {
            if (Environment.GetEnvironmentVariable("VTL_KEEP_MESH") == "1") return;
            // Skinning on the CPU reads the vertex data, so it must stay in memory.
            if (!SystemInfo.supportsComputeShaders) return;   // no GPU block skinning: the CPU copy is the renderer's source
            var meshes = new HashSet<Mesh>();
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) meshes.Add(smr.sharedMesh);
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) meshes.Add(mf.sharedMesh);
            int n = 0;
            foreach (var m in meshes)
            {
                // Duplicate shared meshes appear once thanks to the set; null or already
                // non-readable meshes are skipped.
                if (!m || !m.isReadable) continue;
                // After this the mesh can't be read on the CPU any more, so nothing later may read
                // its vertices.
                m.UploadMeshData(true);   // keeps the GPU copy, releases the CPU blob
                n++;
            }
            if (n > 0) Debug.Log($"[Avatar] freed the CPU copy of {n} mesh(es)");
        }

        /// <summary>Many avatars aren't authored at the origin and appear to have walked
        /// off-stage. Shift the root horizontally once, so that the Hips bone (when the
        /// avatar is humanoid) or else the renderers' centre sits over where the root
        /// was. Offsets under 5 cm are left alone, and so is any height offset.</summary>
        static void Recentre(GameObject go)
        {
            // The root's own animator only (GetComponent, not InChildren): a prop child
            // can carry an animator of its own that isn't this model's rig.
            var anim = go.GetComponent<Animator>();
            var hips = anim && anim.avatar && anim.avatar.isValid && anim.isHuman
                     ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            Vector3 target;
            if (hips) target = hips.position;
            else
            {
                var rends = go.GetComponentsInChildren<Renderer>(true);
                // Without hips or renderers there's nothing to centre on, and the root stays where
                // it is.
                if (rends.Length == 0) return;
                var b = rends[0].bounds;
                foreach (var r in rends) b.Encapsulate(r.bounds);
                target = b.center;
            }
            var move = target - go.transform.position;
            move.y = 0f;                             // any height offset is the model's own
            // 0.05 squared compares against 5 cm without taking a square root.
            if (move.sqrMagnitude < 0.05f * 0.05f) return;
            go.transform.position -= move;
            Debug.Log($"[Avatar] recentred by {move}");
        }

        public static Animator HumanAnimator(GameObject go)
        {
            var anim = go.GetComponent<Animator>();   // root first (see Recentre)
            // Falls back to a child animator only when the root has none.
            if (!anim) anim = go.GetComponentInChildren<Animator>();
            if (!anim) return null;
            // An embedded controller would fight the pose driven from code: drop it,
            // along with root motion, and keep animating while off-screen.
            anim.runtimeAnimatorController = null;
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return anim.avatar && anim.avatar.isValid && anim.avatar.isHuman ? anim : null;
        }
    }
}
