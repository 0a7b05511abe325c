/*
 * Reads a VMD motion file into keyframe tracks and answers sampling and comparison queries on
 * them. Load walks the file's sections in order with one running offset: bones, then morphs, then
 * camera, then lighting and self-shadow (both skipped), then IK switches. It stops and returns
 * what it has once a section's count or records run past the end of the file. Names are matched as
 * hex strings against the tables in Names, and records with unknown names are dropped. Sample,
 * LegIKOn, SameMotion and MeanSpot only read what Load filled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace VTuber.Mmd
{
    /// <summary>
    /// The member order is the index into Vmd.bones, and Count must stay last because it sizes that
    /// array.
    /// </summary>
    public enum Bone
    {
        ParentAll, Center, Groove, Waist, Upper, Upper2, Upper3, Lower, Neck, Head, Eyes,
        LEye, LShoulderP, LShoulder, LArm, LArmTwist, LElbow, LHandTwist, LWrist,
        LThumb0, LThumb1, LThumb2, LIndex1, LIndex2, LIndex3, LMiddle1, LMiddle2, LMiddle3,
        LRing1, LRing2, LRing3, LLittle1, LLittle2, LLittle3,
        LLeg, LKnee, LAnkle, LLegIKParent, LLegIK, LToeIK,
        REye, RShoulderP, RShoulder, RArm, RArmTwist, RElbow, RHandTwist, RWrist,
        RThumb0, RThumb1, RThumb2, RIndex1, RIndex2, RIndex3, RMiddle1, RMiddle2, RMiddle3,
        RRing1, RRing2, RRing3, RLittle1, RLittle2, RLittle3,
        RLeg, RKnee, RAnkle, RLegIKParent, RLegIK, RToeIK,
        Count,
    }

    public class Vmd
    {
        /// <summary>
        /// A null entry means the file had no keyframes for that bone, which is what Has tests and
        /// what Sample and SameMotion rely on.
        /// </summary>
        public readonly BoneTrack[] bones = new BoneTrack[(int)Bone.Count];
        /// <summary>
        /// Keyed by the expression name from Names.Morphs, not by the name stored in the file.
        /// </summary>
        public readonly Dictionary<string, MorphTrack> morphs = new Dictionary<string, MorphTrack>();
        /// <summary>
        /// Each entry holds both legs' state after applying one switch record, sorted by frame once
        /// Load finishes.
        /// </summary>
        public readonly List<(int frame, bool left, bool right)> ikSwitches = new List<(int, bool, bool)>();
        public CameraTrack camera;
        public string path;
        /// <summary>
        /// boneFrameCount is the count the file declares, including records for unknown bones.
        /// lastFrame is the highest frame seen among all bone records, known morphs and camera
        /// keys.
        /// </summary>
        public int boneFrameCount, lastFrame;

        public bool Has(Bone b) { return bones[(int)b] != null; }

        /// <summary>
        /// Turns the name field into lowercase hex without separators, e.g. bytes 41 42 00 … give
        /// "4142". The scan never passes len, so a name that fills the whole field needs no
        /// terminator.
        /// </summary>
        static string Hex(byte[] buf, int o, int len)
        {
            // 名前欄を 0 終端まで 16 進文字列にして、名前表と照合する。
            int n = o;
            while (n < o + len && buf[n] != 0) n++;
            return BitConverter.ToString(buf, o, n - o).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// bone 111B = name15 frame4 pos12 quat16 curve64。曲線は先頭 16B だけ保持する。
        /// </summary>
        public static Vmd Load(string path)
        {
            var b = File.ReadAllBytes(path);
            var v = new Vmd { path = path };
            // The 30-byte signature field is followed by a model-name field of 20 bytes for this
            // signature and 10 otherwise. So the bone count sits at offset 50 or 40.
            int o = 30;                                     // "Vocaloid Motion Data 0002" + padding
            o += Encoding.ASCII.GetString(b, 0, 25) == "Vocaloid Motion Data 0002" ? 20 : 10;

            var groups = new Dictionary<Bone, List<(int frame, Vector3 p, Quaternion q, int curve)>>();
            int n = BitConverter.ToInt32(b, o); o += 4;
            v.boneFrameCount = n;
            // The loop ends at the declared count or when fewer than 111 bytes remain, whichever
            // comes first.
            for (int i = 0; i < n && o + 111 <= b.Length; i++, o += 111)
            {
                // The frame is read before the name lookup, so records of unknown bones still
                // extend lastFrame.
                int f = BitConverter.ToInt32(b, o + 15);
                v.lastFrame = Math.Max(v.lastFrame, f);
                if (!Names.Bones.TryGetValue(Hex(b, o, 15), out Bone bn)) continue;
                // Record layout: name at 0–14, frame at 15–18, position at 19–30, rotation x,y,z,w
                // at 31–46, curve bytes at 47–110.
                var p = new Vector3(BitConverter.ToSingle(b, o + 19), BitConverter.ToSingle(b, o + 23), BitConverter.ToSingle(b, o + 27));
                var q = new Quaternion(BitConverter.ToSingle(b, o + 31), BitConverter.ToSingle(b, o + 35), BitConverter.ToSingle(b, o + 39), BitConverter.ToSingle(b, o + 43));
                if (!groups.TryGetValue(bn, out var g)) groups[bn] = g = new List<(int, Vector3, Quaternion, int)>();
                // Only the offset of the curve bytes is kept here, and they are copied once the
                // track arrays exist.
                g.Add((f, p, q, o + 47));
            }
            foreach (var kv in groups)
            {
                var g = kv.Value;
                // Keys come in any order in the file, and Sample needs them ascending by frame.
                g.Sort((x, y) => x.frame.CompareTo(y.frame));
                var t = new BoneTrack
                {
                    frames = new int[g.Count], pos = new Vector3[g.Count], rot = new Quaternion[g.Count],
                    curves = new byte[g.Count * 16],
                };
                for (int i = 0; i < g.Count; i++)
                {
                    t.frames[i] = g[i].frame; t.pos[i] = g[i].p; t.rot[i] = g[i].q;
                    // Each key keeps 16 of its 64 curve bytes, stored at i*16 in one flat array.
                    Buffer.BlockCopy(b, g[i].curve, t.curves, i * 16, 16);
                }
                v.bones[(int)kv.Key] = t;
            }
            if (o + 4 > b.Length) return v;

            // morph 23B = name15 frame4 weight4。weight は Clamp01 しない。
            var dm = new Dictionary<string, List<(int, float)>>();
            n = BitConverter.ToInt32(b, o); o += 4;
            for (int i = 0; i < n && o + 23 <= b.Length; i++, o += 23)
            {
                // Unlike bones, unmatched morph records are skipped before their frame is read, so
                // they never extend lastFrame.
                if (!Names.Morphs.TryGetValue(Hex(b, o, 15), out string mn)) continue;
                if (!dm.TryGetValue(mn, out var g)) dm[mn] = g = new List<(int, float)>();
                g.Add((BitConverter.ToInt32(b, o + 15), BitConverter.ToSingle(b, o + 19)));
            }
            foreach (var kv in dm)
            {
                kv.Value.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                // Facial keys count toward the motion's length too, so a face-only motion isn't 0.
                v.lastFrame = Math.Max(v.lastFrame, kv.Value[kv.Value.Count - 1].Item1);
                // Both arrays come from the same sorted list, so frames[i] and weights[i] stay
                // paired.
                v.morphs[kv.Key] = new MorphTrack
                {
                    frames = kv.Value.ConvertAll(x => x.Item1).ToArray(),
                    weights = kv.Value.ConvertAll(x => x.Item2).ToArray(),
                };
            }
            if (o + 4 > b.Length) return v;

            // camera 61B = frame4 dist4 pos12 angle12 curve24 fov4 persp1。
            n = BitConverter.ToInt32(b, o); o += 4;
            // The product is taken as long so a huge count cannot overflow. A negative or
            // oversized count ends loading with no camera track.
            if (n < 0 || o + (long)n * 61 > b.Length) return v;
            if (n > 0)
            {
                // frame 順は保証されないので並べ替える
                var ord = new List<int>();
                for (int i = 0; i < n; i++) ord.Add(o + i * 61);
                // Record offsets, not records, are sorted by the frame at the start of each
                // 61-byte record.
                ord.Sort((x, y) => BitConverter.ToInt32(b, x).CompareTo(BitConverter.ToInt32(b, y)));
                var cam = new CameraTrack { frames = new int[n], dist = new float[n], fov = new float[n], target = new Vector3[n], rot = new Vector3[n], curves = new byte[n * 24] };
                for (int i = 0; i < n; i++)
                {
                    int q = ord[i];
                    cam.frames[i] = BitConverter.ToInt32(b, q);
                    cam.dist[i] = BitConverter.ToSingle(b, q + 4);
                    cam.target[i] = new Vector3(BitConverter.ToSingle(b, q + 8), BitConverter.ToSingle(b, q + 12), BitConverter.ToSingle(b, q + 16));
                    cam.rot[i] = new Vector3(BitConverter.ToSingle(b, q + 20), BitConverter.ToSingle(b, q + 24), BitConverter.ToSingle(b, q + 28));
                    // The 24 curve bytes occupy offsets 32–55 of the record.
                    Buffer.BlockCopy(b, q + 32, cam.curves, i * 24, 24);
                    // The field of view is read as an unsigned integer and stored as a float, e.g.
                    // 30 becomes 30f. The perspective byte at 60 is not read.
                    cam.fov[i] = BitConverter.ToUInt32(b, q + 56);
                    v.lastFrame = Math.Max(v.lastFrame, cam.frames[i]);
                }
                v.camera = cam;
            }
            o += n * 61;

            // 照明(28B) とセルフ影(9B) は読み飛ばす。途中で切れていればそこまで
            foreach (int rec in new[] { 28, 9 })
            {
                if (o + 4 > b.Length) return v;
                int cnt = BitConverter.ToInt32(b, o);
                // Each skipped section is a count followed by cnt records of rec bytes. Computing
                // in long keeps a large count from wrapping.
                long next = o + 4 + (long)cnt * rec;
                if (cnt < 0 || next > b.Length) return v;
                o = (int)next;
            }
            if (o + 4 > b.Length) return v;

            // IK switch = frame4 show1 count4 [name20 enable1]
            n = BitConverter.ToInt32(b, o); o += 4;
            // Both legs start enabled, and a record that does not name a leg keeps that leg's
            // earlier state.
            bool left = true, right = true;
            for (int i = 0; i < n && o + 9 <= b.Length; i++)
            {
                int frame = BitConverter.ToInt32(b, o);
                // The 1-byte show flag at o+4 is skipped; the entry count follows it.
                int k = BitConverter.ToInt32(b, o + 5);
                o += 9;
                // Each entry is a 20-byte name and one enable byte, the byte being compared
                // against zero.
                for (int r = 0; r < k && o + 21 <= b.Length; r++, o += 21)
                {
                    string nm = Hex(b, o, 20);
                    if (nm == Names.LeftLegIK) left = b[o + 20] != 0;
                    else if (nm == Names.RightLegIK) right = b[o + 20] != 0;
                }
                // A record is added even if its entries were cut short by the end of the file.
                v.ikSwitches.Add((frame, left, right));
            }
            // Sorting by frame lets LegIKOn stop at the first switch later than the queried frame.
            v.ikSwitches.Sort((x, y) => x.frame.CompareTo(y.frame));
            return v;
        }

        /// <summary>そのフレームの値。トラックが無いボーンは恒等。</summary>
        public void Sample(Bone b, float f, out Vector3 p, out Quaternion r)
        {
            var t = bones[(int)b];
            // A bone without a track yields zero offset and identity rotation instead of failing.
            if (t == null) { p = Vector3.zero; r = Quaternion.identity; return; }
            t.Sample(f, out p, out r);
        }

        /// <summary>
        /// そのフレームで足 IK が効いているか。
        /// </summary>
        public void LegIKOn(float f, out bool left, out bool right)
        {
            // Both legs count as on before the first switch or when there are none. The last
            // switch at or before f wins. E.g. with switches (0, on, on) and (100, off, on), f =
            // 150 gives left off and right on.
            left = right = true;
            foreach (var (frame, l, rr) in ikSwitches)
            {
                if (frame > f) return;
                left = l; right = rr;
            }
        }

        /// <summary>
        /// 全ボーンのキーフレームが同じか。位置と回転は許容差つきで比べる。
        /// </summary>
        public bool SameMotion(Vmd o)
        {
            // Only bone tracks are compared, not morphs or the camera. Frames must match exactly,
            // positions to a squared distance of 1e-4 (0.01 units) and rotations to 0.5 degrees.
            for (int i = 0; i < (int)Bone.Count; i++)
            {
                var a = bones[i]; var c = o.bones[i];
                if ((a == null) != (c == null)) return false;
                if (a == null) continue;
                if (a.frames.Length != c.frames.Length) return false;
                for (int k = 0; k < a.frames.Length; k++)
                    if (a.frames[k] != c.frames[k]
                        || (a.pos[k] - c.pos[k]).sqrMagnitude > 1e-4f
                        || Turn(a.rot[k], c.rot[k]) > 0.5f) return false;
            }
            return true;
        }

        static float Turn(Quaternion a, Quaternion b)
        {
            a.Normalize(); b.Normalize();
            // Taking the absolute dot treats q and -q as the same rotation, and Min guards Acos
            // against rounding above 1. E.g. a 90° turn about one axis gives dot ≈ 0.7071, Acos =
            // 45°, doubled to 90°.
            return Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(a, b)))) * 2 * Mathf.Rad2Deg;
        }

        /// <summary>
        /// ParentAll と Center を 30 フレームごとに足した位置の平均。Y は 0 にする。
        /// </summary>
        public Vector3 MeanSpot()
        {
            var sum = Vector3.zero; int n = 0;
            // Samples fall every 30 frames from 0, e.g. lastFrame 75 samples frames 0, 30 and 60.
            // Bones without tracks add zero, and Y is cleared after averaging.
            for (int f = 0; f <= lastFrame; f += 30)
            {
                Sample(Bone.ParentAll, f, out var p, out _);
                Sample(Bone.Center, f, out var c, out _);
                sum += p + c; n++;
            }
            sum /= Mathf.Max(1, n); sum.y = 0;
            return sum;
        }
    }
}
