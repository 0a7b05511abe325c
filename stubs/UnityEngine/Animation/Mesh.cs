// Stand-in of the Unity engine (not Unity's code): Mesh data (vertices, normals, tangents, uv, colors,
// sub-mesh triangles, bone weights, bind poses, bounds, blend shapes) and the renderers that hold meshes and
// materials. Nothing is drawn: renderers keep their state and report world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's mesh data and mesh renderers. A Mesh keeps its own copies of vertex arrays,
    /// one triangle index list per sub-mesh and its blend-shape frames, and a readable flag guards
    /// access to them. Renderers report world-space bounds by taking the local box from their mesh
    /// and passing it through their transform.
    /// </summary>
    [Serializable] public struct BoneWeight
    {
        [SerializeField] float m_Weight0, m_Weight1, m_Weight2, m_Weight3;
        [SerializeField] int m_BoneIndex0, m_BoneIndex1, m_BoneIndex2, m_BoneIndex3;
        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }
    }

    public sealed partial class Mesh : Object
    {
        [Serializable] internal class Frame { public float weight; public Vector3[] vertices, normals, tangents; }
        [Serializable] internal class Shape { public string name; public List<Frame> frames = new List<Frame>(); }

        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] BoneWeight[] m_BoneWeights = new BoneWeight[0];
        [SerializeField] Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        [SerializeField] Bounds m_Bounds;
        [SerializeField] List<Shape> m_Shapes = new List<Shape>();
        [SerializeField] bool m_Readable = true;

        public Mesh() { }

        void Check() { if (!m_Readable) throw new InvalidOperationException($"Not allowed to access the vertex data of mesh '{name}' (isReadable is false)"); }
        T[] Get<T>(T[] a) { Check(); return (T[])a.Clone(); }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public Vector3[] vertices { get => Get(m_Vertices); set { Check(); m_Vertices = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Get(m_Normals); set { Check(); m_Normals = Copy(value); } }
        public Vector4[] tangents { get => Get(m_Tangents); set { Check(); m_Tangents = Copy(value); } }
        public Vector2[] uv { get => Get(m_UV); set { Check(); m_UV = Copy(value); } }
        public BoneWeight[] boneWeights { get => Get(m_BoneWeights); set { Check(); m_BoneWeights = Copy(value); } }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = Copy(value); }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (value >= 0 && value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public int[] triangles
        {
            get { Check(); var all = new List<int>(); foreach (var s in m_SubMeshes) all.AddRange(s); return all.ToArray(); }
            set { Check(); m_SubMeshes = new List<int[]> { CheckIndices(value) }; }
        }
        public void SetTriangles(int[] triangles, int submesh) { Check(); if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1; m_SubMeshes[submesh] = CheckIndices(triangles); }
        /// <summary>
        /// This only checks that each index falls within the vertex range. It never rejects an
        /// index count that is not a multiple of 3, whereas Unity refuses such triangles with an
        /// error.
        /// </summary>
        int[] CheckIndices(int[] t)
        {
            t = Copy(t);
            foreach (var i in t) if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException($"Mesh '{name}': a triangle index ({i}) is out of bounds (vertex count {m_Vertices.Length})");
            return t;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Hands the data to the GPU (nothing here); with markNoLongerReadable the CPU copy is dropped.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            m_Readable = false;
            m_Vertices = new Vector3[m_Vertices.Length];
            m_Normals = m_Normals.Length > 0 ? new Vector3[m_Normals.Length] : m_Normals;
            m_Tangents = m_Tangents.Length > 0 ? new Vector4[m_Tangents.Length] : m_Tangents;
            m_UV = new Vector2[0]; m_BoneWeights = new BoneWeight[0];
            foreach (var s in m_Shapes) foreach (var f in s.frames) f.vertices = f.normals = f.tangents = null;
        }

        // ---- vertex layout: one stream of float32 attributes (position, normal, tangent, uv0), as Unity lays
        // out a plain mesh; there is no GPU here, so GetVertexBuffer gives null ----
        public UnityEngine.GraphicsBuffer.Target vertexBufferTarget { get; set; } = UnityEngine.GraphicsBuffer.Target.Vertex;
        int Dim(UnityEngine.Rendering.VertexAttribute a) => a switch
        {
            UnityEngine.Rendering.VertexAttribute.Position => m_Vertices.Length > 0 ? 3 : 0,
            UnityEngine.Rendering.VertexAttribute.Normal => m_Normals.Length > 0 ? 3 : 0,
            UnityEngine.Rendering.VertexAttribute.Tangent => m_Tangents.Length > 0 ? 4 : 0,
            UnityEngine.Rendering.VertexAttribute.TexCoord0 => m_UV.Length > 0 ? 2 : 0,
            _ => 0,
        };
        public bool HasVertexAttribute(UnityEngine.Rendering.VertexAttribute attr) => Dim(attr) > 0;
        public int GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute attr) => Dim(attr);
        public UnityEngine.Rendering.VertexAttributeFormat GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute attr) => UnityEngine.Rendering.VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute attr) => Dim(attr) > 0 ? 0 : -1;
        public int GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute attr)
        {
            if (Dim(attr) == 0) return -1;
            int o = 0;
            for (var a = UnityEngine.Rendering.VertexAttribute.Position; a < attr; a++) o += 4 * Dim(a);
            return o;
        }
        public int GetVertexBufferStride(int stream)
        {
            int o = 0;
            if (stream == 0) for (var a = UnityEngine.Rendering.VertexAttribute.Position; a <= UnityEngine.Rendering.VertexAttribute.TexCoord0; a++) o += 4 * Dim(a);
            return o;
        }
        public UnityEngine.GraphicsBuffer GetVertexBuffer(int index) => null;

        // ---- blend shapes ----
        public int blendShapeCount => m_Shapes.Count;
        Shape ShapeAt(int i) => i >= 0 && i < m_Shapes.Count ? m_Shapes[i] : throw new ArgumentOutOfRangeException(nameof(i), $"Mesh '{name}' has {m_Shapes.Count} blend shape(s)");
        public string GetBlendShapeName(int shapeIndex) => ShapeAt(shapeIndex).name;
        public int GetBlendShapeIndex(string blendShapeName) => m_Shapes.FindIndex(s => s.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => ShapeAt(shapeIndex).frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => ShapeAt(shapeIndex).frames[frameIndex].weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Check();
            var f = ShapeAt(shapeIndex).frames[frameIndex];
            void Out(Vector3[] src, Vector3[] dst)
            {
                if (dst == null) return;
                if (dst.Length < m_Vertices.Length) throw new ArgumentException("the delta arrays must hold vertexCount elements");
                if (src != null) Array.Copy(src, dst, m_Vertices.Length); else Array.Clear(dst, 0, m_Vertices.Length);
            }
            Out(f.vertices, deltaVertices); Out(f.normals, deltaNormals); Out(f.tangents, deltaTangents);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Check();
            int n = m_Vertices.Length;
            if (deltaVertices == null || deltaVertices.Length != n) throw new ArgumentException($"Mesh '{name}': blend shape '{shapeName}' needs {n} delta vertices");
            int i = GetBlendShapeIndex(shapeName);
            var s = i >= 0 ? m_Shapes[i] : new Shape { name = shapeName };
            if (s.frames.Count > 0 && frameWeight <= s.frames[s.frames.Count - 1].weight)
                throw new ArgumentException($"Mesh '{name}': frames of blend shape '{shapeName}' must have increasing weights");
            Vector3[] Take(Vector3[] a) => a != null && a.Length == n ? (Vector3[])a.Clone() : null;
            s.frames.Add(new Frame { weight = frameWeight, vertices = Take(deltaVertices), normals = Take(deltaNormals), tangents = Take(deltaTangents) });
            if (i < 0) m_Shapes.Add(s);
        }
        public void ClearBlendShapes() => m_Shapes.Clear();

        // Instantiate: a copy with its own arrays and blend shape frames.
        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.m_SubMeshes = m_SubMeshes.ConvertAll(a => (int[])a.Clone());
            m.m_Shapes = m_Shapes.ConvertAll(s => new Shape { name = s.name, frames = s.frames.ConvertAll(f => new Frame { weight = f.weight, vertices = f.vertices, normals = f.normals, tangents = f.tangents }) });
            return m;
        }
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        [NonSerialized] bool m_Owned;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Owned = false; } }
    }

    public partial class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        // The local-space box whose world-space bounds the renderer reports.
        internal virtual Bounds LocalBox() => default;

        // World-axis box around the local box, through the transform.
        public Bounds bounds
        {
            get
            {
                var b = LocalBox();
                var m = transform.localToWorldMatrix;
                var c = m.MultiplyPoint3x4(b.center);
                var e = b.extents;
                var w = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                return new Bounds(c, w * 2f);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBox() { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }

        // Weights are kept per index (0..100 by convention); an index past the mesh's shapes is ignored.
        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || !m_Mesh || index >= m_Mesh.blendShapeCount) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }

        // The mesh's bind-pose box, in the renderer's own space.
        internal override Bounds LocalBox() => m_Mesh ? m_Mesh.bounds : default;
    }
}
