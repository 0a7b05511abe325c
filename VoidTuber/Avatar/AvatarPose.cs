using System.Collections.Generic;
using UnityEngine;
using VTuber.Tracking;

namespace VTuber.Avatar
{
    /// <summary>Drives the humanoid pose every frame (LateUpdate): a resting upper-body
    /// pose with a gentle breathing sway, webcam body tracking, and bone rotations from
    /// the tracking hub. Does nothing in `externalMotion` or `dancing`. The human pose
    /// is read once at Bind and rebuilt from it every frame.</summary>
    [DefaultExecutionOrder(100)]
    public class AvatarPose : MonoBehaviour
    {
        public Animator animator;

        /// <summary>
        /// Muscle values run from -1 to 1 in the humanoid muscle space; the defaults hold the arms
        /// lowered and slightly forward.
        /// </summary>
        [Range(-1, 1)] public float armsDown = -0.55f;
        [Range(-1, 1)] public float armsForward = 0.2f;
        [Range(0, 1)] public float elbowBend = 0.25f;
        public float breathe = 1f;

        /// <summary>Webcam body tracking, bound with the pose handler and applied every
        /// frame.</summary>
        public readonly WebcamBody webcamBody = new WebcamBody();

        /// <summary>Motion is driven from outside: don't write anything.</summary>
        public bool externalMotion;

        /// <summary>A clip is playing: the pose is the clip's — don't write anything.</summary>
        public bool dancing;

        HumanPoseHandler handler;
        HumanPose pose;
        int[] armDownUp, armFrontBack, forearmStretch, chestFrontBack, spineFrontBack, spineTwist;
        Vector3 bodyPos0;
        Quaternion bodyRot0;
        float[] restMuscles;                 // pose at Bind — the resting pose
        /// <summary>
        /// Indexed like HumanTrait.MuscleName; true entries are restored from restMuscles every
        /// frame instead of being reset to zero.
        /// </summary>
        bool[] keepRest;                     // muscles we never overwrite (legs)
        readonly List<(Transform bone, Quaternion rot, Vector3 pos)> rest = new List<(Transform, Quaternion, Vector3)>();

        /// <summary>Puts every human bone back to its captured rest rotation and position.</summary>
        public void GoToRest()
        {
            foreach (var (bone, rot, pos) in rest)
            {
                // A bone destroyed since capture is skipped rather than throwing.
                if (!bone) continue;
                bone.localRotation = rot;
                bone.localPosition = pos;
            }
        }

        /// <summary>Captures the rest pose of every human bone: the rotation stored in the
        /// avatar's skeleton description, except for the hips, legs, feet and toes, which
        /// keep their current local rotation (as does any bone the skeleton doesn't list).
        /// Positions are the bones' current local positions.</summary>
        void CaptureRest(Animator anim)
        {
            rest.Clear();
            var skeleton = anim.avatar.humanDescription.skeleton;
            var skeletonRot = new Dictionary<string, Quaternion>();
            if (skeleton != null)
                foreach (var sb in skeleton) skeletonRot[sb.name] = sb.rotation;
            for (int m = 0; m < (int)HumanBodyBones.LastBone; m++)
            {
                var bone = (HumanBodyBones)m;
                var t = anim.GetBoneTransform(bone);
                if (!t) continue;
                bool keep = bone == HumanBodyBones.Hips
                          || (bone >= HumanBodyBones.LeftUpperLeg && bone <= HumanBodyBones.RightFoot)
                          || bone == HumanBodyBones.LeftToes || bone == HumanBodyBones.RightToes;
                // Bones matched by name: a human bone whose transform name isn't in the skeleton
                // falls back to its current local rotation.
                rest.Add((t, !keep && skeletonRot.TryGetValue(t.name, out var rot) ? rot : t.localRotation, t.localPosition));
            }
        }

