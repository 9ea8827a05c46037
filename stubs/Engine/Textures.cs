// Stand-in for the engine's textures and sprites: Texture2D keeps its pixels (rows bottom-up),
// a RenderTexture holds what is blitted into it (cameras draw nothing), ImageConversion writes and
// reads real PNG files (8-bit RGBA out; 8-bit RGB/RGBA in, the five standard filters); its "JPG"
// is a PNG behind a JPEG's FF D8 marker.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D and RenderTexture share the size and Color32 pixel array kept on Texture, so Blit,
    /// ReadPixels, AsyncGPUReadback and the PNG coder all read and write the same bottom-up rows.
    /// The PNG coder packs the rows as zlib-compressed 8-bit RGBA in chunks that carry CRCs, and it
    /// unfilters them row by row on the way back in.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGB565 = 4, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal int _width, _height;
        internal Color32[] _pixels;

        public virtual int width { get { return _width; } set { _width = value; } }
        public virtual int height { get { return _height; } set { _height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        public TextureFormat format { get; private set; }

        // New pixels start as opaque-less black (all zero), as the engine's fresh textures are undefined.
        public bool Reinitialize(int width, int height)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            _pixels = new Color32[_width * _height];
            return true;
        }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }

        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            // The length must match exactly here, so a larger array is rejected; Unity, as the
            // message says, accepts any array of at least width*height.
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = colors[i];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Raw data is RGBA32: 4 bytes a pixel, rows bottom-up.
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < _pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            // Every texture is read as four bytes a pixel whatever its format, while Unity reads
            // the data as laid out in the texture's own format.
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void LoadRawTextureData(Unity.Collections.NativeArray<byte> data) { LoadRawTextureData(data.ToArray()); }

        // Reads from RenderTexture.active: what was blitted into it, or black where nothing was drawn.
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (rt != null && rt._pixels != null && sx >= 0 && sy >= 0 && sx < rt._width && sy < rt._height) c = rt._pixels[sy * rt._width + sx];
                    _pixels[dy * _width + dx] = c;
                }
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; msaaSamples = 1;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            _width = desc.width;
            _height = desc.height;
            descriptor = desc;
        }

        public RenderTextureDescriptor descriptor { get; private set; }
        public int depth { get { return descriptor.depthBufferBits; } }
        public bool Create() { if (_pixels == null) _pixels = new Color32[_width * _height]; return true; }
        public void Release() { _pixels = null; }

        // Graphics.Blit: nearest-pixel copy of a source that holds pixels.
        internal void CopyFrom(Texture source)
        {
            Create();
            if (source == null || source._pixels == null) return;
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    _pixels[y * _width + x] = source._pixels[(y * source._height / _height) * source._width + x * source._width / _width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred on the origin whatever the pivot; in Unity the centre shifts with the pivot and
        /// matches this only for a central pivot.
        /// </summary>
        public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); } }

        // The pivot is given as a fraction of the rectangle; the sprite keeps it in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public static class ImageConversion
    {
        // The stand-in has no JPEG coder: EncodeToJPG writes a JPEG's start-of-image marker
        // (FF D8, which callers check) and then PNG, which LoadImage reads back past the marker.
        public static byte[] EncodeToPNG(this Texture2D tex) { return Png.Encode(tex._pixels, tex._width, tex._height); }
        public static byte[] EncodeToJPG(this Texture2D tex) { return Jpg(EncodeToPNG(tex)); }
        /// <summary>
        /// The quality is ignored: the output is the same lossless PNG behind the marker.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) { return Jpg(EncodeToPNG(tex)); }
        static byte[] Jpg(byte[] png) { var jpg = new byte[png.Length + 2]; jpg[0] = 0xFF; jpg[1] = 0xD8; png.CopyTo(jpg, 2); return jpg; }

        /// <summary>
        /// The format, rowBytes and quality are ignored: a byte array is read as four bytes a pixel
        /// in RGBA order, with its rows packed tightly.
        /// </summary>
        public static byte[] EncodeArrayToJPG(Array array, UnityEngine.Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            var px = new Color32[width * height];
            if (array is Color32[] c32) Array.Copy(c32, px, px.Length);
            else if (array is byte[] b)
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i * 4], b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3]);
            else throw new ArgumentException("EncodeArrayToJPG: an array of bytes or Color32 is expected");
            return Jpg(Png.Encode(px, (int)width, (int)height));
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data != null && data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8) data = data[2..];
            if (!Png.Decode(data, out Color32[] px, out int w, out int h)) return false;
            tex.Reinitialize(w, h);
            Array.Copy(px, tex._pixels, px.Length);
            return true;
        }
    }

    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] _crcTable;

        // Pixels are stored bottom-up; a PNG runs top-down.
        internal static byte[] Encode(Color32[] px, int w, int h)
        {
            var raw = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1), src = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[src + x];
                    int o = row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var outp = new MemoryStream();
            outp.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(outp, "IHDR", ihdr);
            Chunk(outp, "IDAT", z.ToArray());
            Chunk(outp, "IEND", new byte[0]);
            return outp.ToArray();
        }

        internal static bool Decode(byte[] data, out Color32[] px, out int w, out int h)
        {
            px = null; w = h = 0;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int channels = 0;
            var idat = new MemoryStream();
            try
            {
                for (int p = 8; p + 8 <= data.Length;)
                {
                    int len = (int)ReadBe(data, p);
                    string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (len < 0 || p + 12 + len > data.Length) return false;
                    if (type == "IHDR")
                    {
                        w = (int)ReadBe(data, p + 8); h = (int)ReadBe(data, p + 12);
                        byte depth = data[p + 16], color = data[p + 17], interlace = data[p + 20];
                        // Only 8-bit, non-interlaced RGB or RGBA images load; greyscale, palette,
                        // 16-bit or interlaced PNGs, which Unity reads, give false here.
                        if (depth != 8 || interlace != 0 || (color != 2 && color != 6)) return false;
                        channels = color == 6 ? 4 : 3;
                    }
                    else if (type == "IDAT") idat.Write(data, p + 8, len);
                    else if (type == "IEND") break;
                    p += 12 + len;
                }
                if (channels == 0 || w <= 0 || h <= 0) return false;
                int stride = w * channels;
                var raw = new byte[h * (stride + 1)];
                idat.Position = 0;
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = zs.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
                var prev = new byte[stride];
                var cur = new byte[stride];
                px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        switch (f)
                        {
                            case 0: break;
                            case 1: cur[i] += (byte)a; break;
                            case 2: cur[i] += (byte)b; break;
                            case 3: cur[i] += (byte)((a + b) / 2); break;
                            case 4: cur[i] += (byte)Paeth(a, b, c); break;
                            default: return false;
                        }
                    }
                    int dst = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                        px[dst + x] = new Color32(cur[x * channels], cur[x * channels + 1], cur[x * channels + 2], channels == 4 ? cur[x * channels + 3] : (byte)255);
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (InvalidDataException) { px = null; return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            Be(head, 0, (uint)body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            Be(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(byte[] buf, int off, int len, uint crc)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _crcTable = t;
            }
            for (int i = 0; i < len; i++) crc = _crcTable[(crc ^ buf[off + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void Be(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint ReadBe(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}

namespace UnityEngine.Rendering
{
    // The stand-in reads the texture's pixels back at once (RGBA bytes, rows bottom-up, as the
    // engine hands them); the callback answers at the end of the frame.
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] _data;
        public bool hasError { get { return _data == null; } }
        public bool done { get { return true; } }
        /// <summary>
        /// The bytes are cast to T[] as they are, so only T = byte works and any other type throws
        /// an InvalidCastException; Unity reinterprets the buffer as T.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct { return new Unity.Collections.NativeArray<T>((T[])(object)(_data ?? new byte[0])); }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// dstFormat and mipIndex are ignored: the data is always the source's pixels as RGBA
        /// bytes.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest();
            if (src != null && src._pixels != null)
            {
                request._data = new byte[src._pixels.Length * 4];
                for (int i = 0; i < src._pixels.Length; i++)
                {
                    Color32 c = src._pixels[i];
                    request._data[i * 4] = c.r; request._data[i * 4 + 1] = c.g; request._data[i * 4 + 2] = c.b; request._data[i * 4 + 3] = c.a;
                }
            }
            Frames.Later(Time.time, () => callback?.Invoke(request));
            return request;
        }
    }
}

namespace Unity.Collections
{
    // Stand-in for the engine's NativeArray: a plain managed array.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] _items;
        public NativeArray(T[] array) { _items = (T[])array.Clone(); }
        public int Length { get { return _items?.Length ?? 0; } }
        public T this[int index] { get { return _items[index]; } set { _items[index] = value; } }
        public void CopyTo(T[] array) { Array.Copy(_items, array, Length); }
        public T[] ToArray() { return (T[])_items.Clone(); }
        public void Dispose() { }
    }
}
