/*
 * Packs a humanoid pose and the avatar's non-zero blend shapes into a byte packet and back, and
 * packs which indexed objects are active into a bitmask packet. Every packet begins with a type
 * byte, and each encoder has a matching reader that must keep the same field order. Decoding
 * replaces a non-finite or far-off body position and a near-zero rotation with defaults and clamps
 * muscles, so a bad packet yields a usable pose or null. Shape renderers and shape indices of
 * AvatarIndex are read as parallel arrays, and toggles need both ends to hold the same object
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VTuber.Avatar;

namespace VTuber.Collab
{
    /// <summary>One received pose: body root, muscles and the blend shapes that are not zero.</summary>
    public class PoseSnapshot
    {
        public uint seq;
        public float time;
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
        /// <summary>
        /// Index into the avatar's shape list and weight on a 0..255 scale, where 255 stands for a
        /// weight of 100.
        /// </summary>
        public readonly List<(ushort index, byte weight)> shapes = new List<(ushort index, byte weight)>();
    }

    /// <summary>Packet layout for the shared avatar: a type byte, then the payload.</summary>
    public static class PoseCodec
    {
        /// <summary>
        /// Packet type bytes; DecodePose rejects any packet whose first byte is not Pose.
        /// </summary>
        public const byte Meta = 1;
        public const byte Pose = 2;
        public const byte Toggles = 3;
        public const byte Props = 4;
        public const byte Event = 5;

        /// <summary>Muscles as 16-bit fixed point (1 = 16384), then every blend shape at 0.5 or
        /// more as index + weight in 0..255.</summary>
        public static byte[] EncodePose(uint seq, ref HumanPose pose, AvatarIndex ix)
        {
            using (var ms = new MemoryStream(512))
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Pose);
                w.Write(seq);
                w.Write(pose.bodyPosition.x);
                w.Write(pose.bodyPosition.y);
                w.Write(pose.bodyPosition.z);
                w.Write(pose.bodyRotation.x);
                w.Write(pose.bodyRotation.y);
                w.Write(pose.bodyRotation.z);
                w.Write(pose.bodyRotation.w);
                // The muscle count travels in one byte, so muscles past the 255th are not sent.
                int n = Math.Min(pose.muscles.Length, 255);
                w.Write((byte)n);
                for (int i = 0; i < n; i++)
                    w.Write((short)Mathf.Clamp(Mathf.RoundToInt(pose.muscles[i] * 16384f), short.MinValue, short.MaxValue));
                long countAt = ms.Position;                       // shape count is patched in below
                // Placeholder; the real count is only known after the shape loop.
                w.Write((ushort)0);
                ushort count = 0;
                if (ix && ix.shapeRenderers != null)
                    for (int i = 0; i < ix.shapeRenderers.Length && i < ushort.MaxValue; i++)
                    {
                        var r = ix.shapeRenderers[i];
                        if (!r) continue;
                        float weight = r.GetBlendShapeWeight(ix.shapeIndex[i]);
                        // Shapes below 0.5 are left out; the receiver treats any missing shape as
                        // zero.
                        if (weight < 0.5f) continue;
                        w.Write((ushort)i);
                        // A weight of 40 is sent as 102.
                        w.Write((byte)Mathf.Clamp(Mathf.RoundToInt(weight * 2.55f), 0, 255));
                        count++;
                    }
                // Seeking back overwrites the placeholder; ToArray still returns the whole stream,
                // not just bytes after this position.
                ms.Position = countAt;
                w.Write(count);
                return ms.ToArray();
            }
        }

        /// <summary>Null for anything that is not a whole pose packet.</summary>
        public static PoseSnapshot DecodePose(byte[] d)
        {
            // A short packet ends in EndOfStreamException, which becomes null; extra trailing
            // bytes are ignored.
            try
            {
                using (var r = new BinaryReader(new MemoryStream(d)))
                {
                    if (r.ReadByte() != Pose) return null;
                    var s = new PoseSnapshot { seq = r.ReadUInt32() };
                    s.bodyPosition = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    s.bodyRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // A NaN or infinite position, or one more than 10 units from the origin, is
                    // replaced by Vector3.up.
                    if (!Finite(s.bodyPosition) || s.bodyPosition.magnitude > 10f) s.bodyPosition = Vector3.up;
                    var q = s.bodyRotation;
                    // Written as a negated comparison so a NaN length also falls to identity.
                    if (!(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 0.5f)) s.bodyRotation = Quaternion.identity;
                    else s.bodyRotation = Quaternion.Normalize(q);
                    int n = r.ReadByte();
                    s.muscles = new float[n];
                    for (int i = 0; i < n; i++)
                        s.muscles[i] = Mathf.Clamp(r.ReadInt16() / 16384f, -1.5f, 1.5f);
                    int shapes = r.ReadUInt16();
                    for (int i = 0; i < shapes; i++)
                        s.shapes.Add((r.ReadUInt16(), r.ReadByte()));
                    return s;
                }
            }
            catch (EndOfStreamException) { return null; }
        }

        /// <summary>One bit per indexed object: is it active.</summary>
        public static byte[] EncodeToggles(AvatarIndex ix)
        {
            int n = ix.objects.Length;
            // Three header bytes plus one byte per eight objects: 10 objects give 2 bitmask bytes,
            // 5 in all.
            var b = new byte[3 + (n + 7) / 8];
            b[0] = Toggles;
            // Object count as 16 bits, low byte first.
            b[1] = (byte)(n & 255);
            b[2] = (byte)(n >> 8);
            for (int i = 0; i < n; i++)
                if (ix.objects[i] && ix.objects[i].gameObject.activeSelf)
                    b[3 + i / 8] |= (byte)(1 << i % 8);
            return b;
        }

        /// <summary>Ignored unless the object count matches; object 0 and locked objects are left as they are.</summary>
        public static void ApplyToggles(byte[] b, AvatarIndex ix)
        {
            if (b.Length < 3 || !ix) return;
            int n = b[1] | b[2] << 8;
            // A mismatched count means the bits would land on the wrong objects, so the packet is
            // dropped.
            if (n != ix.objects.Length || b.Length < 3 + (n + 7) / 8) return;
            // Starts at 1, so object 0 is never switched.
            for (int i = 1; i < n; i++)
            {
                var t = ix.objects[i];
                if (!t) continue;
                if (ix.locked != null && ix.locked[i]) continue;
                // Shift binds tighter than &, so this tests bit i%8 of the object's byte.
                bool on = (b[3 + i / 8] & 1 << i % 8) != 0;
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            }
        }

        static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
