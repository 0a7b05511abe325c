/*
 * Maps hex-string keys of bone and morph names to the program's own identifiers: bone keys resolve
 * to Bone values and morph keys to short string labels. Two standalone strings single out the leg
 * IK keys. Several keys resolve to the same Bone, so more than one spelling in a motion reaches
 * the same track, while a key absent from the tables has no entry at all.
 */
using System.Collections.Generic;

namespace VTuber.Mmd
{
    /// <summary>Bone and morph lookup tables; keys are hex strings of the encoded names</summary>
    public static class Names
    {
        /// <summary>
        /// Many keys share a target: Upper2, Upper3, ArmTwist, HandTwist, each thumb joint,
        /// LegIKParent, LegIK and ToeIK each have two keys per side that land on one Bone. Keys
        /// must stay distinct, because a repeated key in this collection initializer makes
        /// Dictionary.Add throw while the static class initializes, which breaks every later use of
        /// Names.
        /// </summary>
        public static readonly Dictionary<string, Bone> Bones = new Dictionary<string, Bone>
        {
            // BodyParts
            { "915382c482cc9065", Bone.ParentAll }, { "835a8393835e815b", Bone.Center }, { "834f838b815b8375", Bone.Groove }, { "8d98", Bone.Waist },
            { "8fe394bc9067", Bone.Upper }, { "8fe394bc906732", Bone.Upper2 }, { "8fe394bc90678251", Bone.Upper2 }, { "8fe394bc906733", Bone.Upper3 }, { "8fe394bc90678252", Bone.Upper3 },
            { "89ba94bc9067", Bone.Lower }, { "8ef1", Bone.Neck }, { "93aa", Bone.Head }, { "97bc96da", Bone.Eyes }, { "8db696da", Bone.LEye },
            { "8db68ca850", Bone.LShoulderP }, { "8db68ca8", Bone.LShoulder }, { "8db69872", Bone.LArm },
            { "8db698729d80", Bone.LArmTwist }, { "8db698729d8082ea", Bone.LArmTwist }, { "8db682d082b6", Bone.LElbow },
            { "8db68ee89d80", Bone.LHandTwist }, { "8db68ee89d8082ea", Bone.LHandTwist }, { "8db68ee88ef1", Bone.LWrist },
            { "8db690658e77824f", Bone.LThumb0}, { "8db690658e7730", Bone.LThumb0 }, { "8db690658e778250", Bone.LThumb1}, { "8db690658e7731", Bone.LThumb1 }, { "8db690658e778251", Bone.LThumb2}, { "8db690658e7732", Bone.LThumb2 },
            { "8db6906c8e778250", Bone.LIndex1}, { "8db6906c8e778251", Bone.LIndex2}, { "8db6906c8e778252", Bone.LIndex3},
            { "8db692868e778250", Bone.LMiddle1}, { "8db692868e778251", Bone.LMiddle2}, { "8db692868e778252", Bone.LMiddle3},
            { "8db696f28e778250", Bone.LRing1}, { "8db696f28e778251", Bone.LRing2}, { "8db696f28e778252", Bone.LRing3},
            { "8db68fac8e778250", Bone.LLittle1}, { "8db68fac8e778251", Bone.LLittle2}, { "8db68fac8e778252", Bone.LLittle3},
            { "8db691ab", Bone.LLeg }, { "8db682d082b4", Bone.LKnee }, { "8db691ab8ef1", Bone.LAnkle },
            { "8db691ab494b9065", Bone.LLegIKParent }, { "8db691ab8268826a9065", Bone.LLegIKParent },
            { "8db691ab8268826a", Bone.LLegIK }, { "8db691ab494b", Bone.LLegIK }, { "8db682c282dc90e68268826a", Bone.LToeIK }, { "8db682c282dc90e6494b", Bone.LToeIK },
            { "894596da", Bone.REye }, { "89458ca850", Bone.RShoulderP }, { "89458ca8", Bone.RShoulder }, { "89459872", Bone.RArm },
            { "894598729d80", Bone.RArmTwist }, { "894598729d8082ea", Bone.RArmTwist }, { "894582d082b6", Bone.RElbow },
            { "89458ee89d80", Bone.RHandTwist }, { "89458ee89d8082ea", Bone.RHandTwist }, { "89458ee88ef1", Bone.RWrist },
            { "894590658e77824f", Bone.RThumb0}, { "894590658e7730", Bone.RThumb0 }, { "894590658e778250", Bone.RThumb1}, { "894590658e7731", Bone.RThumb1 }, { "894590658e778251", Bone.RThumb2}, { "894590658e7732", Bone.RThumb2 },
            { "8945906c8e778250", Bone.RIndex1}, { "8945906c8e778251", Bone.RIndex2}, { "8945906c8e778252", Bone.RIndex3},
            { "894592868e778250", Bone.RMiddle1}, { "894592868e778251", Bone.RMiddle2}, { "894592868e778252", Bone.RMiddle3},
            { "894596f28e778250", Bone.RRing1}, { "894596f28e778251", Bone.RRing2}, { "894596f28e778252", Bone.RRing3},
            { "89458fac8e778250", Bone.RLittle1}, { "89458fac8e778251", Bone.RLittle2}, { "89458fac8e778252", Bone.RLittle3},
            { "894591ab", Bone.RLeg }, { "894582d082b4", Bone.RKnee }, { "894591ab8ef1", Bone.RAnkle },
            { "894591ab494b9065", Bone.RLegIKParent }, { "894591ab8268826a9065", Bone.RLegIKParent },
            { "894591ab8268826a", Bone.RLegIK }, { "894591ab494b", Bone.RLegIK }, { "894582c282dc90e68268826a", Bone.RToeIK }, { "894582c282dc90e6494b", Bone.RToeIK }
        };

        /// <summary>
        /// Values are plain string labels rather than Bone members: five vowel labels, a blink for
        /// both eyes, and one for each side; the BlinkR key is the BlinkL key with two more bytes
        /// appended.
        /// </summary>
        public static readonly Dictionary<string, string> Morphs = new Dictionary<string, string>
        {
            { "82a0", "A" }, { "82a2", "I" }, { "82a4", "U" }, { "82a6", "E" }, { "82a8", "O" },
            { "82dc82ce82bd82ab", "Blink" },
            { "834583428393834e", "BlinkL" }, { "834583428393834e8945", "BlinkR" }
        };

        /// <summary>
        /// Each string equals the first of the two Bones keys that map to LLegIK or RLegIK, so
        /// lookups through these constants and through Bones agree.
        /// </summary>
        public static readonly string LeftLegIK = "8db691ab8268826a", RightLegIK = "894591ab8268826a";
    }
}
