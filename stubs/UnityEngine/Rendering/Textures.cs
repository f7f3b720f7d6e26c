// Stand-in for UnityEngine's textures, render textures, Graphics.Blit and ImageConversion (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Gamma, Linear }

    // Pixels are stored row by row, row 0 at the bottom. `gpu` is what sampling (Blit) sees.
    public abstract class Texture : Object
    {
        internal int w, h;
        internal Color32[] gpu = new Color32[0];
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Fixed at Tex2D here, while Unity's RenderTexture can also be a cube, 3D or array
        /// texture.
        /// </summary>
        public TextureDimension dimension => TextureDimension.Tex2D;

        /// <summary>
        /// anisoLevel is not used, and Trilinear samples like Bilinear because no mip levels exist,
        /// unlike Unity's GPU sampling.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(u * w), (int)Math.Floor(v * h));
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx);
            Color top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        Color Texel(int x, int y) => gpu[Wrap(y, h) * w + Wrap(x, w)];
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Min(Math.Max(i, 0), n - 1) : (i % n + n) % n;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] data; // the CPU copy; null once the texture is no longer readable

        /// <summary>
        /// textureFormat, mipChain and linear are ignored: pixels are always kept as Color32 with
        /// no mip levels, where Unity allocates the given format and a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            Load(width, height, new Color32[width * height], true);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                white.Load(4, 4, Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray(), true);
                return white;
            }
        }

        Color32[] Cpu => data ?? throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");

        internal void Load(int width, int height, Color32[] pixels, bool readable)
        {
            w = width; h = height;
            gpu = pixels;
            data = readable ? (Color32[])pixels.Clone() : null;
        }

        public void SetPixels(Color[] colors)
        {
            Color32[] d = Cpu;
            if (colors.Length < d.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            for (int i = 0; i < d.Length; i++) d[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] d = Cpu;
            if (colors.Length < d.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, d, d.Length);
        }

        public Color32[] GetPixels32() => (Color32[])Cpu.Clone();

        /// <summary>
        /// updateMipmaps has no effect here, as there are no mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            gpu = (Color32[])Cpu.Clone();
            if (makeNoLongerReadable) data = null;
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (!rt) throw new InvalidOperationException("ReadPixels: no active RenderTexture to read from");
            Color32[] d = Cpu;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int rx = sx + x, ry = sy + y, tx = destX + x, ty = destY + y;
                    if (rx >= 0 && ry >= 0 && rx < rt.w && ry < rt.h && tx >= 0 && ty >= 0 && tx < w && ty < h)
                        d[ty * w + tx] = rt.gpu[ry * rt.w + rx];
                }
        }

        // The bounding box (inside `rect`, relative to it) of the pixels that are not fully transparent; null when unknown.
        internal Rect? OpaqueBounds(Rect rect)
        {
            if (data == null) return null;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int y = (int)rect.y; y < (int)rect.yMax; y++)
                for (int x = (int)rect.x; x < (int)rect.xMax; x++)
                    if (data[y * w + x].a > 0) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); }
            return x1 < 0 ? (Rect?)null : new Rect(x0 - rect.x, y0 - rect.y, x1 - x0 + 1, y1 - y0 + 1);
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// Pooled textures stay here until destroyed, whereas Unity frees temporaries left unused
        /// for a few frames.
        /// </summary>
        static readonly List<RenderTexture> free = new List<RenderTexture>();
        readonly int depth;
        readonly RenderTextureFormat format;
        readonly RenderTextureReadWrite readWrite;

        RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; gpu = new Color32[width * height];
            this.depth = depth; this.format = format; this.readWrite = readWrite;
            name = "TempBuffer " + width + "x" + height;
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture size must be positive");
            free.RemoveAll(t => !t);
            RenderTexture rt = free.Find(t => t.w == width && t.h == height && t.depth == depthBuffer && t.format == format && t.readWrite == readWrite);
            if (rt) free.Remove(rt);
            return rt ? rt : new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !free.Contains(temp)) free.Add(temp);
        }
    }

    public static class Graphics
    {
        // Draws `source` over the whole of `dest`, the source uv being dest uv * scale + offset; dest becomes the active target.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Colours are copied unchanged: GL.sRGBWrite and the readWrite mode are ignored, where
            // Unity converts between linear and sRGB in linear colour space.
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.gpu[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w * scale.x + offset.x, (y + 0.5f) / dest.h * scale.y + offset.y);
            RenderTexture.active = dest;
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class QualitySettings
    {
        // Risk of Rain 2 renders in linear colour space.
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Linear;
    }

    public static class ImageConversion
    {
        // Decodes PNG (or any image StbImageSharp reads) into the texture, resizing it; false when the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            var pixels = new Color32[image.Width * image.Height];
            byte[] d = image.Data;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            tex.Load(image.Width, image.Height, pixels, !markNonReadable);
            return true;
        }
    }
}
