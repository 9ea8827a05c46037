/*
 * Turns a clip's RGBA frames into an animated GIF89a that loops forever. Every frame is mapped
 * onto one fixed 256-colour palette (a 6 x 6 x 6 colour cube and a 40-step gray ramp) and packed
 * with GIF's LZW, 8-bit roots, codes growing from 9 to 12 bits and a clear code when the table is
 * full. Frames arrive as read back from the GPU, bottom row first, so rows are flipped on the way
 * out. Runs on Clips' worker threads: no engine calls here, only plain arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrariDex
{
    internal static class GifWriter
    {
        private const int Grays = 40;
        private const int MaxCodes = 4096;

        /// <summary>
        /// Each frame shows delayCs centiseconds and the last one delayCs + holdCs, the same hold
        /// ClipPlayer makes before it wraps. With big set every pixel is doubled, so 240 x 144
        /// frames give a 480 x 288 GIF. Frames shorter than width x height x 4 bytes are skipped;
        /// with none left the result is null.
        /// </summary>
        internal static byte[] Encode(List<byte[]> frames, int width, int height, int delayCs, int holdCs, bool big)
        {
            if (frames == null || width <= 0 || height <= 0) return null;
            var usable = frames.FindAll(f => f != null && f.Length >= width * height * 4);
            if (usable.Count == 0) return null;

            int scale = big ? 2 : 1;
            int outW = width * scale;
            int outH = height * scale;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);

            w.Write(Encoding.ASCII.GetBytes("GIF89a"));
            // Logical screen: size, then a 256-entry global table (flag 0x80, 8-bit colour
            // resolution 0x70, table size 2^(7+1) in 0x07), background 0, square pixels.
            w.Write((ushort)outW);
            w.Write((ushort)outH);
            w.Write((byte)0xF7);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(Palette());

            // NETSCAPE2.0 application block: loop count 0, forever.
            w.Write(new byte[] { 0x21, 0xFF, 0x0B });
            w.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            w.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });

            var indices = new byte[outW * outH];
            for (int f = 0; f < usable.Count; f++)
            {
                int delay = Math.Max(0, delayCs) + (f == usable.Count - 1 ? Math.Max(0, holdCs) : 0);
                delay = Math.Min(delay, ushort.MaxValue);
                // Graphic control: disposal 1 (leave in place), no transparency.
                w.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04 });
                w.Write((ushort)delay);
                w.Write(new byte[] { 0x00, 0x00 });

                // Image descriptor: the whole screen, no local table, not interlaced.
                w.Write((byte)0x2C);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write((ushort)outW);
                w.Write((ushort)outH);
                w.Write((byte)0);

                Index(usable[f], width, height, scale, indices);
                w.Write((byte)8);
                Lzw(indices, w);
                w.Write((byte)0);
            }

            w.Write((byte)0x3B);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Entries 0..215 are the colour cube, red slowest (index = 36r + 6g + b, each step 51),
        /// and 216..255 the gray ramp from black to white.
        /// </summary>
        private static byte[] Palette()
        {
            var table = new byte[256 * 3];
            int n = 0;
            for (int r = 0; r < 6; r++)
                for (int g = 0; g < 6; g++)
                    for (int b = 0; b < 6; b++)
                    {
                        table[n++] = (byte)(r * 51);
                        table[n++] = (byte)(g * 51);
                        table[n++] = (byte)(b * 51);
                    }
            for (int i = 0; i < Grays; i++)
            {
                byte v = (byte)((i * 255 + (Grays - 1) / 2) / (Grays - 1));
                table[n++] = v;
                table[n++] = v;
                table[n++] = v;
            }
            return table;
        }

        /// <summary>
        /// Nearly gray pixels (channels within 12 of each other) take the finer gray ramp, the
        /// rest the nearest cube colour. Output row 0 is the frame's top, its last row in memory.
        /// </summary>
        private static void Index(byte[] rgba, int width, int height, int scale, byte[] indices)
        {
            int outW = width * scale;
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int o = src + x * 4;
                    int r = rgba[o], g = rgba[o + 1], b = rgba[o + 2];
                    int hi = Math.Max(r, Math.Max(g, b));
                    int lo = Math.Min(r, Math.Min(g, b));
                    byte index = hi - lo < 12
                        ? (byte)(216 + ((r + g + b) * (Grays - 1) + 382) / 765)
                        : (byte)(36 * ((r + 25) / 51) + 6 * ((g + 25) / 51) + (b + 25) / 51);
                    for (int dy = 0; dy < scale; dy++)
                    {
                        int row = (y * scale + dy) * outW + x * scale;
                        for (int dx = 0; dx < scale; dx++) indices[row + dx] = index;
                    }
                }
            }
        }

        /// <summary>
        /// GIF LZW with 8-bit roots: clear is 256, end is 257, new codes from 258. The code width
        /// grows when the next code no longer fits, up to 12 bits; once code 4094 is taken a clear
        /// is sent (4095 stays unused, as most encoders leave it) and the table starts over. Codes are packed low bit first into sub-blocks of at
        /// most 255 bytes.
        /// </summary>
        private static void Lzw(byte[] indices, BinaryWriter w)
        {
            const int clear = 256, end = 257;
            var table = new Dictionary<int, int>(MaxCodes);
            var packer = new BitPacker(w);
            int width = 9;
            int next = end + 1;
            packer.Put(clear, width);

            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int k = indices[i];
                int key = (prefix << 8) | k;
                if (table.TryGetValue(key, out int code))
                {
                    prefix = code;
                    continue;
                }

                packer.Put(prefix, width);
                if (next < MaxCodes - 1)
                {
                    table[key] = next++;
                    // The decoder adds its entry one code later, so the width grows once the
                    // code just made needs more bits than the current width holds.
                    if (next - 1 == (1 << width) && width < 12) width++;
                }
                else
                {
                    packer.Put(clear, width);
                    table.Clear();
                    width = 9;
                    next = end + 1;
                }
                prefix = k;
            }

            packer.Put(prefix, width);
            packer.Put(end, width);
            packer.Flush();
        }

        private sealed class BitPacker
        {
            private readonly BinaryWriter _w;
            private readonly byte[] _block = new byte[255];
            private int _filled;
            private int _bits;
            private int _count;

            internal BitPacker(BinaryWriter w) { _w = w; }

            internal void Put(int code, int width)
            {
                _bits |= code << _count;
                _count += width;
                while (_count >= 8)
                {
                    Add((byte)(_bits & 0xFF));
                    _bits >>= 8;
                    _count -= 8;
                }
            }

            internal void Flush()
            {
                if (_count > 0) Add((byte)(_bits & 0xFF));
                _bits = 0;
                _count = 0;
                if (_filled > 0) Send();
            }

            private void Add(byte b)
            {
                _block[_filled++] = b;
                if (_filled == 255) Send();
            }

            private void Send()
            {
                _w.Write((byte)_filled);
                _w.Write(_block, 0, _filled);
                _filled = 0;
            }
        }
    }
}
