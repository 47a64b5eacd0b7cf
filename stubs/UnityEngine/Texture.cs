// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture, Cubemap), Sprite and ImageConversion:
// pixels are kept in memory (row 0 at the bottom, as in Unity) and stored at the precision of their format;
// ReadPixels, Blit and DrawTexture move them between textures; nothing is drawn on a GPU.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every texture keeps its pixels as a flat Color array indexed y * width + x, and SetPixel,
    /// SetPixels and the render-texture helpers round each written colour to its format through
    /// Pixels.Store, so values read back show the format's precision; Texture.Sample turns
    /// normalized coordinates into the nearest clamped texel, which is how RenderTexture copies or
    /// draws any texture into its own pixels.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25,
        BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, EAC_R = 41, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48,
        ASTC_6x6 = 50, ASTC_8x8 = 51, RG16 = 62, R8 = 63
    }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20, RG16 = 25 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int mipmapCount => 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        // textures are not uploaded to a GPU here
        public static ulong currentTextureMemory => 0;

        // the colour at a texel position (clamped); textures without pixel storage are black
        internal virtual Color Texel(int x, int y) => Color.clear;
        internal Color Sample(float u, float v) => width <= 0 || height <= 0 ? Color.clear
            : Texel(Math.Max(0, Math.Min(width - 1, (int)Math.Floor(u * width))), Math.Max(0, Math.Min(height - 1, (int)Math.Floor(v * height))));
    }

    // pixel storage and the precision of each format (the formats the stand-in can't hold keep 8 bits per channel)
    internal static class Pixels
    {
        internal static Color Store(TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.RGBAFloat: return c;
                case TextureFormat.RFloat: return new Color(c.r, 0, 0, 1);
                case TextureFormat.RGFloat: return new Color(c.r, c.g, 0, 1);
                case TextureFormat.RGBAHalf: return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                case TextureFormat.RHalf: return new Color((float)(Half)c.r, 0, 0, 1);
                case TextureFormat.RGHalf: return new Color((float)(Half)c.r, (float)(Half)c.g, 0, 1);
            }
            Color32 q = c;
            switch (f)
            {
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1: case TextureFormat.ETC_RGB4: case TextureFormat.ETC2_RGB: q.a = 255; break;
                case TextureFormat.Alpha8: q.r = q.g = q.b = 255; break;
                case TextureFormat.R8: case TextureFormat.R16: case TextureFormat.BC4: case TextureFormat.EAC_R: q.g = q.b = 0; q.a = 255; break;
                case TextureFormat.RG16: case TextureFormat.BC5: q.b = 0; q.a = 255; break;
            }
            return q;
        }

        internal static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.RGB24 => 3,
            TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RG16 or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
            TextureFormat.RFloat or TextureFormat.RGHalf => 4,
            TextureFormat.RGFloat or TextureFormat.RGBAHalf => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

        internal static byte[] Encode(TextureFormat f, Color[] px)
        {
            var n = BytesPerPixel(f);
            var data = new byte[px.Length * n];
            for (var i = 0; i < px.Length; i++)
            {
                var c = px[i];
                var o = i * n;
                switch (f)
                {
                    case TextureFormat.Alpha8: data[o] = B(c.a); break;
                    case TextureFormat.R8: data[o] = B(c.r); break;
                    case TextureFormat.RGB24: data[o] = B(c.r); data[o + 1] = B(c.g); data[o + 2] = B(c.b); break;
                    case TextureFormat.ARGB32: data[o] = B(c.a); data[o + 1] = B(c.r); data[o + 2] = B(c.g); data[o + 3] = B(c.b); break;
                    case TextureFormat.BGRA32: data[o] = B(c.b); data[o + 1] = B(c.g); data[o + 2] = B(c.r); data[o + 3] = B(c.a); break;
                    case TextureFormat.RG16: data[o] = B(c.r); data[o + 1] = B(c.g); break;
                    case TextureFormat.R16: BitConverter.TryWriteBytes(data.AsSpan(o), (ushort)Math.Round(Mathf.Clamp01(c.r) * 65535f)); break;
                    case TextureFormat.RHalf: BitConverter.TryWriteBytes(data.AsSpan(o), (Half)c.r); break;
                    case TextureFormat.RGHalf: for (var k = 0; k < 2; k++) BitConverter.TryWriteBytes(data.AsSpan(o + 2 * k), (Half)c[k]); break;
                    case TextureFormat.RGBAHalf: for (var k = 0; k < 4; k++) BitConverter.TryWriteBytes(data.AsSpan(o + 2 * k), (Half)c[k]); break;
                    case TextureFormat.RFloat: BitConverter.TryWriteBytes(data.AsSpan(o), c.r); break;
                    case TextureFormat.RGFloat: for (var k = 0; k < 2; k++) BitConverter.TryWriteBytes(data.AsSpan(o + 4 * k), c[k]); break;
                    case TextureFormat.RGBAFloat: for (var k = 0; k < 4; k++) BitConverter.TryWriteBytes(data.AsSpan(o + 4 * k), c[k]); break;
                    case TextureFormat.RGB565:
                    case TextureFormat.ARGB4444:
                    // These 16-bit formats come out as one 8-bit red byte and one 8-bit green
                    // byte, not the packed 5-6-5 or 4-4-4-4 bits found in Unity's raw data.
                    case TextureFormat.RGBA4444: data[o] = B(c.r); data[o + 1] = B(c.g); break;
                    default: data[o] = B(c.r); data[o + 1] = B(c.g); data[o + 2] = B(c.b); data[o + 3] = B(c.a); break;
                }
            }
            return data;
        }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        int widthValue, heightValue;
        bool readable = true;
        readonly bool mipChain;
        static Texture2D white, black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear argument is ignored here, whereas in Unity it makes the texture use linear
        /// rather than sRGB colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new UnityException($"Failed to create texture because of invalid parameters ({width}x{height}).");
            widthValue = width; heightValue = height;
            format = textureFormat;
            this.mipChain = mipChain;
            pixels = new Color[width * height];
            var blank = Pixels.Store(format, new Color(0.8039216f, 0.8039216f, 0.8039216f, 0.8039216f)); // Unity's new-texture grey
            for (var i = 0; i < pixels.Length; i++) pixels[i] = blank;
            name = "";
        }

        public TextureFormat format { get; private set; }
        internal override Object Copy()
        {
            var t = (Texture2D)base.Copy();
            t.pixels = (Color[])pixels.Clone();
            return t;
        }
        public override int width { get => widthValue; set => throw new UnityException("Texture2D's width can't be set; use Resize."); }
        public override int height { get => heightValue; set => throw new UnityException("Texture2D's height can't be set; use Resize."); }
        public override int mipmapCount => mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(widthValue, heightValue), 2)) : 1;

        public static Texture2D whiteTexture => Builtin(ref white, Color.white, "UnityWhite");
        public static Texture2D blackTexture => Builtin(ref black, new Color(0, 0, 0, 0), "UnityBlack");
        static Texture2D Builtin(ref Texture2D t, Color c, string n)
        {
            if (t) return t;
            t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            t.Apply(false, true);
            return t;
        }

        void CheckReadable()
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }
        internal override Color Texel(int x, int y) => pixels[y * widthValue + x];

        // the contents are undefined after a resize, as in Unity; here they are cleared
        public bool Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            widthValue = width; heightValue = height;
            pixels = new Color[width * height];
            return true;
        }

        public Color GetPixel(int x, int y) { CheckReadable(); return Texel(Wrap(x, widthValue, wrapModeU), Wrap(y, heightValue, wrapModeV)); }
        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror: { var p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
                default: return Math.Max(0, Math.Min(n - 1, i));
            }
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= widthValue || y >= heightValue) return;
            pixels[y * widthValue + x] = Pixels.Store(format, color);
        }

        public Color[] GetPixels() => GetPixels(0);
        /// <summary>
        /// Mip levels are not stored here: each call box-filters them afresh from level 0, so they
        /// follow SetPixels at once, whereas in Unity they change only when Apply runs with
        /// updateMipmaps.
        /// </summary>
        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            var (w, h, px) = Mip(miplevel);
            return px;
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckReadable();
            var (w, h, px) = Mip(miplevel);
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > w || y + blockHeight > h)
                throw new ArgumentException($"Texture2D.GetPixels: the block ({x},{y},{blockWidth},{blockHeight}) is outside the texture ({w}x{h}).");
            var result = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++) Array.Copy(px, (y + j) * w + x, result, j * blockWidth, blockWidth);
            return result;
        }
        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => GetPixels(miplevel).Select(c => (Color32)c).ToArray();

        // a smaller mip level is the box-filtered level above it
        (int, int, Color[]) Mip(int level)
        {
            int w = widthValue, h = heightValue;
            var px = (Color[])pixels.Clone();
            for (var l = 0; l < level && (w > 1 || h > 1); l++)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                var next = new Color[nw * nh];
                for (var y = 0; y < nh; y++)
                    for (var x = 0; x < nw; x++)
                    {
                        int x1 = Math.Min(w - 1, 2 * x + 1), y1 = Math.Min(h - 1, 2 * y + 1);
                        next[y * nw + x] = Pixels.Store(format, (px[2 * y * w + 2 * x] + px[2 * y * w + x1] + px[y1 * w + 2 * x] + px[y1 * w + x1]) / 4f);
                    }
                w = nw; h = nh; px = next;
            }
            return (w, h, px);
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            // A level other than 0 is dropped silently here, before any readability check, whereas
            // Unity writes the colours into that mip level.
            if (miplevel != 0) return;
            SetPixels(0, 0, widthValue, heightValue, colors, 0);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckReadable();
            // As above, writes to mip levels other than 0 are ignored, unlike Unity.
            if (miplevel != 0) return;
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (x < 0 || y < 0 || x + blockWidth > widthValue || y + blockHeight > heightValue)
                throw new ArgumentException($"Texture2D.SetPixels: the block ({x},{y},{blockWidth},{blockHeight}) is outside the texture ({widthValue}x{heightValue}).");
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data given.");
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    pixels[(y + j) * widthValue + x + i] = Pixels.Store(format, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(0, 0, widthValue, heightValue, colors, miplevel);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) => SetPixels32(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel) =>
            SetPixels(x, y, blockWidth, blockHeight, colors?.Select(c => (Color)c).ToArray(), miplevel);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only readability is handled here: nothing is uploaded, and updateMipmaps has no effect
        /// because mips are derived on each read.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>
        /// Unity's raw data holds the whole mip chain and, for compressed formats, the compressed
        /// blocks; here it is level 0 only, and any format Encode has no case for is written as
        /// four RGBA bytes per pixel.
        /// </summary>
        public byte[] GetRawTextureData() { CheckReadable(); return Pixels.Encode(format, pixels); }
        // Unity hands out a view of the texture's memory; here it is a copy (writes to it don't reach the texture)
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray(), Unity.Collections.Allocator.Persistent);

        // copies a rectangle of the active render texture (bottom-left origin) to (destX, destY)
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            int srcW = rt != null ? rt.width : Screen.width, srcH = rt != null ? rt.height : Screen.height;
            if (sx < 0 || sy < 0 || sx + w > srcW || sy + h > srcH)
            {
                Debug.LogError($"Trying to read pixel out of bounds");
                return;
            }
            for (var j = 0; j < h; j++)
                for (var i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= widthValue || dy >= heightValue) continue;
                    // With no active render texture, Unity reads from the screen; here those
                    // texels come out black.
                    pixels[dy * widthValue + dx] = Pixels.Store(format, rt != null ? rt.Texel(sx + i, sy + j) : Color.black);
                }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        Color[] pixels;
        int widthValue, heightValue;
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// mipCount is ignored here, while Unity creates the render texture with that many mip
        /// levels.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            widthValue = width; heightValue = height;
            this.depth = depth; this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB || readWrite == RenderTextureReadWrite.Default;
            name = "";
        }

        public override int width { get => widthValue; set { if (pixels != null) throw new UnityException("Setting width of already created render texture is not supported!"); widthValue = value; } }
        public override int height { get => heightValue; set { if (pixels != null) throw new UnityException("Setting height of already created render texture is not supported!"); heightValue = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() { if (pixels == null) pixels = new Color[Math.Max(0, widthValue * heightValue)]; return true; }
        public bool IsCreated() => pixels != null;
        public void Release() => pixels = null;
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            var rt = pool.FirstOrDefault(r => r && r.widthValue == width && r.heightValue == height && r.depth == depthBuffer && r.format == format && r.antiAliasing == antiAliasing);
            if (rt != null) pool.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing };
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }

        Color Stored(Color c) => format switch
        {
            RenderTextureFormat.ARGBFloat or RenderTextureFormat.RGFloat or RenderTextureFormat.RFloat => c,
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR or RenderTextureFormat.RGHalf or RenderTextureFormat.RHalf => Pixels.Store(TextureFormat.RGBAHalf, c),
            _ => Pixels.Store(TextureFormat.RGBA32, c),
        };
        internal override Color Texel(int x, int y) => pixels == null ? Color.clear : pixels[y * widthValue + x];
        internal void Clear(Color c)
        {
            Create();
            var s = Stored(c);
            for (var i = 0; i < pixels.Length; i++) pixels[i] = s;
        }
        internal void Fill(Texture source)
        {
            Create();
            for (var y = 0; y < heightValue; y++)
                for (var x = 0; x < widthValue; x++)
                    pixels[y * widthValue + x] = Stored(source.Sample((x + 0.5f) / widthValue, (y + 0.5f) / heightValue));
        }
        // draws a texture into a rectangle given in the space of the current GL matrix, blended by its alpha
        internal void Draw(Rect screenRect, Texture texture, Rect sourceRect, Color color, Matrix4x4 matrix)
        {
            Create();
            Vector2 ToPixel(Vector2 p) { var n = matrix.MultiplyPoint(p); return new Vector2((n.x + 1f) * 0.5f * widthValue, (n.y + 1f) * 0.5f * heightValue); }
            Vector2 a = ToPixel(screenRect.min), b = ToPixel(screenRect.max);
            float x0 = Math.Min(a.x, b.x), x1 = Math.Max(a.x, b.x), y0 = Math.Min(a.y, b.y), y1 = Math.Max(a.y, b.y);
            bool flipX = a.x > b.x, flipY = a.y > b.y;
            for (var y = Math.Max(0, (int)Math.Floor(y0)); y < Math.Min(heightValue, (int)Math.Ceiling(y1)); y++)
                for (var x = Math.Max(0, (int)Math.Floor(x0)); x < Math.Min(widthValue, (int)Math.Ceiling(x1)); x++)
                {
                    float fx = (x + 0.5f - x0) / (x1 - x0), fy = (y + 0.5f - y0) / (y1 - y0);
                    if (fx < 0 || fx > 1 || fy < 0 || fy > 1) continue;
                    if (flipX) fx = 1 - fx;
                    if (flipY) fy = 1 - fy;
                    var src = texture.Sample(sourceRect.x + fx * sourceRect.width, sourceRect.y + fy * sourceRect.height) * color * 2f; // 0.5 grey is neutral
                    var sa = Mathf.Clamp01(src.a);
                    var dst = pixels[y * widthValue + x];
                    pixels[y * widthValue + x] = Stored(new Color(src.r * sa + dst.r * (1 - sa), src.g * sa + dst.g * (1 - sa), src.b * sa + dst.b * (1 - sa), sa + dst.a * (1 - sa)));
                }
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = this.height = width;
            this.format = format;
            for (var i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }
        public TextureFormat format { get; }
        public Color[] GetPixels(CubemapFace face) => (Color[])faces[(int)face].Clone();
        /// <summary>
        /// miplevel is ignored and level 0 is returned, whereas Unity returns that mip level; the
        /// constructor's mipChain is likewise unused.
        /// </summary>
        public Color[] GetPixels(CubemapFace face, int miplevel) => GetPixels(face);
        public void SetPixels(Color[] colors, CubemapFace face) { for (var i = 0; i < faces[(int)face].Length && i < colors.Length; i++) faces[(int)face][i] = Pixels.Store(format, colors[i]); }
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) { if (miplevel == 0) SetPixels(colors, face); }
        public Color GetPixel(CubemapFace face, int x, int y) => faces[(int)face][y * width + x];
        public void SetPixel(CubemapFace face, int x, int y, Color color) => faces[(int)face][y * width + x] = Pixels.Store(format, color);
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; } // in pixels from the rect's bottom-left corner
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            if (pixelsPerUnit <= 0) throw new ArgumentException("Could not create sprite: pixelsPerUnit must be greater than zero.");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
}
