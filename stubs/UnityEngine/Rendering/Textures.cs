// Stand-in for UnityEngine.Texture2D, RenderTexture and ScreenCapture (part of the UnityEngine
// stand-in, see README). Texture2D keeps real CPU pixels and encodes real PNGs; render textures and
// the screen hold no image (nothing is drawn), so reading from them gives blank opaque pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Texture2D : Texture
    {
        int m_Width, m_Height;
        TextureFormat m_Format;
        Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive (" + width + "x" + height + ").");
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_Pixels = (Color32[])m_Pixels.Clone();
            return copy;
        }

        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D.width cannot be set."); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D.height cannot be set."); }
        public TextureFormat format => m_Format;

        bool HasAlpha => m_Format != TextureFormat.RGB24;

        // ---- pixels (row 0 is the bottom row, as in Unity) ----

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("SetPixels32: the array must hold width*height (" + m_Pixels.Length + ") pixels.");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public Color[] GetPixels()
        {
            var c = new Color[m_Pixels.Length];
            for (int i = 0; i < c.Length; i++) c[i] = m_Pixels[i];
            return c;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length)
                throw new ArgumentException("SetPixels: the array must hold width*height (" + m_Pixels.Length + ") pixels.");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        public Color GetPixel(int x, int y) => m_Pixels[Wrap(y, m_Height, wrapModeV) * m_Width + Wrap(x, m_Width, wrapModeU)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return Math.Clamp(i, 0, n - 1);
            int r = i % n;
            return r < 0 ? r + n : r;
        }

        /// <summary>Copies a block of the active render texture (or the screen) into the texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            int srcW = rt != null ? rt.width : Screen.width, srcH = rt != null ? rt.height : Screen.height;
            int x0 = Mathf.RoundToInt(source.x), y0 = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            if (x0 < 0 || y0 < 0 || x0 + w > srcW || y0 + h > srcH)
            {
                Debug.LogError("Trying to read pixel out of bounds");
                return;
            }
            // The source holds no image: what is read is blank, opaque black.
            var blank = new Color32(0, 0, 0, 255);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    SetPixel(destX + x, destY + y, blank);
        }

        /// <summary>Uploads to the GPU in Unity; here the pixels are already live.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// <summary>A real PNG of the pixels (RGBA, or RGB for formats without alpha).</summary>
        public byte[] EncodeToPNG() => PngEncoder.Encode(m_Pixels, m_Width, m_Height, HasAlpha);
    }

    public class RenderTexture : Texture
    {
        int m_Width, m_Height;
        bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>The render texture reads and blits go to; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public override int width
        {
            get => m_Width;
            set { if (m_Created) throw new InvalidOperationException("Setting the size of a created RenderTexture is not supported."); m_Width = value; }
        }

        public override int height
        {
            get => m_Height;
            set { if (m_Created) throw new InvalidOperationException("Setting the size of a created RenderTexture is not supported."); m_Height = value; }
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create() => m_Created = true;
        public bool IsCreated() => m_Created;

        /// <summary>Frees the (here imaginary) GPU memory; the object stays usable.</summary>
        public void Release() => m_Created = false;

        internal override void OnEngineDestroy()
        {
            m_Created = false;
            if (ReferenceEquals(active, this)) active = null;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>A screen-sized texture of the current frame; nothing is drawn, so it is blank opaque black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var px = new Color32[Screen.width * Screen.height];
            Array.Fill(px, new Color32(0, 0, 0, 255));
            tex.SetPixels32(px);
            return tex;
        }
    }
}
