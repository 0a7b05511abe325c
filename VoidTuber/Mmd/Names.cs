using System.Collections.Generic;

namespace VTuber.Mmd
{
    /// <summary>Bone and morph lookup tables; keys are hex strings of the encoded names</summary>
    public static class Names
    {
        /// <summary>
        /// Several keys map to one bone so both naming variants found in motion files resolve to
        /// it.
        /// </summary>
        public static readonly Dictionary<string, B> Bones = new Dictionary<string, B>
        {
            // BodyParts
            { "915382c482cc9065", B.ParentAll }, { "835a8393835e815b", B.Center }, { "834f838b815b8375", B.Groove }, { "8d98", B.Waist },
            { "8fe394bc9067", B.Upper }, { "8fe394bc906732", B.Upper2 }, { "8fe394bc90678251", B.Upper2 }, { "8fe394bc906733", B.Upper3 }, { "8fe394bc90678252", B.Upper3 },
            { "89ba94bc9067", B.Lower }, { "8ef1", B.Neck }, { "93aa", B.Head }, { "97bc96da", B.Eyes }, { "8db696da", B.LEye },
            { "8db68ca850", B.LShoulderP }, { "8db68ca8", B.LShoulder }, { "8db69872", B.LArm },
            { "8db698729d80", B.LArmTwist }, { "8db698729d8082ea", B.LArmTwist }, { "8db682d082b6", B.LElbow },
            { "8db68ee89d80", B.LHandTwist }, { "8db68ee89d8082ea", B.LHandTwist }, { "8db68ee88ef1", B.LWrist },
            { "8db690658e77824f", B.LThumb0}, { "8db690658e7730", B.LThumb0 }, { "8db690658e778250", B.LThumb1}, { "8db690658e7731", B.LThumb1 }, { "8db690658e778251", B.LThumb2}, { "8db690658e7732", B.LThumb2 },
            { "8db6906c8e778250", B.LIndex1}, { "8db6906c8e778251", B.LIndex2}, { "8db6906c8e778252", B.LIndex3},
            { "8db692868e778250", B.LMiddle1}, { "8db692868e778251", B.LMiddle2}, { "8db692868e778252", B.LMiddle3},
            { "8db696f28e778250", B.LRing1}, { "8db696f28e778251", B.LRing2}, { "8db696f28e778252", B.LRing3},
            { "8db68fac8e778250", B.LLittle1}, { "8db68fac8e778251", B.LLittle2}, { "8db68fac8e778252", B.LLittle3},
            { "8db691ab", B.LLeg }, { "8db682d082b4", B.LKnee }, { "8db691ab8ef1", B.LAnkle },
            { "8db691ab494b9065", B.LLegIKParent }, { "8db691ab8268826a9065", B.LLegIKParent },
            { "8db691ab8268826a", B.LLegIK }, { "8db691ab494b", B.LLegIK }, { "8db682c282dc90e68268826a", B.LToeIK }, { "8db682c282dc90e6494b", B.LToeIK },
            { "894596da", B.REye }, { "89458ca850", B.RShoulderP }, { "89458ca8", B.RShoulder }, { "89459872", B.RArm },
            { "894598729d80", B.RArmTwist }, { "894598729d8082ea", B.RArmTwist }, { "894582d082b6", B.RElbow },
            { "89458ee89d80", B.RHandTwist }, { "89458ee89d8082ea", B.RHandTwist }, { "89458ee88ef1", B.RWrist },
            { "894590658e77824f", B.RThumb0}, { "894590658e7730", B.RThumb0 }, { "894590658e778250", B.RThumb1}, { "894590658e7731", B.RThumb1 }, { "894590658e778251", B.RThumb2}, { "894590658e7732", B.RThumb2 },
            { "8945906c8e778250", B.RIndex1}, { "8945906c8e778251", B.RIndex2}, { "8945906c8e778252", B.RIndex3},
            { "894592868e778250", B.RMiddle1}, { "894592868e778251", B.RMiddle2}, { "894592868e778252", B.RMiddle3},
            { "894596f28e778250", B.RRing1}, { "894596f28e778251", B.RRing2}, { "894596f28e778252", B.RRing3},
            { "89458fac8e778250", B.RLittle1}, { "89458fac8e778251", B.RLittle2}, { "89458fac8e778252", B.RLittle3},
            { "894591ab", B.RLeg }, { "894582d082b4", B.RKnee }, { "894591ab8ef1", B.RAnkle },
            { "894591ab494b9065", B.RLegIKParent }, { "894591ab8268826a9065", B.RLegIKParent },
            { "894591ab8268826a", B.RLegIK }, { "894591ab494b", B.RLegIK }, { "894582c282dc90e68268826a", B.RToeIK }, { "894582c282dc90e6494b", B.RToeIK }
        };

        /// <summary>
        /// Keys are face morph names, values are the avatar-side expression names they drive.
        /// </summary>
        public static readonly Dictionary<string, string> Morphs = new Dictionary<string, string>
        {
            { "82a0", "A" }, { "82a2", "I" }, { "82a4", "U" }, { "82a6", "E" }, { "82a8", "O" },
            { "82dc82ce82bd82ab", "Blink" },
            { "834583428393834e", "BlinkL" }, { "834583428393834e8945", "BlinkR" }
        };

        /// <summary>
        /// These match the LLegIK and RLegIK keys in Bones, for callers that need the raw keys
        /// directly.
        /// </summary>
        public static readonly string LeftLegIK = "8db691ab8268826a", RightLegIK = "894591ab8268826a";
    }
}
