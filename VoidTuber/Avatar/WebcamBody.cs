using UnityEngine;
using VTuber.Tracking;

namespace VTuber.Avatar
{
    /// <summary>
    /// Drives the avatar's body and hands from the camera. The hand samples
    /// (TrackingHub.HandSample) go onto the humanoid finger muscles. The
    /// body-landmark arm vectors go onto the spine/chest and the upper/lower-arm bones.
    ///
    /// The avatar is a mirror reflection of the user: their right arm drives the
    /// avatar's left arm, with reflected geometry, so it looks as if someone were
    /// standing in front of the model and the model copied them.
    /// </summary>
    public class WebcamBody
    {
        /// <summary>
        /// Setting VTL_DEBUG_BODY to exactly "1" turns on the Bind dump and a status line at most
        /// every two seconds; any other value leaves logging off.
        /// </summary>
        private static readonly bool debug = System.Environment.GetEnvironmentVariable("VTL_DEBUG_BODY") == "1";
        //   muscle   = curl position = somewhere between the rest pose
        //              and the measured far pose
        //   spread   = finger abduction (Index.Spread / Little.Spread)
        //   joint    = muscle ÷ degree range
        //
        // Per finger per joint the pose is measured once at Bind: pose the bone and see
        // how far its direction swings under the far muscle value. Avatars don't share
        // a uniform span, so no universal axis and degree range will do.
        private static readonly string[] FingerNames = { "Thumb", "Index", "Middle", "Ring", "Little" };
        // Spread angle per finger (degrees) that reads as the neutral, unspread hand.
        private static readonly float[] NeutralSpread = { 35, 8, 0, -7, -16 };
        // Scale on the measured curl per finger joint, thumb first.
        private static readonly float[] JointGain = { 0.5f, 0.8f, 0.8f, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private float nextDebug;
        private class Arm
        {
            public Transform upper, lower, hand;
            public Transform indexProx, middleProx, outerProx;
            public Vector3 upperAxis, foreAxis;                 // bone's local direction toward its child
            public Vector3 handFwd, handSide;                    // hand's local axes: over the middle metacarpal, and across to the side
            public float armW, handW;
            public bool armInit, handInit;                       // first measurement snaps
            public Vector3 upperDir = Vector3.down, foreDir = Vector3.down; // world, model space
            public Vector3 fwd = Vector3.down, side = Vector3.forward;      // world, model space
            /// <summary>
            /// flex holds three joints per finger (index f*3+j) and spread one per finger; muscle,
            /// mRest, mFar and degFar hold four slots per finger (index f*4+j) in the order 1st
            /// joint, spread, 2nd joint, 3rd joint.
            /// </summary>
            public readonly float[] flex = new float[15], spread = new float[5];
            /// <summary>
            /// Holds -1 when Array.IndexOf finds no muscle of that name, and ApplyMuscles skips
            /// those slots.
            /// </summary>
            public readonly int[] muscle = new int[20];
            public readonly float[] mRest = new float[20], mFar = new float[20], degFar = new float[20];
        }
        private readonly Arm[] arms = { new Arm(), new Arm() };

        public bool mirror = true;
        public float torsoAmount = 0.8f;

        // Exposed so the avatar's spine tilt can be removed from the head/eye yaw.
        public Quaternion TorsoApplied { get; private set; } = Quaternion.identity;
        private Quaternion torsoS = Quaternion.identity;
        private const float FadeTime = 0.25f, Stale = 0.25f;
        private const float Follow = 28;

        private Transform root, spine, chest;
        private float torsoW; // torso follows the same visibility signal as the arms
        private bool bound;

        public void Bind(Animator anim, HumanPoseHandler handler)
        {
            bound = false;
            if (!anim || !anim.isHuman || handler == null) return;
            root = anim.transform;
            spine = anim.GetBoneTransform(HumanBodyBones.Spine);
            chest = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.UpperChest);

            for (int a = 0; a < 2; a++)
            {
                var arm = arms[a];
                bool left = (a == 0);
                arm.upper = anim.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
                arm.lower = anim.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                arm.hand = anim.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                arm.indexProx = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
                arm.middleProx = anim.GetBoneTransform(left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal);
                // The ring proximal stands in for a little finger the avatar doesn't rig.
                arm.outerProx = anim.GetBoneTransform(left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal)
                                ?? anim.GetBoneTransform(left ? HumanBodyBones.LeftRingProximal : HumanBodyBones.RightRingProximal);
                // With no middle proximal the index proximal is used, and if the outer finger is
                // missing too it stays null, so handFwd stays zero and the hand is never aimed.
                if (!arm.middleProx) arm.middleProx = arm.indexProx;
                // The middle finger can stand in for the outer edge only when it is its own bone;
                // if it had fallen back to the index, the side axis would have zero length.
                if (!arm.outerProx && arm.middleProx != arm.indexProx) arm.outerProx = arm.middleProx;
                if (arm.upper && arm.lower && arm.hand)
                {
                    arm.upperAxis = Local(arm.upper, arm.lower.position - arm.upper.position);
                    arm.foreAxis = Local(arm.lower, arm.hand.position - arm.lower.position);
                }
                // A palm's two axes: fingers run along its long axis, across its
                // knuckles along the other. Removing the long axis from the side one
                // leaves them perpendicular.
                arm.handFwd = arm.handSide = Vector3.zero;
                // handFwd left at zero tells ApplyBones to skip AimHand for this arm.
                if (arm.hand && arm.middleProx && arm.indexProx && arm.outerProx)
                {
                    arm.handFwd = Local(arm.hand, arm.middleProx.position - arm.hand.position);
                    arm.handSide = Local(arm.hand, arm.indexProx.position - arm.outerProx.position);
                    arm.handSide = (arm.handSide - Vector3.Project(arm.handSide, arm.handFwd)).normalized;
                }
                arm.armW = arm.handW = 0;
                arm.armInit = arm.handInit = false;
            }
            // Probing runs after the hand axes are set, because the spread's sign is read against
            // handSide.
            ProbeFingers(anim, handler);
            bound = true;
            if (debug)
                for (int a = 0; a < 2; a++)
                    Debug.Log($"[WebcamBody] {(a == 0 ? "L" : "R")} arm={(arms[a].upper ? "ok" : "-")} handAxes={arms[a].handFwd}/{arms[a].handSide} "
                        + "rest=[" + string.Join(",", System.Array.ConvertAll(arms[a].mRest, d => d.ToString("0.00"))) + "] "
                        + "deg=[" + string.Join(",", System.Array.ConvertAll(arms[a].degFar, d => d.ToString("0"))) + "]");
        }

