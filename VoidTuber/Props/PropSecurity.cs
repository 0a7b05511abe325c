// Checks a prop file before it is loaded: size caps and content checks per kind
// (image, GIF, glTF binary).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VTuber.Util;

namespace VTuber.Props
{
    public static class PropSecurity
    {
        /// <summary>
        /// 24 MiB.
        /// </summary>
        public const long MaxFile = 24L << 20;
        public const int MaxSide = 4096;
        const long MaxAccessorElements = 4_000_000;

        // The content kind a file extension promises, or null if it's not a prop file at all.
        public static string KindFor(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".png": case ".jpg": case ".jpeg": return "image";
                case ".gif": return "gif";
                case ".glb": return "model";
                default: return null;
            }
        }

        public static void Check(string path)
        {
            var kind = KindFor(Path.GetExtension(path)) ?? throw new Exception("not a picture, GIF or .glb model");
            long size = new FileInfo(path).Length;
            // Below 16 bytes no header can be read; the GIF checks read bytes up to index 9.
            if (size < 16 || size > MaxFile) throw new Exception("file size out of range");
            var d = File.ReadAllBytes(path);
            switch (kind)
            {
                case "image":
                    CheckImage(d, 0, d.Length);
                    break;
                case "gif":
                {
                    if (d[0] != 'G' || d[1] != 'I' || d[2] != 'F') throw new Exception("not a GIF");
                    // GIF logical screen size: little-endian 16-bit width at byte 6 and height at
                    // byte 8.
                    int sw = d[6] | d[7] << 8, sh = d[8] | d[9] << 8;
                    if (sw == 0 || sh == 0 || sw > MaxSide || sh > MaxSide)
                        throw new Exception("GIF too large");
                    break;
                }
                case "model":
                    CheckGlb(d);
                    break;
            }
        }

        static void CheckImage(byte[] b, int off, int len)
        {
            if (!ImageSize(b, off, len, out var w, out var h))
                throw new Exception("not a PNG or JPEG picture");
            if (w <= 0 || h <= 0 || w > MaxSide || h > MaxSide)
                throw new Exception($"picture too large ({w}×{h})");
        }

        // Width and height of a PNG or JPEG picture read from its header, without decoding it.
        public static bool ImageSize(byte[] b, int off, int len, out int w, out int h)
        {
            w = h = 0;
            int end = off + len;
            // PNG: signature, then the IHDR chunk with big-endian width and height.
            if (len >= 24 && b[off] == 0x89 && b[off + 1] == 'P' && b[off + 2] == 'N' && b[off + 3] == 'G')
            {
                if (b[off + 12] != 'I' || b[off + 13] != 'H' || b[off + 14] != 'D' || b[off + 15] != 'R') return false;
                w = BE32(b, off + 16); h = BE32(b, off + 20);
                return true;
            }
            // JPEG: walk the marker segments up to the first start-of-frame.
            if (len >= 4 && b[off] == 0xFF && b[off + 1] == 0xD8)
            {
                int p = off + 2;
                while (p + 4 <= end)
                {
                    if (b[p] != 0xFF) return false;
                    int marker = b[p + 1];
                    if (marker == 0xFF) p++;
                    else if (marker == 0x01 || marker >= 0xD0 && marker <= 0xD9) p += 2;
                    else
                    {
                        int segLen = b[p + 2] << 8 | b[p + 3];
                        if (segLen < 2) return false;
                        bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                        if (sof)
                        {
                            if (p + 9 > end) return false;
                            h = b[p + 5] << 8 | b[p + 6];
                            w = b[p + 7] << 8 | b[p + 8];
                            return true;
                        }
                        p += 2 + segLen;
                    }
                }
            }
            return false;
        }

