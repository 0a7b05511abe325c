// Stand-in of the Unity engine (not Unity's code): the humanoid rig — human bone numbering, HumanTrait's
// bone and muscle names, the Avatar with its human bone map and skeleton, AvatarBuilder, and a plain
// HumanPoseHandler (each muscle turns its bone about one local axis, ±60° around the rest pose).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    [Serializable] public struct HumanBone
    {
        public string humanName, boneName;
    }

    [Serializable] public struct SkeletonBone
    {
        public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale;
    }

    [Serializable] public struct HumanDescription
    {
        public HumanBone[] human; public SkeletonBone[] skeleton;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition; public Quaternion bodyRotation; public float[] muscles;
    }

    public static partial class HumanTrait
    {
        static readonly string[] boneNames;
        static readonly string[] muscleNames;
        internal static readonly int[] muscleBone = new int[95];   // the human bone each muscle turns
        internal static readonly int[] muscleAxis = new int[95];   // about its local 0 = x, 1 = y, 2 = z
        static readonly int[] Required = { 0, 1, 2, 3, 4, 5, 6, 7, 10, 13, 14, 15, 16, 17, 18 };

        public static string[] BoneName => (string[])boneNames.Clone();
        public static string[] MuscleName => (string[])muscleNames.Clone();
        public static bool RequiredBone(int i) => Array.IndexOf(Required, i) >= 0;

        // A human bone index from a name, in Unity's form ("Left Thumb Proximal") or the enum's ("LeftThumbProximal").
        internal static int BoneIndex(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int i = Array.IndexOf(boneNames, name);
            return i >= 0 ? i : Enum.TryParse<HumanBodyBones>(name.Replace(" ", ""), out var b) && b != HumanBodyBones.LastBone ? (int)b : -1;
        }

        static HumanTrait()
        {
            boneNames = new string[55];
            for (int i = 0; i < 55; i++)
            {
                var n = ((HumanBodyBones)i).ToString();
                // Finger bones carry spaces in Unity's names: "Left Thumb Proximal".
                if (i >= 24 && i <= 53) n = System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
                boneNames[i] = n;
            }
            var m = new List<string>(); var bone = new List<int>();
            void Add(int b, params string[] names) { foreach (var s in names) { m.Add(s); bone.Add(b); } }
            string[] turn3 = { "Front-Back", "Left-Right", "Twist Left-Right" };
            Add(7, Prefix("Spine ", turn3)); Add(8, Prefix("Chest ", turn3)); Add(54, Prefix("UpperChest ", turn3));
            Add(9, "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right");
            Add(10, "Head Nod Down-Up", "Head Tilt Left-Right", "Head Turn Left-Right");
            Add(21, "Left Eye Down-Up", "Left Eye In-Out"); Add(22, "Right Eye Down-Up", "Right Eye In-Out");
            Add(23, "Jaw Close", "Jaw Left-Right");
            foreach (var (side, o) in new[] { ("Left", 0), ("Right", 1) })
            {
                Add(1 + o, side + " Upper Leg Front-Back", side + " Upper Leg In-Out", side + " Upper Leg Twist In-Out");
                Add(3 + o, side + " Lower Leg Stretch", side + " Lower Leg Twist In-Out");
                Add(5 + o, side + " Foot Up-Down", side + " Foot Twist In-Out");
                Add(19 + o, side + " Toes Up-Down");
            }
            foreach (var (side, o) in new[] { ("Left", 0), ("Right", 1) })
            {
                Add(11 + o, side + " Shoulder Down-Up", side + " Shoulder Front-Back");
                Add(13 + o, side + " Arm Down-Up", side + " Arm Front-Back", side + " Arm Twist In-Out");
                Add(15 + o, side + " Forearm Stretch", side + " Forearm Twist In-Out");
                Add(17 + o, side + " Hand Down-Up", side + " Hand In-Out");
            }
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            foreach (var (side, first) in new[] { ("Left", 24), ("Right", 39) })
                for (int f = 0; f < 5; f++)
                {
                    string p = side + " " + fingers[f] + " ";
                    int b = first + 3 * f;
                    Add(b, p + "1 Stretched", p + "Spread"); Add(b + 1, p + "2 Stretched"); Add(b + 2, p + "3 Stretched");
                }
            muscleNames = m.ToArray();
            // Axis per muscle: twists and turns about y; of the others on one bone the first about x, the second
            // about z (y for the eyes' and jaw's sideways muscle).
            var seen = new Dictionary<int, int>();
            for (int i = 0; i < 95; i++)
            {
                int b = muscleBone[i] = bone[i];
                if (muscleNames[i].Contains("Twist") || muscleNames[i].Contains("Turn")) { muscleAxis[i] = 1; continue; }
                seen.TryGetValue(b, out int k); seen[b] = k + 1;
                muscleAxis[i] = k == 0 ? 0 : (b >= 21 && b <= 23 ? 1 : 2);
            }
        }

        static string[] Prefix(string p, string[] s) => Array.ConvertAll(s, x => p + x);
    }

    public partial class Avatar : Object
    {
        [SerializeField] HumanDescription m_HumanDescription;
        [SerializeField] bool m_IsValid, m_IsHuman;

        internal Avatar() { }
        internal Avatar(HumanDescription d, bool valid, bool human) { m_HumanDescription = d; m_IsValid = valid; m_IsHuman = human; }

        public bool isValid => m_IsValid;
        public bool isHuman => m_IsHuman;
        public HumanDescription humanDescription => m_HumanDescription;

        // human bone index -> transform name, from the human bone map
        internal string[] BoneNames()
        {
            var r = new string[55];
            if (m_HumanDescription.human != null)
                foreach (var h in m_HumanDescription.human)
                {
                    int i = HumanTrait.BoneIndex(h.humanName);
                    if (i >= 0 && !string.IsNullOrEmpty(h.boneName)) r[i] = h.boneName;
                }
            return r;
        }

        // The human bones under root, found by the map's transform names (depth-first, root first; the first match wins).
        internal Transform[] FindBones(Transform root)
        {
            var names = BoneNames();
            var byName = new Dictionary<string, Transform>();
            var stack = new Stack<Transform>();
            if (root) stack.Push(root);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
                for (int c = t.childCount - 1; c >= 0; c--) stack.Push(t.GetChild(c));
            }
            var r = new Transform[55];
            for (int i = 0; i < 55; i++) if (names[i] != null) byName.TryGetValue(names[i], out r[i]);
            return r;
        }
    }

    public static partial class AvatarBuilder
    {
        // A humanoid avatar from a human bone map; valid (and human) when every bone Unity requires is mapped to a
        // transform found under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var a = new Avatar(humanDescription, false, false);
            var bones = go ? a.FindBones(go.transform) : new Transform[55];
            bool ok = true;
            for (int i = 0; i < 55; i++) if (HumanTrait.RequiredBone(i) && !bones[i]) ok = false;
            if (!ok) Debug.LogWarning("[AvatarBuilder] the human description misses required bones: the avatar is not valid");
            return new Avatar(humanDescription, ok, ok) { name = go ? go.name : "Avatar" };
        }
    }

    // Reads and writes a humanoid pose as muscles. Plain stand-in: muscle m turns human bone BoneFromMuscle(m)
    // about one local axis by muscle × 60° from the rest pose (the avatar's skeleton rotation of that bone, else
    // the rotation the bone had when the handler was made); bodyPosition is the hips in the root's space divided
    // by the rest hips height, bodyRotation the hips' root-space rotation relative to its rest.
    public partial class HumanPoseHandler : IDisposable
    {
        const float Range = 60f;
        readonly Transform root;
        readonly Transform[] bones;
        readonly Quaternion[] rest = new Quaternion[55];
        readonly Quaternion hipsRest;
        readonly float scale = 1f;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (!avatar || !avatar.isHuman) throw new ArgumentException("HumanPoseHandler needs a valid humanoid avatar");
            if (!root) throw new ArgumentNullException(nameof(root));
            this.root = root;
            bones = avatar.FindBones(root);
            var names = avatar.BoneNames();
            var skel = new Dictionary<string, Quaternion>();
            foreach (var s in avatar.humanDescription.skeleton ?? new SkeletonBone[0])
                if (s.name != null && !skel.ContainsKey(s.name) && s.rotation.x * s.rotation.x + s.rotation.y * s.rotation.y + s.rotation.z * s.rotation.z + s.rotation.w * s.rotation.w > 0.5f)
                    skel[s.name] = s.rotation;
            for (int i = 0; i < 55; i++)
                if (bones[i]) rest[i] = skel.TryGetValue(names[i], out var q) ? q : bones[i].localRotation;
            var hips = bones[0];
            if (hips)
            {
                var parentRot = Quaternion.Inverse(root.rotation) * (hips.parent ? hips.parent.rotation : Quaternion.identity);
                hipsRest = parentRot * rest[0];
                float h = root.InverseTransformPoint(hips.position).y;
                if (h > 1e-4f) scale = h;
            }
        }

        public void GetHumanPose(ref HumanPose pose)
        {
            if (pose.muscles == null || pose.muscles.Length != 95) pose.muscles = new float[95];
            var hips = bones[0];
            if (hips)
            {
                pose.bodyPosition = root.InverseTransformPoint(hips.position) / scale;
                pose.bodyRotation = Quaternion.Inverse(root.rotation) * hips.rotation * Quaternion.Inverse(hipsRest);
            }
            for (int b = 0; b < 55; b++)
            {
                if (!bones[b] || b == 0) continue;
                var e = (Quaternion.Inverse(rest[b]) * bones[b].localRotation).eulerAngles;
                float[] a = { Wrap(e.x), Wrap(e.y), Wrap(e.z) };
                for (int m = 0; m < 95; m++) if (HumanTrait.muscleBone[m] == b) pose.muscles[m] = a[HumanTrait.muscleAxis[m]] / Range;
            }
            for (int m = 0; m < 95; m++) if (!bones[HumanTrait.muscleBone[m]]) pose.muscles[m] = 0f;
        }

        public void SetHumanPose(ref HumanPose pose)
        {
            var hips = bones[0];
            if (hips)
            {
                var q = pose.bodyRotation;
                if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f) q = Quaternion.identity;
                hips.rotation = root.rotation * q * hipsRest;
                hips.position = root.TransformPoint(pose.bodyPosition * scale);
            }
            if (pose.muscles == null) return;
            var e = new Vector3[55];
            for (int m = 0; m < 95 && m < pose.muscles.Length; m++)
            {
                int b = HumanTrait.muscleBone[m];
                float v = pose.muscles[m];
                if (float.IsNaN(v)) continue;
                e[b][HumanTrait.muscleAxis[m]] += v * Range;
            }
            for (int b = 1; b < 55; b++) if (bones[b]) bones[b].localRotation = rest[b] * Quaternion.Euler(e[b]);
        }

        static float Wrap(float a) { a %= 360f; return a > 180f ? a - 360f : a < -180f ? a + 360f : a; }

        public void Dispose() { }
    }
}
