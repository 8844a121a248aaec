// Stand-in for the Unity engine (not Unity's code): rendering, textures that keep their size, settings and pixels, written from the game's calls.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public class Texture : Object
    {
        protected int w, h;

        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }

        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; wrapModeW = value; }
        }

        // The pixels a copy between textures reads and writes (rows from the bottom), null when there are none.
        internal virtual Color[] PixelData => null;

        // Nearest-pixel copy of one texture's pixels into another's, scaled to fit.
        internal static void CopyPixels(Texture from, Texture to)
        {
            var src = from ? from.PixelData : null;
            var dst = to ? to.PixelData : null;
            if (src == null || dst == null || from.width <= 0 || from.height <= 0) return;
            for (int y = 0; y < to.height; y++)
            {
                int sy = Mathf.Min(from.height - 1, y * from.height / Mathf.Max(1, to.height));
                for (int x = 0; x < to.width; x++)
                    dst[y * to.width + x] = src[sy * from.width + Mathf.Min(from.width - 1, x * from.width / Mathf.Max(1, to.width))];
            }
        }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D: invalid size {width}x{height}");
            w = width;
            h = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable => readable;

        internal override Color[] PixelData => pixels;

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        // 8-bit formats keep what a byte per channel can hold.
        Color Stored(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat) return c;
            Color32 b = c;
            return b;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size is smaller than the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size is smaller than the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Nothing is uploaded to the GPU and no mipmaps are built here; Unity's Apply copies the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Copies a rectangle of RenderTexture.active (nothing when no render texture is active) to destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            var src = rt ? rt.PixelData : null;
            // Unity reads from the screen when RenderTexture.active is null; this stub leaves the
            // texture unchanged in that case.
            if (src == null) return;
            int x0 = Mathf.RoundToInt(source.x), y0 = Mathf.RoundToInt(source.y);
            int sw = Mathf.RoundToInt(source.width), sh = Mathf.RoundToInt(source.height);
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = Stored(src[sy * rt.width + sx]);
                }
        }
    }

    // A GPU target; here it keeps pixels so Graphics.Blit and Texture2D.ReadPixels agree.
    public class RenderTexture : Texture
    {
        Color[] pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = Mathf.Max(1, width);
            h = Mathf.Max(1, height);
            this.depth = depth;
            this.format = format;
            pixels = new Color[w * h];
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        internal override Color[] PixelData => pixels;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture here; Unity reuses a pooled one of matching size and format when it
        /// can.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) =>
            new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };

        /// <summary>
        /// Nothing is pooled or freed in this stub; Unity returns the texture to its pool for
        /// reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && active == temp) active = null;
        }
    }

    public class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        bool readable = true;

        /// <summary>
        /// mipChain is ignored here, so no mip levels exist; in Unity it gives the cubemap a mip
        /// chain.
        /// </summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            w = h = width;
            format = textureFormat;
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }

        public TextureFormat format { get; }
        public bool isReadable => readable;

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            if (!readable) throw new InvalidOperationException($"Cubemap '{name}' is not readable.");
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Cubemap.SetPixels: invalid face");
            // Writes to other mip levels are dropped here, whereas Unity stores them in that
            // level.
            if (miplevel != 0) return;
            var dst = faces[(int)face];
            if (colors == null || colors.Length < dst.Length) throw new ArgumentException("Cubemap.SetPixels: array size is smaller than the face");
            Array.Copy(colors, dst, dst.Length);
        }

        /// <summary>
        /// Nothing reaches the GPU here; Unity's Apply uploads the faces set since the last call.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }
}
