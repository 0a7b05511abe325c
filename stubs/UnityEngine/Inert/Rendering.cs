// Stand-in of the Unity engine (not Unity's code): cameras, materials, render textures, lights, GL,
// Graphics, GPU readback and compute. Inert: state is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CustomRenderTextureUpdateMode { OnLoad, Realtime, OnDemand }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public static Camera main
        {
            get { foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c; return null; }
        }
        /// <summary>
        /// Does nothing here, so targetTexture is never written; in Unity, Render draws the
        /// camera's view at once.
        /// </summary>
        public void Render() { }
    }

    public partial class Light : Behaviour
    {
        [SerializeField] LightType m_Type = LightType.Point;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f;
        [SerializeField] LightShadows m_Shadows;
        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public static partial class RenderSettings
    {
        public static Material skybox;
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity = 1f;
    }

    public static partial class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount = 1;
        /// <summary>
        /// Always Linear in this stub, whatever the project setting; Unity reports the project's
        /// colour space. So a RenderTexture made with the Default read-write mode is always sRGB
        /// here.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static partial class ScreenCapture
    {
        // Nothing is drawn, so the picture is a blank screen-sized PNG.
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // The file is written at once here, while Unity takes the shot at the end of the
                // current frame.
                System.IO.File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height).EncodeToPNG());
            }
            catch (Exception e) { Debug.LogWarning("[ScreenCapture] " + e.Message); }
        }
    }

    public static partial class GL
    {
        public const int TRIANGLES = 4, QUADS = 7, LINES = 1;
        public static bool sRGBWrite;
        /// <summary>
        /// Every GL call here is a no-op, so nothing is drawn and no matrix stack is kept; only
        /// sRGBWrite holds its value.
        /// </summary>
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Copies nothing: dest keeps its contents, unlike Unity, which draws source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat, int pass = -1) { }
    }

    public partial class Material : Object
    {
        // Properties by name, in serialized lists (bundles and Instantiate copy them).
        [Serializable] internal class Prop { public string name; public float f; public Vector4 v; public Texture tex; public Vector2 scale = Vector2.one, offset; }
        [SerializeField] Shader m_Shader;
        [SerializeField] int m_RenderQueue = -1;
        [SerializeField] bool m_EnableInstancing;
        [SerializeField] List<Prop> m_Floats = new(), m_Vectors = new(), m_Textures = new();
        [SerializeField] List<string> m_Keywords = new(), m_TagKeys = new(), m_TagValues = new();

        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            if (source == null) return;
            static List<Prop> Copy(List<Prop> l) => l.ConvertAll(p => new Prop { name = p.name, f = p.f, v = p.v, tex = p.tex, scale = p.scale, offset = p.offset });
            m_Shader = source.m_Shader; name = source.name; m_RenderQueue = source.m_RenderQueue; m_EnableInstancing = source.m_EnableInstancing;
            m_Floats = Copy(source.m_Floats); m_Vectors = Copy(source.m_Vectors); m_Textures = Copy(source.m_Textures);
            m_Keywords = new(source.m_Keywords); m_TagKeys = new(source.m_TagKeys); m_TagValues = new(source.m_TagValues);
        }
        public Shader shader { get => m_Shader; set => m_Shader = value; }
        /// <summary>
        /// An unset queue reads as 2000 here; Unity reports the shader's own queue instead.
        /// </summary>
        public int renderQueue { get => m_RenderQueue < 0 ? 2000 : m_RenderQueue; set => m_RenderQueue = value; }
        public bool enableInstancing { get => m_EnableInstancing; set => m_EnableInstancing = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        static Prop Find(List<Prop> l, string name) { foreach (var p in l) if (p.name == name) return p; return null; }
        static Prop Add(List<Prop> l, string name) { var p = Find(l, name); if (p == null) l.Add(p = new Prop { name = name }); return p; }
        /// <summary>
        /// True only for names already set on this material; Unity also answers true for properties
        /// the shader declares but that were never set.
        /// </summary>
        public bool HasProperty(string name) => Find(m_Floats, name) != null || Find(m_Vectors, name) != null || Find(m_Textures, name) != null;
        public void SetFloat(string name, float value) => Add(m_Floats, name).f = value;
        public float GetFloat(string name) => Find(m_Floats, name)?.f ?? 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        /// <summary>
        /// The values are dropped here, unlike Unity, which stores the array on the material.
        /// </summary>
        public void SetFloatArray(int nameID, float[] values) { }
        public void SetVector(string name, Vector4 value) => Add(m_Vectors, name).v = value;
        public void SetColor(string name, Color value) => SetVector(name, new Vector4(value.r, value.g, value.b, value.a));
        public Color GetColor(string name) { var p = Find(m_Vectors, name); return p == null ? new Color(0, 0, 0, 0) : new Color(p.v.x, p.v.y, p.v.z, p.v.w); }
        public void SetTexture(string name, Texture value) => Add(m_Textures, name).tex = value;
        public Texture GetTexture(string name) => Find(m_Textures, name)?.tex;
        public void SetTextureScale(string name, Vector2 value) => Add(m_Textures, name).scale = value;
        public Vector2 GetTextureScale(string name) => Find(m_Textures, name)?.scale ?? Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => Add(m_Textures, name).offset = value;
        public Vector2 GetTextureOffset(string name) => Find(m_Textures, name)?.offset ?? Vector2.zero;
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        /// <summary>
        /// Only tags stored on the material are read and searchFallbacks is ignored; Unity reads
        /// the shader's tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { int i = m_TagKeys.IndexOf(tag); return i >= 0 ? m_TagValues[i] : defaultValue; }
        /// <summary>
        /// Always true and binds nothing, unlike Unity, where SetPass can fail and otherwise
        /// activates the pass for GL drawing.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public partial class RenderTexture : Texture
    {
        [SerializeField] RenderTextureFormat m_Format;
        [SerializeField] int m_Depth, m_AntiAliasing = 1;
        [SerializeField] bool m_SRGB;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; m_Depth = depth; m_Format = format;
            m_SRGB = readWrite != RenderTextureReadWrite.Linear && QualitySettings.activeColorSpace == ColorSpace.Linear;
        }
        public int antiAliasing { get => m_AntiAliasing; set => m_AntiAliasing = Mathf.Max(1, value); }
        public bool sRGB => m_SRGB;
        public override GraphicsFormat graphicsFormat => m_Format switch
        {
            RenderTextureFormat.ARGB32 => m_SRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm,
            RenderTextureFormat.ARGBHalf => GraphicsFormat.R16G16B16A16_SFloat,
            RenderTextureFormat.ARGBFloat => GraphicsFormat.R32G32B32A32_SFloat,
            _ => GraphicsFormat.R8G8B8A8_UNorm,
        };
        internal int BytesPerPixel => m_Format switch { RenderTextureFormat.ARGBFloat => 16, RenderTextureFormat.ARGBHalf => 8, _ => 4 };
        /// <summary>
        /// Allocates nothing and always reports success, and Release frees nothing; in Unity these
        /// create and free the GPU texture.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public partial class CustomRenderTexture : RenderTexture
    {
        [SerializeField] Material m_Material;
        [SerializeField] CustomRenderTextureUpdateMode m_UpdateMode;
        public CustomRenderTexture(int width, int height) : base(width, height, 0, RenderTextureFormat.ARGBFloat) { }
        public Material material { get => m_Material; set => m_Material = value; }
        public CustomRenderTextureUpdateMode updateMode { get => m_UpdateMode; set => m_UpdateMode = value; }
        /// <summary>
        /// Initialize and Update run no shader here, so the texture never takes content from
        /// material, unlike Unity.
        /// </summary>
        public void Initialize() { }
        public void Update() { }
    }

    public partial class ComputeShader : Object
    {
        public int FindKernel(string name) => 0;
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetInt(int nameID, int val) { }
        /// <summary>
        /// No kernel runs here, so buffers keep only what SetData put in them; FindKernel also
        /// gives 0 for any name.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    // GPU buffers: the data is kept, nothing runs on it.
    public partial class ComputeBuffer
    {
        byte[] data;
        public ComputeBuffer(int count, int stride) { data = new byte[(long)count * stride]; }
        void Put(ReadOnlySpan<byte> bytes) { if (data != null) bytes.Slice(0, Math.Min(bytes.Length, data.Length)).CopyTo(data); }
        public void SetData(Array d)
        {
            if (data == null || d == null) return;
            var h = GCHandle.Alloc(d, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject(), data, 0, Math.Min(data.Length, Buffer.ByteLength(d))); }
            finally { h.Free(); }
        }
        public void SetData<T>(List<T> d) where T : struct => Put(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(d)));
        public void SetData<T>(NativeArray<T> d) where T : struct => Put(MemoryMarshal.AsBytes(d.AsReadOnlySpan()));
        public void Release() { data = null; }
    }

    public partial class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32 }
        internal GraphicsBuffer() { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public readonly partial struct ShaderTagId
    {
        public static readonly ShaderTagId none = default;
        public string name { get; }
        public ShaderTagId(string name) { this.name = name; }
    }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    /// <summary>A finished readback: the request reports blank (zero) data of the texture's size.</summary>
    public partial struct AsyncGPUReadbackRequest
    {
        internal byte[] m_Data;
        internal bool m_Error;
        public bool hasError => m_Error || m_Data == null;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return NativeArray<T>.View(m_Data);
        }
    }

    public static partial class AsyncGPUReadback
    {
        static int BytesPerPixel(TextureFormat f) => f switch { TextureFormat.RGBAFloat => 16, TextureFormat.RGB24 => 3, _ => 4 };
        // One blank pinned block per size is shared by every readback (frames come often).
        static readonly Dictionary<int, byte[]> blanks = new();
        static byte[] Blank(int n) { lock (blanks) { if (!blanks.TryGetValue(n, out var b)) { if (blanks.Count > 8) blanks.Clear(); blanks[n] = b = GC.AllocateArray<byte>(n, pinned: true); } return b; } }
        static AsyncGPUReadbackRequest Make(Texture src, int bpp)
        {
            var r = new AsyncGPUReadbackRequest { m_Error = src == null };
            if (!r.m_Error) { r.m_Data = Blank(Math.Max(0, src.width * src.height * bpp)); }
            return r;
        }
        // The callback runs at once (the stand-in has no GPU queue).
        static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest r, Action<AsyncGPUReadbackRequest> callback) { callback?.Invoke(r); return r; }
        /// <summary>
        /// mipIndex is ignored: the blank data always has the size of the full texture, where Unity
        /// returns the size of the requested mip.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(src, src is RenderTexture rt ? rt.BytesPerPixel : src is Texture2D t2 ? BytesPerPixel(t2.format) : 4), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(Make(src, BytesPerPixel(dstFormat)), callback);
        public static void WaitAllRequests() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None, R8G8B8A8_UNorm, R8G8B8A8_SRGB, R16G16B16A16_SFloat, R32G32B32A32_SFloat }
}
