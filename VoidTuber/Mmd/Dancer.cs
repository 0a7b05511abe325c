/*
 * Poses a Unity humanoid from a VMD motion by writing world rotations directly onto the skeleton
 * in LateUpdate. Setup must run first: it captures each bone's rest rotation relative to the root,
 * derives a scale from leg length, and computes the arm offsets, mesh pivot and sink. It also
 * chooses FK or IK for each leg. Each Apply samples the MMD bones at frame, converts them to
 * Unity's axes and chains rotations from the root out through torso, arms, fingers and legs. An
 * exception while posing clears vmd, which ends posing.
 */
using System;
using UnityEngine;

namespace VTuber.Mmd
{
    /// <summary>
    /// The low order value makes this LateUpdate run before scripts left at the default order of
    /// zero.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class Dancer : MonoBehaviour
    {
        /// <summary>
        /// Scale is rest leg length divided by this, so a 0.8 leg gives about 0.084.
        /// </summary>
        const float MMD_LEG = 9.5f;
        const float MMD_UNIT = 0.08f;

        public Vmd vmd;
        public float frame;
        Transform root;
        Vector3 restHips, restAnkleL, restAnkleR, restToeL, restToeR;
        float scale;
        /// <summary>
        /// Added to the ParentAll position in Pose; Setup and CenterOnSpot each overwrite it.
        /// </summary>
        public Vector3 shift;
        /// <summary>
        /// True when the motion has a leg FK track but no leg IK track, which forces FK on that
        /// side even if LegIKOn reports IK enabled.
        /// </summary>
        bool fkL, fkR;
        float restHeadY;

        // MMD is left-handed: mirror X and Z
        static Vector3 CP(Vector3 p) { return new Vector3(-p.x, p.y, -p.z); }
        /// <summary>
        /// CQ negates the same two components as CP, so CQ(r) applied to CP(v) equals CP of r
        /// applied to v, and converted rotations stay consistent with converted positions.
        /// </summary>
        static Quaternion CQ(Quaternion q) { return new Quaternion(-q.x, q.y, -q.z, q.w); }
        /// <summary>
        /// Returns false without a humanoid Animator or without hips, left upper leg or left foot;
        /// vmd is assigned before those checks.
        /// </summary>
        public bool Setup(Vmd motion)
        {
            vmd = motion;
            root = transform;
            var anim = GetComponentInChildren<Animator>();
            if (anim == null || !anim.isHuman) return false;

            // Capture rest pose (all bones, relative to the root)
            var inv = Quaternion.Inverse(root.rotation);
            // Absent bones stay null, and Set later skips them.
            for (int i = 0; i < 55; i++)
            {
                bone[i] = anim.GetBoneTransform((HumanBodyBones)i);
                if (bone[i] == null) continue;
                // Stored relative to the root's rotation, so Set can put root.rotation back in
                // front.
                restWorld[i] = inv * bone[i].rotation;
                restLocal[i] = bone[i].localRotation;
            }

            // Model scale from leg length relative to an MMD leg
            if (B(HumanBodyBones.Hips) == null || B(HumanBodyBones.LeftUpperLeg) == null || B(HumanBodyBones.LeftFoot) == null) return false;
            Vector3 L(HumanBodyBones h) { return root.InverseTransformPoint(B(h).position); }
            restHips = L(HumanBodyBones.Hips);
            // Without a head bone the height falls back to 1.9 times the hip height, so hips at
            // 0.9 give 1.71.
            restHeadY = B(HumanBodyBones.Head) ? L(HumanBodyBones.Head).y : restHips.y * 1.9f;
            restAnkleL = L(HumanBodyBones.LeftFoot);
            restAnkleR = L(HumanBodyBones.RightFoot);
            float leg = Vector3.Distance(L(HumanBodyBones.LeftUpperLeg), L(HumanBodyBones.LeftLowerLeg))
                      + Vector3.Distance(L(HumanBodyBones.LeftLowerLeg), L(HumanBodyBones.LeftFoot));
            // A missing toe is placed a quarter leg forward and 70% of the ankle height down; an
            // ankle y of 0.1 and a leg of 0.8 give the offset (0, -0.07, 0.2).
            restToeL = B(HumanBodyBones.LeftToes) ? L(HumanBodyBones.LeftToes) : restAnkleL + new Vector3(0, -restAnkleL.y * 0.7f, leg * 0.25f);
            restToeR = B(HumanBodyBones.RightToes) ? L(HumanBodyBones.RightToes) : restAnkleR + new Vector3(0, -restAnkleR.y * 0.7f, leg * 0.25f);
            // The clamp keeps scale within 0.01 to 0.2, so legs shorter than 0.095 or longer than
            // 1.9 get the bound.
            scale = Mathf.Clamp(leg / MMD_LEG, 0.01f, 0.2f);

            // Root shift from the motion's mean standing spot
            shift = CP(vmd.MeanSpot()) * (MMD_UNIT / root.lossyScale.y - scale);

            // Arm offsets: rotate the rest arms onto the A-pose angle
            aoffL = ArmOffset(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, -1f);
            aoffR = ArmOffset(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, 1f);
            // The forearm offsets use the lower-arm-to-hand direction.
            foreL = ArmOffset(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, -1f);
            foreR = ArmOffset(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 1f);
            // The mesh pivot is the root's child that holds the skeleton (its rest localPosition
            // is zero; the root's own x/z come from AvatarFactory.Recentre). Sink is how far the
            // rest toes stand above the floor, where an MMD model's toe IK rests.
            for (meshPivot = B(HumanBodyBones.Hips); meshPivot.parent != null && meshPivot.parent != root; meshPivot = meshPivot.parent) { }
            restPivot = meshPivot.localPosition;
            // Takes the lower rest toe height, floored at zero: toes at 0.03 and 0.05 give 0.03.
            sink = Mathf.Max(0f, Mathf.Min(restToeL.y, restToeR.y));
            fkL = !vmd.Has(Mmd.Bone.LLegIK) && vmd.Has(Mmd.Bone.LLeg);
            fkR = !vmd.Has(Mmd.Bone.RLegIK) && vmd.Has(Mmd.Bone.RLeg);
            return true;
        }
        Transform B(HumanBodyBones h) { return bone[(int)h]; }

        /// <summary>Centers the motion's mean standing spot on the root</summary>
        public void CenterOnSpot() { shift = -CP(vmd.MeanSpot()) * scale; }
        public float Scale { get { return scale; } }
        public Vector3 Shift { get { return shift; } }
        public float HeadHeight { get { return restHeadY; } }
        public Transform MeshPivot { get { return meshPivot; } }
        /// <summary>
        /// Posing never reads sink or moves meshPivot; only OnDestroy touches the pivot.
        /// </summary>
        public float Sink { get { return sink; } }
        Transform meshPivot;
        Vector3 restPivot;
        float sink;

        // The pivot goes back to rest when the dance ends.
        void OnDestroy() { if (meshPivot) meshPivot.localPosition = restPivot; }

        /// <summary>
        /// Returns the root-space rotation that turns the rest bone direction onto one armAngle
        /// below horizontal, out along side on X; at 37 degrees the left target is about (-0.80,
        /// -0.60, 0). Set applies it between the MMD rotation and the rest rotation, so an identity
        /// MMD arm rotation leaves the arm at that angle. Missing bones give identity.
        /// </summary>
        Quaternion ArmOffset(HumanBodyBones upper, HumanBodyBones lower, float side)
        {
            if (B(upper) == null || B(lower) == null) return Quaternion.identity;
            Vector3 d = root.InverseTransformDirection(B(lower).position - B(upper).position).normalized;
            float a = armAngle * Mathf.Deg2Rad;
            return Quaternion.FromToRotation(d, new Vector3(side * Mathf.Cos(a), -Mathf.Sin(a), 0));
        }

        Quaternion Q(Bone b) { Quaternion r; Vector3 t; vmd.Sample(b, frame, out t, out r); return CQ(r); }
        Vector3 P(Bone b) { Quaternion r; Vector3 t; vmd.Sample(b, frame, out t, out r); return CP(t) * scale; }

        void Set(HumanBodyBones h, Quaternion d)
        {
            var t = B(h);
            // Here d is a root-relative rotation, and an identity d restores the captured rest
            // world rotation.
            if (t != null) t.rotation = root.rotation * d * restWorld[(int)h];
        }

        void LateUpdate() { Apply(); }

        /// <summary>Also callable externally: call this manually between Animator.Update and rendering</summary>
        public void Apply()
        {
            if (vmd == null) return;
            // Bone motion may be empty/malformed: stop applying it on failure
            try { Pose(); }
            catch (Exception e) { Debug.LogWarning("[MMD] " + e); vmd = null; }
        }

        void Pose()
        {
            Quaternion all = Q(Mmd.Bone.ParentAll), ctr = Q(Mmd.Bone.Center), gr = Q(Mmd.Bone.Groove), wa = Q(Mmd.Bone.Waist);
            Vector3 allP = P(Mmd.Bone.ParentAll) + shift;
            // The Waist translation is turned by Groove and added to the Groove translation; that
            // sum is turned by Center and added to the rest hips and the Center translation; the
            // result is turned by ParentAll and offset by its position.
            Vector3 hips = allP + all * (restHips + P(Mmd.Bone.Center) + ctr * (P(Mmd.Bone.Groove) + gr * P(Mmd.Bone.Waist)));
            B(HumanBodyBones.Hips).position = root.TransformPoint(hips);

            Quaternion body = all * ctr * gr * wa, lower = body * Q(Mmd.Bone.Lower), upper = body * Q(Mmd.Bone.Upper),
                       k1 = upper * Q(Mmd.Bone.Upper2), k2 = k1 * Q(Mmd.Bone.Upper3), nk = k2 * Q(Mmd.Bone.Neck), hd = nk * Q(Mmd.Bone.Head), ey = hd * Q(Mmd.Bone.Eyes);
            // Set writes world rotations, so the order runs from parent to child; setting a parent
            // afterwards would swing children that are already placed.
            Set(HumanBodyBones.Hips, lower); Set(HumanBodyBones.Spine, upper); Set(HumanBodyBones.Chest, k1); Set(HumanBodyBones.UpperChest, k2);
            Set(HumanBodyBones.Neck, nk); Set(HumanBodyBones.Head, hd); Set(HumanBodyBones.LeftEye, ey * Q(Mmd.Bone.LEye)); Set(HumanBodyBones.RightEye, ey * Q(Mmd.Bone.REye));

            Arm(k2, true); Arm(k2, false);

            // Legs follow the lower body without the waist rotation
            Quaternion legBase = lower * Quaternion.Inverse(wa);
            bool ikL, ikR; vmd.LegIKOn(frame, out ikL, out ikR);
            // IK runs only when the frame enables it and that side is not forced to FK.
            Leg(true, legBase, all, allP, ikL && !fkL);
            Leg(false, legBase, all, allP, ikR && !fkR);
        }

        /// <summary>
        /// ArmOffset reads this only during Setup, so a later change needs another Setup to take
        /// effect.
        /// </summary>
        public float armAngle = 37f;  // A-pose arm angle (deg)
        readonly Transform[] bone = new Transform[55];
        readonly Quaternion[] restWorld = new Quaternion[55], restLocal = new Quaternion[55];
        Quaternion aoffL = Quaternion.identity, aoffR = Quaternion.identity, foreL = Quaternion.identity, foreR = Quaternion.identity;

        // Per-side bone ids, resolved by name with an "L"/"R" prefix
        class Side
        {
            public Bone ShoulderP, Shoulder, Arm, ArmTwist, Elbow, HandTwist, Wrist;
            public Bone Thumb0, Thumb1, Thumb2, Index1, Index2, Index3, Middle1, Middle2, Middle3;
            public Bone Ring1, Ring2, Ring3, Little1, Little2, Little3;
            public Bone Leg, Knee, Ankle, LegIKParent, LegIK, ToeIK;
            /// <summary>
            /// Fills every public instance field, so each field name with the prefix must name a
            /// Bone member; Thumb0 with "L" becomes LThumb0, and a name that doesn't match makes
            /// Enum.Parse throw when Side first initializes.
            /// </summary>
            static Side Make(string p)
            {
                var s = new Side();
                foreach (var f in typeof(Side).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    f.SetValue(s, (Bone)Enum.Parse(typeof(Bone), p + f.Name));
                return s;
            }
            public static readonly Side L = Make("L"), R = Make("R");
        }

        void Arm(Quaternion parent, bool left)
        {
            var s = left ? Side.L : Side.R;
            var aoff = left ? aoffL : aoffR;
            var fore = left ? foreL : foreR;
            Quaternion bp = Q(s.ShoulderP);
            // ShoulderP is folded into the shoulder and then removed for the upper arm, so with an
            // identity Shoulder sample the upper rotation is parent * Arm.
            Quaternion shoulder = parent * bp * Q(s.Shoulder);
            Set(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, shoulder);
            Quaternion upper = shoulder * Quaternion.Inverse(bp) * Q(s.Arm);
            Quaternion lower = upper * Q(s.ArmTwist) * Q(s.Elbow);
            Quaternion hand = lower * Q(s.HandTwist) * Q(s.Wrist);
            // The upper arm takes the A-pose offset, while the forearm, hand and fingers take the
            // forearm offset.
            Set(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, upper * aoff);
            Set(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, lower * fore);
            Set(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, hand * fore);
            Finger(hand, fore, left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal, s.Thumb0, s.Thumb1, s.Thumb2);
            Finger(hand, fore, left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal, s.Index1, s.Index2, s.Index3);
            Finger(hand, fore, left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal, s.Middle1, s.Middle2, s.Middle3);
            Finger(hand, fore, left ? HumanBodyBones.LeftRingProximal : HumanBodyBones.RightRingProximal, s.Ring1, s.Ring2, s.Ring3);
            Finger(hand, fore, left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal, s.Little1, s.Little2, s.Little3);
        }

        /// <summary>
        /// Relies on Unity listing each finger's proximal, intermediate and distal bones
        /// consecutively.
        /// </summary>
        void Finger(Quaternion wrist, Quaternion aoff, HumanBodyBones proximal, Bone j1, Bone j2, Bone j3)
        {
            Quaternion a = wrist * Q(j1), b = a * Q(j2), c = b * Q(j3);
            Set(proximal, a * aoff);
            Set(proximal + 1, b * aoff);
            Set(proximal + 2, c * aoff);
        }

        void Leg(bool left, Quaternion legBase, Quaternion rp, Vector3 tp, bool ik)
        {
            var s = left ? Side.L : Side.R;
            HumanBodyBones Ul = left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg;
            HumanBodyBones Ll = left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg;
            HumanBodyBones Ft = left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot;
            Transform ut = B(Ul), lt = B(Ll), ft = B(Ft);
            if (ut == null || lt == null || ft == null) return;

            if (!ik)
            {
                Quaternion upper = legBase * Q(s.Leg), lower = upper * Q(s.Knee);
                Set(Ul, upper); Set(Ll, lower); Set(Ft, lower * Q(s.Ankle));
                return;
            }

            // Two-bone IK to the ankle target, then aim the foot at the toe target
            Vector3 ra0 = left ? restAnkleL : restAnkleR, to0 = left ? restToeL : restToeR;
            Vector3 ra0f = new Vector3(ra0.x, 0, ra0.z);  // Rest ankle projected onto the floor
            Quaternion parent = Q(s.LegIKParent), tip = Q(s.LegIK);
            // With every sample at zero or identity, target is tp + ra0, because the floor point
            // and the ankle's height above it add back up to the rest ankle.
            Vector3 target = tp + rp * (ra0f + P(s.LegIKParent) + parent * (ra0 - ra0f + P(s.LegIK)));
            Quaternion footRot = rp * parent * tip;

            Set(Ul, legBase);
            lt.localRotation = restLocal[(int)Ll];  // As a base for IK, recover knee to its rest pose (avoid drift)
            Vector3 ta = root.TransformPoint(target);
            // The knee bends toward the sum of the pelvis and foot forward directions, in world
            // space.
            Vector3 pole = root.rotation * (legBase * Vector3.forward + footRot * Vector3.forward);
            TwoBone(ut, lt, ft, ta, pole);
            Set(Ft, footRot);

            // The toe target is the ankle target plus the rest ankle-to-toe offset turned by
            // footRot, moved by the ToeIK translation.
            Vector3 toeT = root.TransformPoint(target + footRot * (to0 - ra0 + P(s.ToeIK)));
            Vector3 from = ft.position + root.rotation * (footRot * (to0 - ra0));
            // Turns the foot so its rest toe offset points at the toe target; with a zero ToeIK
            // sample and the ankle on target, the turn is identity.
            ft.rotation = Quaternion.FromToRotation(from - ft.position, toeT - ft.position) * ft.rotation;
        }

        /// <summary>
        /// Finds the knee with the law of cosines and uses the pole to pick the bend plane; only
        /// rotations change.
        /// </summary>
        static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 pole)
        {
            float l1 = Vector3.Distance(a.position, b.position), l2 = Vector3.Distance(b.position, c.position);
            Vector3 dt = target - a.position;
            // The clamp avoids division by zero and keeps the chain just short of full extension.
            float d = Mathf.Clamp(dt.magnitude, 0.0001f, (l1 + l2) * 0.9999f);
            Vector3 dir = dt.normalized;
            // This is the angle at the hip: l1 = l2 = 0.4 and d = 0.4 give (0.16 + 0.16 - 0.16) /
            // 0.32 = 0.5, which is 60 degrees.
            float cosA = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2 * l1 * d), -1f, 1f);
            // If the pole is parallel to dir, pd normalizes to zero and the knee lies on the line
            // to the target.
            Vector3 pd = Vector3.ProjectOnPlane(pole, dir).normalized;
            Vector3 knee = a.position + dir * (l1 * cosA) + pd * (l1 * Mathf.Sqrt(1 - cosA * cosA));
            a.rotation = Quaternion.FromToRotation(b.position - a.position, knee - a.position) * a.rotation;
            b.rotation = Quaternion.FromToRotation(c.position - b.position, target - b.position) * b.rotation;
        }
    }
}