        /// <summary>
        /// Turns a world-space vector into the bone's local frame and normalizes it, so the result
        /// stays valid under later rotations of that bone.
        /// </summary>
        private static Vector3 Local(Transform t, Vector3 world) => (Quaternion.Inverse(t.rotation) * world).normalized;

        private void ProbeFingers(Animator anim, HumanPoseHandler handler)
        {
            var names = HumanTrait.MuscleName;
            var original = new HumanPose();
            // This is the avatar's pose at bind time. The probe overwrites it, and the last lines
            // of this method put it back.
            handler.GetHumanPose(ref original);
            var rest = (float[])original.muscles.Clone();

            if (debug)
            {
                var sb = new System.Text.StringBuilder("[WebcamBody] rest finger muscles:");
                for (int i = 0; i < names.Length; i++)
                    if (names[i].Contains("Index") || names[i].Contains("Middle") || names[i].Contains("Thumb"))
                        sb.Append($" {names[i].Replace("Stretched", "S")}={rest[i]:0.00}");
                Debug.Log(sb.ToString());
            }

            for (int a = 0; a < 2; a++)
            {
                var arm = arms[a];
                string side = (a == 0 ? "Left " : "Right ");
                for (int fi = 0; fi < 5; fi++)
                {
                    string[] jointNames = { "1 Stretched", "Spread", "2 Stretched", "3 Stretched" };
                    var baseBones = a == 0
                        ? new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftMiddleProximal,
                                  HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftLittleProximal }
                        : new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightMiddleProximal,
                                  HumanBodyBones.RightRingProximal, HumanBodyBones.RightLittleProximal };
                    for (int j = 0; j < 4; j++)
                    {
                        int r = fi * 4 + j;
                        arm.muscle[r] = System.Array.IndexOf(names, side + FingerNames[fi] + " " + jointNames[j]);
                        arm.degFar[r] = 0;
                        arm.mRest[r] = rest[arm.muscle[r]];   // curl 0 = the avatar's own rest pose
                        // The far value is -1 for the curl joints and +1 for the spread.
                        arm.mFar[r] = j == 1 ? 1 : -1;
                        // The 1st joint and the spread both move the proximal bone, the 2nd and
                        // 3rd the bones after it. Directions are taken in hand space when the
                        // hand exists, so the probe is independent of the arm's pose.
                        Transform bone = anim.GetBoneTransform(baseBones[fi] + (j <= 1 ? 0 : j - 1));
                        // The local function captures bone and is only called after the null and
                        // child check below.
                        Vector3 Dir() { var t = bone.GetChild(0); return arm.hand ? Quaternion.Inverse(arm.hand.rotation) * (t.position - bone.position) : t.position - bone.position; }
                        // A missing bone or a bone with no child keeps degFar at 0, and that slot
                        // is never driven later.
                        if (!bone || bone.childCount == 0) continue;
                        // Every probe starts again from the rest pose, so a change made by an
                        // earlier probe cannot leak into this one.
                        System.Array.Copy(rest, original.muscles, rest.Length);
                        handler.SetHumanPose(ref original);
                        Vector3 on = Dir();
                        original.muscles[arm.muscle[r]] = arm.mFar[r];
                        handler.SetHumanPose(ref original);
                        Vector3 off = Dir();
                        float d = Vector3.Angle(on, off);
                        // The spread's sign says which way across the palm the finger swings
                        // as the muscle goes to its far value.
                        if (j == 1 && arm.handSide != Vector3.zero)
                            d *= Vector3.Dot(off.normalized - on.normalized, arm.handSide) >= 0 ? 1 : -1;
                        // A swing under 2 degrees counts as none; a zero degFar also guards the
                        // divisions in ApplyMuscles.
                        arm.degFar[r] = Mathf.Abs(d) < 2 ? 0 : d;
                    }
                }
            }
            System.Array.Copy(rest, original.muscles, rest.Length);
            handler.SetHumanPose(ref original);
        }

        /// <summary>
        /// 0 is left and 1 is right. When mirrored, the user's left drives the avatar's right.
        /// </summary>
        private int AvatarSide(int userSide) => mirror ? 1 - userSide : userSide;

        /// <summary>
        /// A reflection across the YZ plane only negates x; the hand axes mirror along with the arm
        /// directions.
        /// </summary>
        private Vector3 ToAvatar(Vector3 v) => mirror ? new Vector3(-v.x, v.y, v.z) : v;

        /// <summary>
        /// Gives frame-rate-independent smoothing: at 60 fps, 1 - e^(-28/60) ≈ 0.37 of the gap is
        /// closed each frame.
        /// </summary>
        private static float Ease(float dt) => 1 - Mathf.Exp(-Follow * dt);

        public void ApplyMuscles(float[] muscles, TrackingHub hub)
        {
            if (!bound || !hub) return;
            float dt = Time.deltaTime, now = Time.unscaledTime;

            if (debug && now > nextDebug)
            {
                nextDebug = now + 2f;
                Debug.Log($"[WebcamBody] hands user L w={hub.Hands[0].weight} age={now - hub.Hands[0].time:0.00} R w={hub.Hands[1].weight} age={now - hub.Hands[1].time:0.00}; "
                        + $"arms L w={hub.Arms[0].weight} R w={hub.Arms[1].weight}; avatar handW={arms[0].handW:0.00}/{arms[1].handW:0.00} armW={arms[0].armW:0.00}/{arms[1].armW:0.00}");
            }

            for (int us = 0; us < 2; us++)
            {
                var s = hub.Hands[us];
                var arm = arms[AvatarSide(us)];
                // A sample counts as fresh only while it is under 0.25 s old, so a frozen tracker
                // fades out instead of holding its pose.
                bool fresh = s.weight > 0 && now - s.time < Stale;
                // The weight moves at most dt/0.25 per frame, so it fades fully from 1 to 0 in a
                // quarter second.
                arm.handW = Mathf.MoveTowards(arm.handW, fresh ? s.weight : 0f, dt / FadeTime);
                if (fresh)
                {
                    // The first fresh sample after a dropout snaps (e=1) instead of easing in from
                    // stale values.
                    float e = arm.handInit ? Ease(dt) : 1;
                    for (int j = 0; j < 15; j++) arm.flex[j] = Mathf.Lerp(arm.flex[j], s.flex[j], e);
                    for (int f = 0; f < 5; f++) arm.spread[f] = Mathf.Lerp(arm.spread[f], s.spread[f], e);
                    arm.fwd = Vector3.Slerp(arm.fwd, ToAvatar(s.fwd), e);
                    arm.side = Vector3.Slerp(arm.side, ToAvatar(s.side), e);
                    arm.handInit = true;
                }
                if (arm.handW <= 0) { arm.handInit = false; continue; }

                for (int f = 0; f < 5; f++)
                {
                    // Rest muscle toward the far muscle by smoothed flex over the measured
                    // degree range, clamped 0..1 and blended in by how much the hand is
                    // actually being tracked. With no detection the fingers keep their pose.
                    for (int j = 0; j < 3; j++)
                    {
                        // flex joint j maps to muscle slot 0, 2 or 3, because slot 1 is the
                        // spread.
                        int r = f * 4 + (j == 0 ? 0 : j + 1);
                        if (arm.muscle[r] < 0 || arm.degFar[r] == 0) continue;
                        float deg = arm.flex[f * 3 + j] * JointGain[f * 3 + j];
                        // Example: with degFar -60 and flex 30, deg/degFar = -0.5, which clamps to
                        // 0 and leaves the rest pose. Only a measured swing with the same sign as
                        // degFar moves the finger.
                        float fit = Mathf.Lerp(arm.mRest[r], arm.mFar[r], Mathf.Clamp01(deg / arm.degFar[r]));
                        muscles[arm.muscle[r]] = Mathf.Lerp(muscles[arm.muscle[r]], fit, arm.handW);
                    }
                    int si = f * 4 + 1;
                    if (arm.muscle[si] < 0 || arm.degFar[si] == 0) continue;
                    // Spread is taken relative to the neutral hand; the thumb gets half.
                    float degree = (arm.spread[f] - NeutralSpread[f]) * (f == 0 ? 0.5f : 1);
                    // Linear in degrees and not clamped to the probe range, only to the muscle
                    // limits. Example: rest 0, far 1, degFar 20 and degree 10 gives 0.5.
                    float want = Mathf.Clamp(arm.mRest[si] + degree / arm.degFar[si] * (arm.mFar[si] - arm.mRest[si]), -1, 1);
                    muscles[arm.muscle[si]] = Mathf.Lerp(muscles[arm.muscle[si]], want, arm.handW);
                }
            }
        }

        public void ApplyBones(TrackingHub hub)
        {
            TorsoApplied = Quaternion.identity;
            if (!bound || !hub) return;
            float dt = Time.deltaTime, now = Time.unscaledTime;
            var rootRot = root.rotation;

            // --- torso: yaw and roll read from the same body landmarks the arms use.
            // Applied along the spine and chest after the animator's pose, split
            // 40/60 between them when both bones exist.
            bool seen = now - hub.TorsoTime < Stale;
            // torsoW fades over the same 0.25 s as the arms, but it has no confidence weight; it
            // goes to 1 whenever the torso is seen.
            torsoW = Mathf.MoveTowards(torsoW, seen ? 1 : 0, dt / FadeTime);
            if (seen)
            {
                float yaw = hub.TorsoYaw * torsoAmount;
                float roll = hub.TorsoRoll * torsoAmount;
                var target = mirror ? Quaternion.Euler(0, -yaw, -roll) : Quaternion.Euler(0, yaw, roll);
                // Eases at half the arm rate, which makes the torso steadier than the limbs.
                torsoS = Quaternion.Slerp(torsoS, target, Ease(dt) * 0.5f);
            }
            if (torsoW > 0f && (spine != null || chest != null))
            {
                var full = Quaternion.Slerp(Quaternion.identity, torsoS, torsoW);
                bool split = chest != null && spine != null;
                var spineNow = Quaternion.Slerp(Quaternion.identity, full, split ? 0.4f : 1);
                var chestNow = Quaternion.Slerp(Quaternion.identity, full, split ? 0.6f : 1);
                if (spine != null)
                    spine.rotation = rootRot * spineNow * Quaternion.Inverse(rootRot) * spine.rotation;
                if (chest != null)
                    chest.rotation = rootRot * chestNow * Quaternion.Inverse(rootRot) * chest.rotation;
                // Reports the offset that was actually applied, identity when none was, so head
                // and eye yaw can remove it.
                TorsoApplied = full;
            }

            for (int us = 0; us < 2; us++)
            {
                var arm = arms[AvatarSide(us)];
                if (!arm.upper || !arm.lower || !arm.hand) continue;

                var s = hub.Arms[us];
                bool fresh = s.weight > 0 && now - s.time < Stale;
                arm.armW = Mathf.MoveTowards(arm.armW, fresh ? s.weight : 0f, dt / FadeTime);
                if (fresh)
                {
                    float e = arm.armInit ? Ease(dt) : 1;
                    arm.upperDir = Vector3.Slerp(arm.upperDir, ToAvatar(s.upper), e);
                    arm.foreDir = Vector3.Slerp(arm.foreDir, ToAvatar(s.fore), e);
                    arm.armInit = true;
                }
                // armInit is cleared only after the weight fully fades, so a brief dropout eases
                // back instead of snapping.
                if (arm.armW > 0f) AimArm(arm, rootRot);
                else arm.armInit = false;

                // The hand is weighted by both signals, because its target orientation only makes
                // sense with the arm aimed.
                if (arm.handW > 0f && arm.armW > 0f && arm.handFwd != Vector3.zero)
                    AimHand(arm, rootRot, arm.handW * arm.armW);
            }
        }

        // Shoulder first, then a twist of the upper arm about its own axis so the
        // elbow bends in the wanted plane, then the elbow.
        private void AimArm(Arm a, Quaternion rootRot)
        {
            Vector3 want = rootRot * a.upperDir.normalized;
            Vector3 foreWant = rootRot * a.foreDir.normalized;

            var dir = a.upper.rotation * a.upperAxis;
            // a.upper's rotation changes here, so dir is read again below before the twist.
            a.upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(dir, want), a.armW) * a.upper.rotation;

            dir = a.upper.rotation * a.upperAxis;
            var bend = a.lower.rotation * a.foreAxis;
            var bendPlane = Vector3.ProjectOnPlane(bend, dir);
            var wantPlane = Vector3.ProjectOnPlane(foreWant, dir);
            // Below about 0.25 of a unit length in either projection the elbow plane is poorly
            // defined (straight arm, or a target along the upper arm), so the twist fades out
            // instead of spinning.
            float strength = Mathf.Clamp01(wantPlane.magnitude * 4) * Mathf.Clamp01(bendPlane.magnitude * 4);
            if (strength > 0)
            {
                float err = Vector3.SignedAngle(bendPlane, wantPlane, dir);
                a.upper.rotation = Quaternion.AngleAxis(err * strength * a.armW, dir) * a.upper.rotation;
            }
            // bend is read again because the twist above moved the forearm.
            bend = a.lower.rotation * a.foreAxis;
            a.lower.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(bend, foreWant), a.armW) * a.lower.rotation;
        }

        // Whole-hand posture applied on top of the current pose, not instead of it.
        private void AimHand(Arm a, Quaternion rootRot, float w)
        {
            Vector3 wantF = (rootRot * a.fwd.normalized), wantS = (rootRot * a.side.normalized);
            Vector3 haveF = a.hand.rotation * a.handFwd, haveS = a.hand.rotation * a.handSide;
            Vector3 wantZ = Vector3.Cross(wantF, wantS), haveZ = Vector3.Cross(haveF, haveS);
            // Parallel axes give no frame; in that case the hand is left unchanged for this frame.
            if (wantZ.sqrMagnitude < 1e-6f || haveZ.sqrMagnitude < 1e-6f) return;
            var delta = Quaternion.LookRotation(wantF, wantZ) * Quaternion.Inverse(Quaternion.LookRotation(haveF, haveZ));
            delta = Quaternion.Slerp(Quaternion.identity, delta, w);
            // Half of the twist about the forearm axis goes through the forearm;
            // the hand still ends at the full target orientation.
            Vector3 fwdAxis = a.lower.rotation * a.foreAxis;
            Swing(delta, fwdAxis, out _, out var foreTwist);
            var foreDelta = Quaternion.Slerp(Quaternion.identity, foreTwist, 0.5f);
            // Kept from before the forearm moves. Since the hand is its child, delta*handRot still
            // lands the hand on the full target.
            var handRot = a.hand.rotation;
            a.lower.rotation = foreDelta * a.lower.rotation;
            a.hand.rotation = delta * handRot;
        }

        // Swing-twist: twist is the rotation's component about an axis.
        private static void Swing(Quaternion q, Vector3 axis, out Quaternion swing, out Quaternion twist)
        {
            axis = axis.normalized;
            // Projects the quaternion's vector part onto the axis and keeps w.
            var proj = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis) * axis;
            twist = new Quaternion(proj.x, proj.y, proj.z, q.w);
            float mag = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            // A pure 180° swing leaves a near-zero twist, which is treated as no twist.
            twist = mag < 1e-6f ? Quaternion.identity : new Quaternion(twist.x / mag, twist.y / mag, twist.z / mag, twist.w / mag);
            swing = q * Quaternion.Inverse(twist);
        }
    }
}
