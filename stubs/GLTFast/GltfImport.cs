// Stand-in of glTFast's GltfImport (not its code): reads .glb/.gltf with SharpGLTF.Core and builds
// the default scene's node tree as GameObjects (names, local TRS), with MeshFilter/MeshRenderer or,
// for skinned meshes and meshes with morph targets, SkinnedMeshRenderer (bones, bind poses, weights,
// blend shapes). Materials carry the glTF material's name and base colour (no textures). glTF is
// right-handed: x is mirrored and triangle winding reversed, v of the uv flipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using N = System.Numerics;
using GPrim = SharpGLTF.Schema2.PrimitiveType;

namespace GLTFast
{
    public partial class GltfImport : IDisposable
    {
        ModelRoot model;
        readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();

        /// <summary>Reads a .glb/.gltf file: a local path, a file:// URI, or an http(s) URI to a .glb.</summary>
        public async Task<bool> Load(string url)
        {
            try
            {
                var settings = new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix };
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    using var http = new HttpClient();
                    var bytes = await http.GetByteArrayAsync(uri);
                    // An http(s) address is always parsed as binary GLB here, so a .gltf JSON file
                    // fetched over http fails. glTFast also loads .gltf files from URLs.
                    model = await Task.Run(() => ModelRoot.ParseGLB(new ArraySegment<byte>(bytes), settings));
                }
                else
                {
                    string path = uri != null && uri.IsFile ? uri.LocalPath : url;
                    model = await Task.Run(() => ModelRoot.Load(path, settings));
                }
                return model != null;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[glTF] {url}: {e.Message}");
                model = null;
                return false;
            }
        }

        /// <summary>Builds the default (else the first) scene under <paramref name="parent"/>.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = model?.DefaultScene ?? model?.LogicalScenes.FirstOrDefault();
            if (scene == null) return Task.FromResult(false);
            // The whole scene is built synchronously and a task that has already finished is
            // returned. glTFast's instantiation runs asynchronously and can spread its work over
            // frames.
            try
            {
                var nodes = new Dictionary<Node, Transform>();
                foreach (var n in scene.VisualChildren) BuildNode(n, parent, nodes);
                var meshes = new Dictionary<(int, int), UnityEngine.Mesh>();
                var mats = new Dictionary<int, UnityEngine.Material>();
                foreach (var kv in nodes)
                    if (kv.Key.Mesh != null) AddMesh(kv.Key, kv.Value.gameObject, nodes, meshes, mats);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[glTF] " + e.Message);
                return Task.FromResult(false);
            }
        }

        public void Dispose()
        {
            foreach (var o in made) if (o) UnityEngine.Object.Destroy(o);
            made.Clear();
            model = null;
        }

        static Vector3 P(N.Vector3 v) => new Vector3(0f - v.X, v.Y, v.Z);   // 0f - x: no negative zeros

        static void BuildNode(Node n, Transform parent, Dictionary<Node, Transform> nodes)
        {
            var go = new GameObject(string.IsNullOrEmpty(n.Name) ? "Node-" + n.LogicalIndex : n.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            var tr = n.LocalTransform.GetDecomposed();
            t.localPosition = P(tr.Translation);
            t.localRotation = new Quaternion(tr.Rotation.X, 0f - tr.Rotation.Y, 0f - tr.Rotation.Z, tr.Rotation.W);
            t.localScale = new Vector3(tr.Scale.X, tr.Scale.Y, tr.Scale.Z);
            nodes[n] = t;
            foreach (var c in n.VisualChildren) BuildNode(c, t, nodes);
        }

        void AddMesh(Node node, GameObject go, Dictionary<Node, Transform> nodes,
                     Dictionary<(int, int), UnityEngine.Mesh> meshes, Dictionary<int, UnityEngine.Material> mats)
        {
            var gm = node.Mesh;
            var prims = gm.Primitives.Where(p => p.GetVertexAccessor("POSITION") != null
                && p.DrawPrimitiveType is GPrim.TRIANGLES or GPrim.TRIANGLE_STRIP or GPrim.TRIANGLE_FAN).ToList();
            if (prims.Count == 0) return;
            var skin = node.Skin;
            var key = (gm.LogicalIndex, skin?.LogicalIndex ?? -1);
            if (!meshes.TryGetValue(key, out var mesh)) meshes[key] = mesh = BuildMesh(gm, prims, skin);

            var materials = prims.Select(p => MaterialFor(p.Material, mats)).ToArray();
            bool skinned = skin != null || prims.Any(p => p.MorphTargetsCount > 0);
            if (skinned)
            {
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterials = materials;
                if (skin != null)
                    smr.bones = skin.Joints.Select(j => nodes.TryGetValue(j, out var bt) ? bt : null).ToArray();
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
        }

        UnityEngine.Mesh BuildMesh(SharpGLTF.Schema2.Mesh gm, List<MeshPrimitive> prims, Skin skin)
        {
            var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var tris = new List<int[]>();
            bool hasNormals = prims.Any(p => p.GetVertexAccessor("NORMAL") != null);
            bool hasUv = prims.Any(p => p.GetVertexAccessor("TEXCOORD_0") != null);
            foreach (var p in prims)
            {
                int start = pos.Count;
                var v = p.GetVertexAccessor("POSITION").AsVector3Array();
                int count = v.Count;
                pos.AddRange(v.Select(P));
                var na = p.GetVertexAccessor("NORMAL")?.AsVector3Array();
                if (hasNormals) nrm.AddRange(na != null ? na.Select(P) : Enumerable.Repeat(Vector3.zero, count));
                var ua = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                if (hasUv) uv.AddRange(ua != null ? ua.Select(u => new Vector2(u.X, 1f - u.Y)) : Enumerable.Repeat(Vector2.zero, count));
                if (skin != null)
                {
                    var j = p.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                    var w = p.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                    for (int i = 0; i < count; i++)
                    {
                        N.Vector4 ji = j != null ? j[i] : default, wi = w != null ? w[i] : new N.Vector4(1, 0, 0, 0);
                        weights.Add(new BoneWeight
                        {
                            boneIndex0 = (int)ji.X, boneIndex1 = (int)ji.Y, boneIndex2 = (int)ji.Z, boneIndex3 = (int)ji.W,
                            weight0 = wi.X, weight1 = wi.Y, weight2 = wi.Z, weight3 = wi.W,
                        });
                    }
                }
                tris.Add(p.GetTriangleIndices().SelectMany(t => new[] { start + t.A, start + t.C, start + t.B }).ToArray());
            }

            var mesh = new UnityEngine.Mesh { name = string.IsNullOrEmpty(gm.Name) ? "Mesh-" + gm.LogicalIndex : gm.Name };
            made.Add(mesh);
            mesh.vertices = pos.ToArray();
            if (hasNormals) mesh.normals = nrm.ToArray();
            if (hasUv) mesh.uv = uv.ToArray();
            mesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
            if (skin != null)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = skin.InverseBindMatrices.Select(Bindpose).ToArray();
            }

            // Morph targets: one blend shape per target at weight 100, named from extras.targetNames.
            int targets = prims.Max(p => p.MorphTargetsCount);
            var names = (gm.Extras?["targetNames"] as System.Text.Json.Nodes.JsonArray)?.Select(x => x?.ToString()).ToArray();
            for (int t = 0; t < targets; t++)
            {
                var dp = new List<Vector3>(); var dn = new List<Vector3>();
                foreach (var p in prims)
                {
                    int count = p.GetVertexAccessor("POSITION").Count;
                    var acc = t < p.MorphTargetsCount ? p.GetMorphTargetAccessors(t) : null;
                    dp.AddRange(acc != null && acc.TryGetValue("POSITION", out var a) ? a.AsVector3Array().Select(P) : Enumerable.Repeat(Vector3.zero, count));
                    dn.AddRange(acc != null && acc.TryGetValue("NORMAL", out var b) ? b.AsVector3Array().Select(P) : Enumerable.Repeat(Vector3.zero, count));
                }
                string name = names != null && t < names.Length && !string.IsNullOrEmpty(names[t]) ? names[t] : t.ToString();
                mesh.AddBlendShapeFrame(name, 100f, dp.ToArray(), hasNormals ? dn.ToArray() : null, null);
            }
            return mesh;
        }

        // glTF's matrix (System.Numerics: row vectors) as Unity's column-vector matrix, mirrored in x.
        static Matrix4x4 Bindpose(N.Matrix4x4 m)
        {
            float[,] a = { { m.M11, m.M12, m.M13, m.M14 }, { m.M21, m.M22, m.M23, m.M24 }, { m.M31, m.M32, m.M33, m.M34 }, { m.M41, m.M42, m.M43, m.M44 } };
            var r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    r[row, col] = a[col, row] * ((row == 0) != (col == 0) ? -1f : 1f);
            return r;
        }

        UnityEngine.Material MaterialFor(SharpGLTF.Schema2.Material gm, Dictionary<int, UnityEngine.Material> mats)
        {
            int key = gm?.LogicalIndex ?? -1;
            if (mats.TryGetValue(key, out var mat)) return mat;
            // Every material uses Unity's built-in Standard shader with only its base colour set.
            // glTFast picks its own glTF shaders and sets their further properties.
            mat = new UnityEngine.Material(Shader.Find("Standard")) { name = gm == null ? "Default" : string.IsNullOrEmpty(gm.Name) ? "Material-" + key : gm.Name };
            var c = gm?.FindChannel("BaseColor")?.Color;
            if (c.HasValue) mat.color = new Color(c.Value.X, c.Value.Y, c.Value.Z, c.Value.W);
            made.Add(mat);
            return mats[key] = mat;
        }
    }
}
