/*
 * Decodes a GIF byte array into full-canvas RGBA frames with per-frame delays. Decode walks the
 * block stream after the header and optional global palette, and stops at the trailer, an unknown
 * introducer, the end of data or the frame cap. A graphics control extension's disposal, delay and
 * transparent index are held in locals, used by the next image, then reset to defaults. Each
 * image's sub-blocks are joined by ReadSubBlocks and unpacked by Lzw. The result is painted onto a
 * persistent top-down canvas and copied out flipped as a frame, then the canvas is disposed per
 * the held mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Props
{
    // Plain GIF87a/89a decoder: full LZW, transparency, interlacing, disposal methods
    // 0–3, delays. No dependencies. One gif's frame count is capped so a hostile file
    // with thousands of frames can't exhaust memory.
    public static class GifDecoder
    {
        // Caps the decoded pixels across all frames, not just the frame count.
        public const long MaxPixels = 1024L * 1024 * 64;   // 64 Mpx total, all frames

        public class Frame { public Color32[] pixels; public float delay; }
        public class Gif { public int width, height; public List<Frame> frames = new List<Frame>(); }

        /// <summary>
        /// Throws on a bad signature, out-of-range sizes, an invalid LZW code size or no frames;
        /// maxFrames is lowered further by MaxPixels.
        /// </summary>
        public static Gif Decode(byte[] b, int maxFrames = 300)
        {
            int p = 0;
            if (b.Length < 13 || b[0] != 'G' || b[1] != 'I' || b[2] != 'F') throw new Exception("not a GIF");
            p = 6;
            int w = b[p] | b[p + 1] << 8, h = b[p + 2] | b[p + 3] << 8, packed = b[p + 4];
            p += 7;
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) throw new Exception("GIF size out of range");
            Color32[] global = null;
            // Palette entries are 2 << (low three bits): 0 gives 2 colours, 7 gives 256.
            if ((packed & 0x80) != 0) global = ReadPalette(b, ref p, 2 << (packed & 7));
            var gif = new Gif { width = w, height = h };
            var canvas = new Color32[w * h];
            Color32[] keep = null;
            int trans = -1, disposal = 0;
            float delay = 0.1f;
            // Frame cap from the pixel budget: 512x512 is 262144 px, and 67108864 / 262144 = 256,
            // so at most 256 frames; 4096x4096 allows 4. Max(1) keeps at least one.
            maxFrames = (int)Math.Min(maxFrames, Math.Max(1, MaxPixels / ((long)w * h)));
            while (p < b.Length && gif.frames.Count < maxFrames)
            {
                byte intro = b[p++];
                if (intro == 0x3B) break;   // trailer
                if (intro == 0x21)          // extension
                {
                    byte label = b[p++];
                    // p still points at the block size byte here. d of 0 or 1 becomes 0.1 s,
                    // otherwise it is hundredths, e.g. 5 gives 0.05 s. SkipSubBlocks then consumes
                    // this block starting from its size byte.
                    if (label == 0xF9 && b[p] >= 4) { byte g = b[p + 1]; disposal = (g >> 2) & 7; int d = b[p + 2] | b[p + 3] << 8; delay = d <= 1 ? 0.1f : d / 100f; trans = (g & 1) != 0 ? b[p + 4] : -1; }
                    SkipSubBlocks(b, ref p);
                    continue;
                }
                if (intro != 0x2C) break;   // image
                int fx = b[p] | b[p + 1] << 8, fy = b[p + 2] | b[p + 3] << 8;
                int fw = b[p + 4] | b[p + 5] << 8, fh = b[p + 6] | b[p + 7] << 8;
                byte fpacked = b[p + 8];
                p += 9;
                // Only the frame size is checked against the screen; pixels that fx/fy place
                // outside it are skipped while painting.
                if (fw <= 0 || fh <= 0 || fw > w || fh > h) throw new Exception("GIF frame size out of range");
                Color32[] pal = global;
                if ((fpacked & 0x80) != 0) pal = ReadPalette(b, ref p, 2 << (fpacked & 7));
                bool interlaced = (fpacked & 0x40) != 0;
                int minCode = b[p++];
                if (minCode < 2 || minCode > 11) throw new Exception("bad GIF data");
                byte[] indices = Lzw(ReadSubBlocks(b, ref p), minCode, fw * fh);
                // Restore-to-previous: the canvas is snapshotted before painting and put back
                // after the frame is captured.
                if (disposal == 3) keep = (Color32[])canvas.Clone();
                if (pal != null)
                {
                    for (int ry = 0; ry < fh; ry++)
                    {
                        int gy = interlaced ? InterlaceRow(ry, fh) : ry, py = fy + gy;
                        if (py < 0 || py >= h) continue;
                        for (int rx = 0; rx < fw; rx++)
                        {
                            int px = fx + rx, i = ry * fw + rx;
                            if (px < 0 || px >= w || i >= indices.Length) continue;
                            int ci = indices[i];
                            // Transparent or out-of-palette indices leave the canvas pixel as it
                            // was, so earlier content shows through.
                            if (ci == trans || ci >= pal.Length) continue;
                            canvas[py * w + px] = pal[ci];
                        }
                    }
                }
                // GIF rows are top-down and Unity textures bottom-up, so each frame is
                // flipped once here and everything downstream treats Color32[] as bottom-up.
                var snap = new Color32[w * h];
                // Row y goes to row h-1-y, e.g. with h = 3 the top row lands in row 2.
                for (int y = 0; y < h; y++) Array.Copy(canvas, y * w, snap, (h - 1 - y) * w, w);
                gif.frames.Add(new Frame { pixels = snap, delay = delay });
                // Restore-to-background clears only this image's rectangle to default, fully
                // transparent, pixels.
                if (disposal == 2)
                {
                    for (int py = fy; py < Math.Min(h, fy + fh); py++)
                        for (int px = fx; px < Math.Min(w, fx + fw); px++) canvas[py * w + px] = default;
                }
                else if (disposal == 3 && keep != null) canvas = keep;
                trans = -1; disposal = 0; delay = 0.1f;
            }
            if (gif.frames.Count == 0) throw new Exception("GIF has no frames");
            return gif;
        }

        static Color32[] ReadPalette(byte[] b, ref int p, int n)
        {
            var pal = new Color32[n];
            // Reads up to n RGB triples and stops at the end of data; unread entries stay default.
            for (int i = 0; i < n && p + 2 < b.Length; i++, p += 3)
                pal[i] = new Color32(b[p], b[p + 1], b[p + 2], 255);
            return pal;
        }

        static void SkipSubBlocks(byte[] b, ref int p)
        {
            // Each sub-block is a length byte followed by that many bytes; a zero length ends the
            // chain.
            while (p < b.Length) { int n = b[p++]; if (n == 0) break; p += n; }
        }

        static byte[] ReadSubBlocks(byte[] b, ref int p)
        {
            var o = new List<byte>();
            while (p < b.Length) { int n = b[p++]; if (n == 0) break; for (int i = 0; i < n && p < b.Length; i++) o.Add(b[p++]); }
            return o.ToArray();
        }

        /// <summary>
        /// Maps the y-th stored row to its display row over four passes. For h = 10 the passes hold
        /// 2, 1, 2 and 5 rows (0,8 / 4 / 2,6 / 1,3,5,7,9), so y = 3 returns 2.
        /// </summary>
        static int InterlaceRow(int y, int h)
        {
            int[] first = { 0, 4, 2, 1 }, step = { 8, 8, 4, 2 };
            for (int pass = 0; pass < 4; pass++)
            {
                int rows = (h - first[pass] + step[pass] - 1) / step[pass];
                if (y < rows) return first[pass] + y * step[pass];
                y -= rows;
            }
            return 0;
        }

        // Standard GIF LZW (unpacking).
        static byte[] Lzw(byte[] data, int minCode, int pixels)
        {
            var o = new byte[pixels];
            // With minCode 8, clear is 256, end is 257 and the first free code is 258.
            int clear = 1 << minCode, end = clear + 1;
            var prefix = new short[4096];
            var suffix = new byte[4096];
            var stack = new byte[4097];
            int size = minCode + 1, avail = end + 1, old = -1, first = 0, bits = 0, bit = 0, op = 0, ip = 0;
            for (int i = 0; i < clear; i++) { prefix[i] = -1; suffix[i] = (byte)i; }
            while (op < pixels)
            {
                while (bits < size)
                {
                    if (ip >= data.Length) return o;
                    // Codes are packed least-significant bit first, so each new byte is placed
                    // above the bits already held.
                    bit |= data[ip++] << bits;
                    bits += 8;
                }
                int code = bit & ((1 << size) - 1);
                bit >>= size; bits -= size;
                if (code == clear) { size = minCode + 1; avail = end + 1; old = -1; continue; }
                if (code == end) break;
                if (old == -1) { o[op++] = suffix[code]; old = code; first = code; continue; }
                int c = code, top = 0;
                // A code not yet defined is the previous string plus that string's first byte, so
                // that byte is pushed first and decoding continues from old.
                if (code >= avail) { stack[top++] = (byte)first; c = old; }
                // Walking the prefix chain yields the string backwards, which is why it goes on a
                // stack.
                while (c >= clear && top < 4096) { stack[top++] = suffix[c]; c = prefix[c]; }
                first = suffix[c];
                stack[top++] = (byte)first;
                if (avail < 4096)
                {
                    prefix[avail] = (short)old; suffix[avail] = (byte)first; avail++;
                    // Width grows when the next slot reaches the current limit, e.g. avail 512 at
                    // size 9 moves to size 10, up to 12 bits.
                    if (avail == (1 << size) && size < 12) size++;
                }
                while (top > 0 && op < pixels) o[op++] = stack[--top];
                old = code;
            }
            return o;
        }
    }
}