        public void Bind(Animator anim)
        {
            animator = anim;
            // Any previous handler is disposed before rebinding, and stays null when the new
            // animator can't be driven, which makes LateUpdate do nothing.
            handler?.Dispose();
            handler = null;
            if (!anim || !anim.isHuman || !anim.avatar) return;

            CaptureRest(anim);

            handler = new HumanPoseHandler(anim.avatar, anim.transform);
            // The pose read here, with the model as loaded, becomes the resting body position,
            // rotation and leg muscles.
            handler.GetHumanPose(ref pose);
            bodyPos0 = pose.bodyPosition;
            bodyRot0 = pose.bodyRotation;
            restMuscles = (float[])pose.muscles.Clone();
            var names = HumanTrait.MuscleName;
            keepRest = new bool[names.Length];
            for (int i = 0; i < names.Length; i++)
                keepRest[i] = names[i].Contains("Leg") || names[i].Contains("Foot") || names[i].Contains("Toes");

            armDownUp = Muscles("Left Arm Down-Up", "Right Arm Down-Up");
            armFrontBack = Muscles("Left Arm Front-Back", "Right Arm Front-Back");
            forearmStretch = Muscles("Left Forearm Stretch", "Right Forearm Stretch");
            chestFrontBack = Muscles("Chest Front-Back");
            spineFrontBack = Muscles("Spine Front-Back");
            spineTwist = Muscles("Spine Twist Left-Right");

            webcamBody.Bind(anim, handler);
            // Read the pose again once the webcam body is bound.
            handler.GetHumanPose(ref pose);
        }

        static int[] Muscles(params string[] names)
        {
            var all = HumanTrait.MuscleName;
            int[] idx = new int[names.Length];
            // A name not found gives -1, which Set skips, so a missing muscle is ignored silently.
            for (int i = 0; i < names.Length; i++) idx[i] = System.Array.IndexOf(all, names[i]);
            return idx;
        }

        void Set(int[] idx, float v) { foreach (var i in idx) if (i >= 0) pose.muscles[i] = v; }

        void LateUpdate()
        {
            // Skipping the frame leaves whatever pose the outside driver or the clip wrote.
            if (handler == null || externalMotion || dancing) return;
            TrackingHub hub = TrackingHub.Instance;

            // Start from the rest pose every frame: leg muscles keep their values from
            // Bind, every other muscle starts at zero and is set below.
            for (int i = 0; i < pose.muscles.Length; i++)
                pose.muscles[i] = keepRest[i] ? restMuscles[i] : 0f;   // reset; set tracked below
            float t = Time.time;
            Set(armDownUp, armsDown);
            Set(armFrontBack, armsForward);
            // elbowBend 0 gives a stretch of 1 (straight arm); the default 0.25 gives 0.5; 1 gives
            // -1.
            Set(forearmStretch, 1f - elbowBend * 2f);

            // Roughly a 4.5 second breathing cycle with a peak of ±0.04 muscle; breathe 0 stills
            // it.
            float sway = Mathf.Sin(t * 1.4f) * 0.04f * breathe;   // gentle breathing
            Set(chestFrontBack, sway);
            Set(spineFrontBack, sway * 0.5f);
            Set(spineTwist, Mathf.Sin(t * 0.37f) * 0.03f * breathe);

            // The body stays where it was at Bind, with a slight breathing bob.
            pose.bodyPosition = bodyPos0 + Vector3.up * (Mathf.Sin(t * 1.4f) * 0.002f * breathe);
            pose.bodyRotation = bodyRot0;
            // Webcam muscles are written after the resting pose so they override it, and before
            // SetHumanPose so they take effect this frame.
            webcamBody.ApplyMuscles(pose.muscles, hub);

            handler.SetHumanPose(ref pose);
            // Bone writes come after SetHumanPose, which would otherwise overwrite them.
            webcamBody.ApplyBones(hub);

            // Bone rotations from the tracking hub, only while it has sent bones within
            // the last second. The hips are left alone.
            if (hub && Time.unscaledTime - hub.BonesLastSeen < 1f)
                foreach (var b in hub.Bones)
                {
                    // Hub rotations are applied last and win over both the pose and the webcam
                    // bones; the hips stay with the pose-driven body.
                    if (b.Key == HumanBodyBones.Hips) continue;
                    var bone = animator.GetBoneTransform(b.Key);
                    if (bone) bone.localRotation = b.Value;
                }
        }
        void OnDestroy() => handler?.Dispose();
    }
}
