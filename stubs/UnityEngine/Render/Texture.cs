// Stand-in for the Unity engine: Texture, Texture2D, RenderTexture and Sprite. Textures hold their pixels
// (bottom row first, as the engine's pixel calls count them); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Texture, Texture2D, RenderTexture and Sprite using plain pixel arrays, and
    /// nothing is drawn. Texture2D writes and reads those arrays directly. RenderTexture allocates
    /// its pixels on Create and hands out pooled temporaries. ReadPixels copies from whichever
    /// RenderTexture is active. Sample looks up a colour by point or bilinear filtering, with
    /// Repeat or Clamp wrapping.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, RGB565 = 4, Default = 7, RGB111110Float = 22 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color[] m_pixels = new Color[0];

        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color[m_width * m_height];
        }

        private Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_width) + m_width) % m_width;
                y = ((y % m_height) + m_height) % m_height;
            }
            else
            {
                x = Math.Min(Math.Max(x, 0), m_width - 1);
                y = Math.Min(Math.Max(y, 0), m_height - 1);
            }
            return m_pixels[y * m_width + x];
        }

        // The colour at normalised coordinates (u, v), filtered as the texture says.
        internal Color Sample(float u, float v)
        {
            if (m_width == 0 || m_height == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Round(fx), (int)Math.Round(fy));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Texel(x0, y0) * (1f - tx) + Texel(x0 + 1, y0) * tx;
            Color top = Texel(x0, y0 + 1) * (1f - tx) + Texel(x0 + 1, y0 + 1) * tx;
            return bottom * (1f - ty) + top * ty;
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly TextureFormat m_format;

        /// <summary>
        /// The mipChain argument is ignored and no mip levels are ever kept, unlike Unity, which
        /// builds a full mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_format = textureFormat;
            Allocate(width, height);
        }

        // A small all-white texture, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.m_pixels.Length; i++) white.m_pixels[i] = Color.white;
                }
                return white;
            }
        }

        // 8-bit formats keep each channel to 1/255 steps in 0..1.
        private Color Store(Color c) { return m_format == TextureFormat.RGBA32 ? (Color)(Color32)c : c; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = Store(color);
        }

        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }

        public Color32[] GetPixels32()
        {
            var o = new Color32[m_pixels.Length];
            for (int i = 0; i < o.Length; i++) o[i] = m_pixels[i];
            return o;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = Store(colors[i]);
        }

        // Pixels are held in one place, so uploading changes nothing.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies a block of the active render texture (the screen, which nothing is drawn on, when
        // none is active) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                    Color c = Color.black;
                    if (from != null && fx >= 0 && fy >= 0 && fx < from.width && fy < from.height)
                        c = from.Pixels()[fy * from.width + fx];
                    m_pixels[ty * m_width + tx] = Store(c);
                }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        private static RenderTexture s_active;
        private readonly RenderTextureFormat m_format;
        private readonly int m_depth;
        private bool m_created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
            m_depth = depth;
            m_format = format;
        }

        public static RenderTexture active { get { return s_active; } set { s_active = value; } }

        internal Color[] Pixels()
        {
            if (!m_created || m_pixels.Length != m_width * m_height) Create();
            return m_pixels;
        }

        /// <summary>
        /// Always reports success here, whereas Unity's Create can return false when the texture
        /// cannot be made.
        /// </summary>
        public bool Create()
        {
            if (!m_created || m_pixels.Length != m_width * m_height) Allocate(m_width, m_height);
            m_created = true;
            return true;
        }

        public void Release()
        {
            m_pixels = new Color[0];
            m_created = false;
        }

        // A released temporary texture of the same size, format and depth is handed out again.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                RenderTexture r = pool[i];
                if (r == null) { pool.RemoveAt(i--); continue; }
                if (r.m_width == width && r.m_height == height && r.m_depth == depthBuffer && r.m_format == format)
                {
                    pool.RemoveAt(i);
                    return r;
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }

        internal void Fill(Color c)
        {
            Color[] p = Pixels();
            for (int i = 0; i < p.Length; i++) p[i] = c;
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_texture;
        private Rect m_rect;
        private Vector2 m_pivot;

        private Sprite() { }

        public Texture2D texture { get { return m_texture; } }
        public Rect rect { get { return m_rect; } }

        // The pivot in pixels from the rect's bottom-left corner.
        public Vector2 pivot { get { return m_pivot; } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException("texture");
            return new Sprite { m_texture = texture, m_rect = rect, m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }
}
