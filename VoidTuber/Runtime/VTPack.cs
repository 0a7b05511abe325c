using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VTuber.Runtime
{
    /// <summary>
    /// An avatar file may carry the asset bundle of more than one platform.
    ///
    /// Container (v0.4): "VTPACK01", a u32 part count, then per part: u32 platform, u64 offset,
    /// u64 length. Offsets are from the start of the file. A file without the magic is a single part.
    /// </summary>
    public static class VTPack
    {
        public enum Platform : uint { Linux = 1, Windows = 2 }

        static readonly byte[] Magic = Encoding.ASCII.GetBytes("VTPACK01");
        /// <summary>
        /// The header reader rejects counts above this, and the writer accepts one to eight parts,
        /// so both sides agree.
        /// </summary>
        const int MaxEntries = 8;

        struct Entry { public Platform platform; public ulong offset, length; }

        /// <summary>
        /// Every non-Windows runtime maps to Linux.
        /// </summary>
        public static Platform Current =>
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer
            || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor
                ? Platform.Windows : Platform.Linux;

        public static string Name(Platform p) => p == Platform.Windows ? "Windows" : "Linux";

        /// <summary>Null if not a container; otherwise what it carries.</summary>
        public static List<Platform> Platforms(string path)
        {
            var entries = ReadEntries(path, out _);
            if (entries == null) return null;
            var list = new List<Platform>();
            foreach (var e in entries) list.Add(e.platform);
            return list;
        }

        /// <summary>Where the current platform's part is. Returns null on success; otherwise a
        /// sentence for the player. For a file without the container header, the offset is zero
        /// and the length is the whole file.</summary>
        public static string Locate(string path, out ulong offset, out ulong length)
        {
            offset = 0; length = 0;
            var entries = ReadEntries(path, out string err);
            if (err != null) return err;
            // A file without the magic is handled as a single whole-file part. Only a file that
            // does have the header but is damaged returns an error.
            if (entries == null) { length = (ulong)new FileInfo(path).Length; return null; }
            foreach (var e in entries)
                if (e.platform == Current) { offset = e.offset; length = e.length; return null; }
            return "This file has no " + Name(Current)
                 + " version — export it again with the VTuber exporter 0.4 or newer";
        }

        /// <summary>null if not a v0.4 container; the list otherwise; error on bad ones.</summary>
        static List<Entry> ReadEntries(string path, out string error)
        {
            error = null;
            try
            {
                using var fs = File.OpenRead(path);
                using var r = new BinaryReader(fs);
                long size = fs.Length;
                // A file too short to hold the magic and a count counts as not a container, not as
                // an error.
                if (size < Magic.Length + 4) return null;
                var magic = r.ReadBytes(Magic.Length);
                for (int i = 0; i < Magic.Length; i++) if (magic[i] != Magic[i]) return null;
                uint count = r.ReadUInt32();
                // A value of zero or more than eight here is treated as damage, not as a plain
                // single-part file.
                if (count == 0 || count > MaxEntries) { error = "Damaged file (bad header)"; return null; }
                // Each table entry is 4 + 8 + 8 = 20 bytes, so two parts end at 8 + 4 + 40 = 52.
                // No part may start inside the header or table.
                long table = Magic.Length + 4 + count * 20L;
                var entries = new List<Entry>();
                for (int i = 0; i < count; i++)
                {
                    var e = new Entry { platform = (Platform)r.ReadUInt32(), offset = r.ReadUInt64(),
                                        length = r.ReadUInt64() };
                    // The length is checked against size minus offset, rather than offset plus
                    // length against size, so huge values cannot overflow.
                    if (e.offset < (ulong)table || e.length == 0 || e.offset > (ulong)size
                        || e.length > (ulong)(size - (long)e.offset))
                    { error = "Damaged file (bad part)"; return null; }
                    entries.Add(e);
                }
                return entries;
            }
            catch (Exception e) { error = "Can't read the file: " + e.Message; return null; }
        }

        /// <summary>parts must be one to eight (platform, bundle path) pairs.</summary>
        public static void Write(string outPath, IList<(Platform, string)> parts)
        {
            // This rounds up to a multiple of 16. For example, 52 becomes 64 and 64 stays 64.
            static long Align(long x) => (x + 15) & ~15L; // 16-byte alignment
            if (parts == null || parts.Count == 0 || parts.Count > MaxEntries)
                throw new ArgumentException("1..8 parts");
            long at = Align(Magic.Length + 4 + parts.Count * 20L);
            var offsets = new long[parts.Count];
            for (int i = 0; i < parts.Count; i++)
            {
                offsets[i] = at;
                // Each bundle's size is read here and again for the table, so the bundles must not
                // change while writing.
                at = Align(at + new FileInfo(parts[i].Item2).Length);
            }
            string partPath = outPath + ".part";
            using (var dst = File.Create(partPath))
            using (var w = new BinaryWriter(dst))
            {
                w.Write(Magic);
                w.Write((uint)parts.Count);
                for (int i = 0; i < parts.Count; i++)
                {
                    w.Write((uint)parts[i].Item1);
                    w.Write((ulong)offsets[i]);
                    w.Write((ulong)new FileInfo(parts[i].Item2).Length);
                }
                for (int i = 0; i < parts.Count; i++)
                {
                    // The flush must come before checking dst.Position and padding, or buffered
                    // header bytes would be missed and the padding would land in the wrong place.
                    w.Flush();
                    while (dst.Position < offsets[i]) dst.WriteByte(0);
                    using var src = File.OpenRead(parts[i].Item2);
                    src.CopyTo(dst);
                }
            }
            // The file is built under a side name and swapped in at the end, so a failed write
            // never leaves a half-written file at outPath.
            if (File.Exists(outPath)) File.Replace(partPath, outPath, null);
            else File.Move(partPath, outPath);
        }
    }
}
