// Stand-in of the Unity engine (not Unity's code): Texture, Texture2D (pixels kept in memory, row 0 at
// the bottom; PNG/JPG through StbImageSharp/StbImageWriteSharp), WebCamTexture (no devices).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only four texture formats exist here, so any other format Unity offers cannot be named.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        [SerializeField] protected int m_Width, m_Height;
        [SerializeField] FilterMode m_FilterMode = FilterMode.Bilinear;
        [SerializeField] TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
        public virtual TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }
        /// <summary>
        /// This is a fixed value for every texture that doesn't override it, such as WebCamTexture.
        /// Unity's Texture.graphicsFormat reports the texture's actual format.
        /// </summary>
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public virtual TextureDimension dimension => TextureDimension.Tex2D;
    }

    public partial class Texture2D : Texture
    {
        [SerializeField] TextureFormat m_Format = TextureFormat.RGBA32;
        [SerializeField] Color32[] m_Pixels;   // row-major, row 0 = bottom
        [SerializeField] bool m_Readable = true, m_Linear;
        public TextureFormat format => m_Format;
        public override GraphicsFormat graphicsFormat => m_Format == TextureFormat.RGBAFloat ? GraphicsFormat.R32G32B32A32_SFloat
            : m_Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;

        internal Texture2D() { }   // for deserialisers: field initialisers run, fields come from the data
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain is ignored here and no mip levels exist, unlike Unity, which allocates them
        /// when asked. Every format also keeps one Color32 per pixel. An RGBAFloat texture
        /// therefore keeps only 8 bits per channel, unlike Unity's 32-bit floats.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            m_Format = textureFormat; m_Linear = linear; Allocate(width, height);
        }

        void Allocate(int w, int h)
        {
            m_Width = w; m_Height = h; m_Pixels = new Color32[w * h];
            // A new texture starts out grey, not blank.
            var c = new Color32(205, 205, 205, 205);
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = c;
        }

        public override int width { get => m_Width; set => throw new InvalidOperationException("Texture2D.width is read-only"); }
        public override int height { get => m_Height; set => throw new InvalidOperationException("Texture2D.height is read-only"); }

        void CheckReadable() { if (!m_Readable) throw new InvalidOperationException($"Texture '{name}' is not readable"); }
        int Index(int x, int y) => Wrap(y, m_Height) * m_Width + Wrap(x, m_Width);
        int Wrap(int v, int n)
        {
            if (wrapMode == TextureWrapMode.Repeat) { v %= n; return v < 0 ? v + n : v; }
            return v < 0 ? 0 : v >= n ? n - 1 : v;
        }

        public void SetPixel(int x, int y, Color color) { CheckReadable(); m_Pixels[Index(x, y)] = color; }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: array size doesn't match the texture");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels32: array size doesn't match the texture");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored, unlike Unity, which copies the pixels
        /// to the GPU and rebuilds the mips. makeNoLongerReadable only blocks later reads; the
        /// pixels stay in memory.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) m_Readable = false; }

        /// <summary>Decodes a PNG/JPG/... file; on failure returns false and keeps the old content.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;   // file rows run top-down; ours bottom-up
                for (int x = 0; x < w; x++, src += 4)
                    px[y * w + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            m_Width = w; m_Height = h; m_Pixels = px; m_Readable = !markNonReadable;
            if (m_Format != TextureFormat.RGBA32 && m_Format != TextureFormat.ARGB32 && m_Format != TextureFormat.RGB24) m_Format = TextureFormat.RGBA32;
            return true;
        }

        byte[] TopDownRgba()
        {
            CheckReadable();
            int w = m_Width, h = m_Height;
            var b = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = m_Pixels[y * w + x]; int o = ((h - 1 - y) * w + x) * 4;
                    b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a;
                }
            return b;
        }

        public byte[] EncodeToPNG()
        {
            var ms = new MemoryStream();
            new ImageWriter().WritePng(TopDownRgba(), m_Width, m_Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = n };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }
        static Texture2D s_White, s_Black;
        public static Texture2D whiteTexture => s_White ? s_White : (s_White = Solid("UnityWhite", new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => s_Black ? s_Black : (s_Black = Solid("UnityBlack", new Color32(0, 0, 0, 255)));
    }

    public struct WebCamDevice
    {
        public string name => m_Name;
        internal string m_Name;
    }

    /// <summary>No cameras here: devices is empty and a texture never delivers a frame.</summary>
    public partial class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices => new WebCamDevice[0];
        public WebCamTexture() : this("", 0, 0, 0) { }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        { this.deviceName = deviceName; m_Width = 16; m_Height = 16; }
        public string deviceName { get; set; }
        public bool isPlaying { get; private set; }
        public bool didUpdateThisFrame => false;
        public bool videoVerticallyMirrored => false;
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}
