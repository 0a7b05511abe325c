/*
 * Moves blendshape blending for large skinned meshes from Unity onto one compute dispatch per
 * mesh. Setup scans an avatar, attaches one component per eligible renderer and runs Build, which
 * rejects unsupported meshes with a reason string. For an accepted mesh it gathers every visible
 * per-vertex shape offset into GPU buffers and swaps the renderer onto a copy whose shape frames
 * are all zero. LateUpdate then turns the renderer's weights into per-shape fractions and
 * dispatches only when one changes, writing into the copy's own vertex buffer. OnDestroy releases
 * the buffers and the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace VTuber.Avatar
{
    /// <summary>
    /// Applies all blendshapes of a mesh in one compute pass: the renderer gets a
    /// copy whose shape frames are zeroed, and the offsets are written straight
    /// into its vertex buffer.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public class GpuBlendShapes : MonoBehaviour
    {
        // Smaller meshes (eyes, brows, accessories) aren't worth the dispatch;
        // Unity keeps blending them.
        private const int MinVertices = 2000;

        // Smallest position offset that counts, relative to the mesh's bounds
        // size; smaller movement is dropped.
        private const float PosRel = 1E-5f;
        /// <summary>
        /// Smallest normal or tangent offset length that counts, in absolute units; it is compared
        /// squared, so 2E-3 becomes 4E-6.
        /// </summary>
        private const float DirEps = 2E-3f;

        /// <summary>
        /// Shared by every instance and loaded once by the first Setup that finds it.
        /// </summary>
        private static ComputeShader shader;
        private static int kernel;

        private SkinnedMeshRenderer smr;
        private Mesh mesh; // our copy with zeroed blendshape frames
        /// <summary>
        /// Layout of the vertex stream that holds positions: the stride and per-attribute offsets
        /// are in bytes and are handed to the shader, which writes into that stream directly.
        /// </summary>
        private int stream, stride, posOff, nrmOff, tanOff;
        /// <summary>
        /// count is the number of vertices moved by at least one shape; shapes is the mesh's
        /// blendshape count.
        /// </summary>
        private int count, shapes;
        private bool hasNrm, hasTan;
        /// <summary>
        /// Last weights sent to the GPU, each the renderer weight divided by its frame weight, so
        /// 50 on a frame weighted 100 gives 0.5.
        /// </summary>
        private float[] weights;
        private float[] frameWeight;

        public static int DeltaCount { get; private set; }

        /// <summary>
        /// Ten 4-byte fields (a uint plus three Vector3), 40 bytes, matching the stride given to
        /// bDelta.
        /// </summary>
        private struct Delta
        {
            public uint shape;
            public Vector3 pos, nrm, tan;
        }

        /// <summary>
        /// Also ten floats, 40 bytes, matching bRest's stride.
        /// </summary>
        private struct Rest
        {
            public Vector3 pos, nrm;
            public Vector4 tan; // xyz + handedness, like the vertex attribute
        }

        private ComputeBuffer bVertex, bRange, bRest, bDelta, bWeight;
        private GraphicsBuffer vertexBuffer;
        private int deltaCount;

        public static void Setup(GameObject go)
        {
            // Nothing is set up when the environment variable is "1" or compute shaders are
            // unsupported, so Unity keeps blending every mesh.
            if (Environment.GetEnvironmentVariable("VTL_UNITY_SHAPES") == "1" || !SystemInfo.supportsComputeShaders)
            {
                return;
            }
            if (!shader)
            {
                shader = Resources.Load<ComputeShader>("Shaders/VTLBlendShapes");
                if (!shader)
                {
                    UnityEngine.Debug.LogWarning(
                        "[Avatar] VTLBlendShapes compute shader missing: Unity applies blendshapes");
                    return;
                }
                kernel = shader.FindKernel("Blend");
            }

            var watch = Stopwatch.StartNew();
            var cloned = new HashSet<Mesh>();
            int taken = 0;
            long deltas = 0;
            long before = 0;
            // Includes inactive children, so renderers that are hidden at load still get set up.
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = smr.sharedMesh;
                // The mesh must be readable because Build reads shape frames and vertex attributes
                // on the CPU.
                if (!mesh || !mesh.isReadable || mesh.blendShapeCount == 0 || mesh.vertexCount < MinVertices)
                {
                    continue;
                }
                var self = smr.gameObject.AddComponent<GpuBlendShapes>();
                string reason;
                try
                {
                    // Build reports a refusal as a string; an exception is turned into a reason
                    // too, so one bad mesh never stops the rest of the avatar.
                    reason = self.Init(smr, mesh, ref before);
                }
                catch (Exception e)
                {
                    reason = e.Message;
                }
                if (reason != null)
                {
                    UnityEngine.Debug.Log($"[Avatar] {smr.name}: Unity applies its blendshapes ({reason})");
                    // Removes the component at once so it never runs LateUpdate for a renderer it
                    // did not take over.
                    UnityEngine.Object.DestroyImmediate(self);
                    continue;
                }
                // A HashSet, so a mesh shared by several renderers is unloaded once even though
                // each renderer got its own copy.
                cloned.Add(mesh);
                ++taken;
                deltas += self.deltaCount;
            }
            // Runs after every renderer has been swapped onto its copy, so the originals are no
            // longer referenced by them.
            foreach (var mesh in cloned)
            {
                try { Resources.UnloadAsset(mesh); }
                catch
                {
                    // Meshes that aren't assets can't be unloaded; free their
                    // CPU-side copy instead.
                    if (mesh && mesh.isReadable)
                    {
                        mesh.UploadMeshData(true);
                    }
                }
            }
            if (taken > 0)
            {
                UnityEngine.Debug.Log(
                    $"[Avatar] blendshapes on the GPU in one pass: {taken} mesh(es), {before} → {deltas} vertex deltas, set up in {watch.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>
        /// Wraps Build so the staging array of deltas is freed on every exit: early refusal,
        /// exception, or success after its contents went to bDelta.
        /// </summary>
        private string Init(SkinnedMeshRenderer r, Mesh src, ref long before)
        {
            NativeArray<Delta> deltas = default;
            try { return Build(r, src, ref before, ref deltas); }
            finally
            {
                if (deltas.IsCreated) { deltas.Dispose(); }
            }
        }

        private string Build(SkinnedMeshRenderer r, Mesh src, ref long before, ref NativeArray<Delta> deltas)
        {
            var verts = new List<uint>();
            var ranges = new List<Vector2Int>();
            int[] slotByVertex = null;
            int[] slotCount = null;

            shapes = src.blendShapeCount;
            // Only single-frame shapes are handled; one in-between frame on any shape leaves the
            // whole mesh to Unity.
            for (int s = 0; s < shapes; s++)
            {
                if (src.GetBlendShapeFrameCount(s) != 1)
                {
                    return "in-between frames";
                }
            }
            if (!src.HasVertexAttribute(VertexAttribute.Position))
            {
                return "no positions";
            }
            stream = src.GetVertexAttributeStream(VertexAttribute.Position);
            // Positions must be three 32-bit floats because the shader writes them as raw floats
            // at posOff.
            if (src.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32
                || src.GetVertexAttributeDimension(VertexAttribute.Position) != 3)
            {
                return "packed positions";
            }
            hasNrm = src.HasVertexAttribute(VertexAttribute.Normal);
            hasTan = src.HasVertexAttribute(VertexAttribute.Tangent);
            if (hasNrm)
            {
                // Normals and tangents must sit in the same stream as positions, since only that
                // one vertex buffer is bound.
                if (src.GetVertexAttributeStream(VertexAttribute.Normal) != stream
                    || src.GetVertexAttributeFormat(VertexAttribute.Normal) != VertexAttributeFormat.Float32
                    || src.GetVertexAttributeDimension(VertexAttribute.Normal) != 3)
                {
                    return "packed normals";
                }
            }
            if (hasTan)
            {
                if (src.GetVertexAttributeStream(VertexAttribute.Tangent) != stream
                    || src.GetVertexAttributeFormat(VertexAttribute.Tangent) != VertexAttributeFormat.Float32
                    || src.GetVertexAttributeDimension(VertexAttribute.Tangent) != 4)
                {
                    return "packed tangents";
                }
            }
            stride = src.GetVertexBufferStride(stream);
            posOff = src.GetVertexAttributeOffset(VertexAttribute.Position);
            nrmOff = hasNrm ? src.GetVertexAttributeOffset(VertexAttribute.Normal) : 0;
            tanOff = hasTan ? src.GetVertexAttributeOffset(VertexAttribute.Tangent) : 0;

            int vertexCount = src.vertexCount;
            // Position offsets count above a fraction of the mesh's size,
            // normal and tangent offsets above a fixed length.
            float mag = Mathf.Max(1e-7f, src.bounds.size.magnitude * PosRel);
            float posMin2 = mag * mag;
            float dirMin2 = DirEps * DirEps;
            // Per vertex, how many shapes move it past a threshold; this sizes each vertex's slice
            // of the delta array.
            var hit = new int[vertexCount];

            // Two passes: count deltas per vertex, then fill.
            var frameVertices = new Vector3[vertexCount];
            var frameNormals = new Vector3[vertexCount];
            var frameTangents = new Vector3[vertexCount];
            var shapeNames = new string[shapes];
            frameWeight = new float[shapes];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int shape = 0; shape < shapes; shape++)
                {
                    if (pass == 0)
                    {
                        shapeNames[shape] = src.GetBlendShapeName(shape);
                        frameWeight[shape] = src.GetBlendShapeFrameWeight(shape, 0);
                        // A frame weight near zero is replaced by 100, which avoids dividing by it
                        // in LateUpdate.
                        if (Mathf.Abs(frameWeight[shape]) < 0.0001f)
                        {
                            frameWeight[shape] = 100f;
                        }
                    }
                    src.GetBlendShapeFrameVertices(shape, 0, frameVertices, frameNormals, frameTangents);
                    for (int v = 0; v < vertexCount; v++)
                    {
                        // Exactly zero offsets are skipped outright and are not counted in before,
                        // which reports the raw non-zero total.
                        if (frameVertices[v] == Vector3.zero && frameNormals[v] == Vector3.zero
                            && frameTangents[v] == Vector3.zero)
                        {
                            continue;
                        }
                        // Both passes apply the same tests, so pass 1 writes exactly hit[v] deltas
                        // for each vertex and fills its range completely.
                        bool pos = frameVertices[v].sqrMagnitude > posMin2;
                        bool nrm = hasNrm && frameNormals[v].sqrMagnitude > dirMin2;
                        bool tan = hasTan && frameTangents[v].sqrMagnitude > dirMin2;
                        if (pass == 0)
                        {
                            ++before;
                            if (pos || nrm || tan)
                            {
                                ++hit[v];
                            }
                        }
                        else if (pos || nrm || tan)
                        {
                            int slot = slotByVertex[v];
                            // slotCount is the fill cursor inside the vertex's range; parts below
                            // their threshold are stored as zero, while the others keep full
                            // precision.
                            deltas[ranges[slot].x + slotCount[slot]++] = new Delta
                            {
                                shape = (uint)shape,
                                pos = pos ? frameVertices[v] : Vector3.zero,
                                nrm = nrm ? frameNormals[v] : Vector3.zero,
                                tan = tan ? frameTangents[v] : Vector3.zero,
                            };
                        }
                    }
                }
                if (pass == 1)
                {
                    break;
                }
                // Prefix sums lay the ranges out back to back: hit [0,2,0,3] gives verts [1,3],
                // ranges (0,2) and (2,3), total 5, slotByVertex [-1,0,-1,1].
                slotByVertex = new int[vertexCount];
                int total = 0;
                for (int v = 0; v < vertexCount; v++)
                {
                    if (hit[v] == 0)
                    {
                        slotByVertex[v] = -1;
                        continue;
                    }
                    slotByVertex[v] = verts.Count;
                    verts.Add((uint)v);
                    ranges.Add(new Vector2Int(total, hit[v]));
                    total += hit[v];
                }
                count = verts.Count;
                if (count == 0)
                {
                    return "no visible shape deltas";
                }
                // Left uninitialised because pass 1 writes every one of the total slots.
                deltas = new NativeArray<Delta>(total, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                slotCount = new int[count];
            }

            var vertex = src.vertices;
            var normals = hasNrm ? src.normals : null;
            var tangents = hasTan ? src.tangents : null;

            // Rest pose of every affected vertex; our copy of the mesh keeps
            // zeroed shapes and a raw vertex buffer the compute pass writes.
            var rest = new Rest[count];
            for (int k = 0; k < count; k++)
            {
                int v = (int)verts[k];
                rest[k] = new Rest
                {
                    pos = vertex[v],
                    nrm = hasNrm ? normals[v] : Vector3.zero,
                    tan = hasTan ? tangents[v] : Vector4.zero,
                };
            }
            // Weights are captured before the mesh swap and set back afterwards so the renderer
            // keeps its current pose.
            var weightsNow = new float[shapes];
            for (int s = 0; s < shapes; s++)
            {
                weightsNow[s] = r.GetBlendShapeWeight(s);
            }
            // The copy keeps shape names and frame weights with all-zero offsets, so shape indices
            // and the renderer's weight API stay unchanged while Unity's own blending adds
            // nothing.
            mesh = Instantiate(src);
            mesh.name = src.name;
            mesh.ClearBlendShapes();
            Array.Clear(frameVertices, 0, vertexCount);
            Array.Clear(frameNormals, 0, vertexCount);
            Array.Clear(frameTangents, 0, vertexCount);
            for (int s = 0; s < shapes; s++)
            {
                mesh.AddBlendShapeFrame(
                    shapeNames[s], frameWeight[s],
                    frameVertices, frameNormals, frameTangents);
            }
            // The copy's vertex buffer must allow raw access for the compute shader to bind and
            // write it.
            mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            r.sharedMesh = mesh;
            for (int s = 0; s < shapes; s++)
            {
                r.SetBlendShapeWeight(s, weightsNow[s]);
            }
            // Set only once the copy is in place; until then LateUpdate returns at its first
            // check.
            smr = r;

            // Strides are bytes per element: 4 for a uint index, 8 for a Vector2Int range, 40 for
            // Rest and Delta, 4 for a float weight.
            bVertex = new ComputeBuffer(count, 4);
            bVertex.SetData(verts);
            bRange = new ComputeBuffer(count, 8);
            bRange.SetData(ranges);
            bRest = new ComputeBuffer(count, 10 * 4);
            bRest.SetData(rest);
            bDelta = new ComputeBuffer(deltas.Length, 4 * 10);
            bDelta.SetData(deltas);
            bWeight = new ComputeBuffer(shapes, 4);
            weights = new float[shapes];
            deltaCount = deltas.Length;
            return null;
        }

        /// <summary>
        /// Property ids are looked up once and shared by all instances.
        /// </summary>
        private static readonly int idVertex = Shader.PropertyToID("_Vertex");
        private static readonly int idRange = Shader.PropertyToID("_Range");
        private static readonly int idRest = Shader.PropertyToID("_Rest");
        private static readonly int idDelta = Shader.PropertyToID("_Delta");
        private static readonly int idWeight = Shader.PropertyToID("_Weight");
        private static readonly int idVertices = Shader.PropertyToID("_Vertices");
        private static readonly int idCount = Shader.PropertyToID("_Count");
        private static readonly int idStride = Shader.PropertyToID("_Stride");
        private static readonly int idPosOff = Shader.PropertyToID("_PosOff");
        private static readonly int idNrmOff = Shader.PropertyToID("_NrmOff");
        private static readonly int idTanOff = Shader.PropertyToID("_TanOff");
        private static readonly int idHasNrm = Shader.PropertyToID("_HasNrm");
        private static readonly int idHasTan = Shader.PropertyToID("_HasTan");

        // Skipped as long as no blendshape weight changes.
        private bool dirty = true;

        private void LateUpdate()
        {
            if (!smr || mesh == null)
            {
                return;
            }
            for (int s = 0; s < shapes; s++)
            {
                // Dividing by the frame weight gives a fraction of the full shape, e.g. 25 on a
                // frame weighted 100 gives 0.25.
                float w = smr.GetBlendShapeWeight(s) / frameWeight[s];
                if (w != weights[s])
                {
                    weights[s] = w;
                    dirty = true;
                }
            }
            if (!dirty)
            {
                return;
            }
            // Borrow the mesh's vertex buffer once it is available.
            if (vertexBuffer == null)
            {
                vertexBuffer = mesh.GetVertexBuffer(stream);
            }
            if (vertexBuffer == null)
            {
                return;
            }
            dirty = false;
            bWeight.SetData(weights);
            shader.SetBuffer(kernel, idVertex, bVertex);
            shader.SetBuffer(kernel, idRange, bRange);
            shader.SetBuffer(kernel, idRest, bRest);
            shader.SetBuffer(kernel, idDelta, bDelta);
            shader.SetBuffer(kernel, idWeight, bWeight);
            shader.SetBuffer(kernel, idVertices, vertexBuffer);
            shader.SetInt(idCount, count);
            shader.SetInt(idStride, stride);
            shader.SetInt(idPosOff, posOff);
            shader.SetInt(idNrmOff, nrmOff);
            shader.SetInt(idTanOff, tanOff);
            shader.SetInt(idHasNrm, hasNrm ? 1 : 0);
            shader.SetInt(idHasTan, hasTan ? 1 : 0);
            // One thread group of 64 per 64 affected vertices, rounded up: 130 vertices give
            // (130+63)/64 = 3 groups.
            shader.Dispatch(kernel, (count + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Also runs for a component removed after a refused Build, so each buffer is checked for
        /// null before release.
        /// </summary>
        private void OnDestroy()
        {
            bVertex?.Release();
            bRange?.Release();
            bRest?.Release();
            bDelta?.Release();
            bWeight?.Release();
            // The handle from GetVertexBuffer is disposed here, with the mesh copy that owns it
            // destroyed just after.
            vertexBuffer?.Dispose();
            if (mesh)
            {
                Destroy(mesh);
            }
        }
    }
}