        // Binary glTF: 12-byte header, one mandatory JSON chunk, optional BIN chunk. The
        // JSON is checked so images are embedded (a prop never asks for a file outside
        // itself), every image is a picture with a safe size, and the accessors don't ask
        // the allocator for more than a bounded number of elements.
        static void CheckGlb(byte[] b)
        {
            // Magic "glTF" in little-endian at byte 0, then version 2.
            if (LE32(b, 0) != 0x46546C67 || LE32(b, 4) != 2) throw new Exception("not a binary glTF 2.0 file");
            // Read as unsigned so a length with the top bit set can't turn negative.
            long total = (uint)LE32(b, 8);
            if (total > b.Length || total < 20) throw new Exception("damaged .glb");
            long jsonLen = (uint)LE32(b, 12);
            // The first chunk must be JSON, fit inside the file and be at most 4 MiB.
            if (LE32(b, 16) != 0x4E4F534A || 20 + jsonLen > total || jsonLen > 4L << 20)
                throw new Exception("damaged .glb");
            int binOff = -1, binLen = 0;
            long o = 20 + jsonLen;
            // A BIN chunk is counted only if its type matches and it fits inside the declared
            // total; otherwise the file is treated as having none.
            if (o + 8 <= total)
            {
                long cl = (uint)LE32(b, (int)o);
                if (LE32(b, (int)(o + 4)) == 0x004E4942 && o + 8 + cl <= total)
                { binOff = (int)o + 8; binLen = (int)cl; }
            }
            var json = Json.Parse(Encoding.UTF8.GetString(b, 20, (int)jsonLen)) as Dictionary<string, object>
                ?? throw new Exception("damaged .glb");
            // Any "uri" key at any depth rejects the file, so buffers and images must be embedded.
            if (HasUri(json, 0)) throw new Exception("the model refers to other files");
            var views = json.TryGetValue("bufferViews", out var vo) ? vo as List<object> : null;
            if (json.TryGetValue("images", out var io) && io is List<object> imgs)
                foreach (var ix in imgs)
                {
                    // Every image must name a bufferView; an image given in any other way is
                    // rejected.
                    if (!(ix is Dictionary<string, object> im) || !im.TryGetValue("bufferView", out var iv) || !(iv is double iid))
                        throw new Exception("unsupported texture in the model");
                    if (views == null || iid < 0 || iid >= views.Count || !(views[(int)iid] is Dictionary<string, object> bv))
                        throw new Exception("damaged .glb");
                    long off = bv.TryGetValue("byteOffset", out var bo) && bo is double bd ? (long)bd : 0;
                    long len = bv.TryGetValue("byteLength", out var blv) && blv is double blen ? (long)blen : 0;
                    // The image bytes must lie entirely inside the BIN chunk before the header is
                    // read.
                    if (binOff < 0 || off < 0 || len <= 0 || off + len > binLen)
                        throw new Exception("damaged .glb");
                    CheckImage(b, binOff + (int)off, (int)len);
                }
            // Summed over all accessors, so many small ones can't exceed the cap between them.
            // Kept as a double so a huge count or sum can't wrap below the cap.
            double count = 0;
            if (json.TryGetValue("accessors", out var ao) && ao is List<object> accs)
                foreach (var ae in accs)
                    if (ae is Dictionary<string, object> acc && acc.TryGetValue("count", out var cv) && cv is double cd)
                    {
                        if (cd < 0) throw new Exception("damaged .glb");
                        count += cd;
                    }
            if (count > MaxAccessorElements) throw new Exception("the model is too detailed");
        }

        // Depth-capped walk (glTF's own nesting is shallow) over the parsed JSON.
        static bool HasUri(object o, int depth)
        {
            // Too-deep nesting counts as a hit, so the file is rejected.
            if (depth > 64) return true;
            if (o is Dictionary<string, object> m)
            {
                foreach (var kv in m)
                    if (kv.Key == "uri" || HasUri(kv.Value, depth + 1)) return true;
            }
            else if (o is List<object> l)
                foreach (var it in l)
                    if (HasUri(it, depth + 1)) return true;
            return false;
        }

        static int BE32(byte[] b, int p) { return b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]; }
        /// <summary>
        /// Reading past the end gives 0, which fails the magic and type checks.
        /// </summary>
        static int LE32(byte[] b, int p) { return p + 4 > b.Length ? 0 : b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24; }
    }
}
