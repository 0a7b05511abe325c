// Everything a prop needs to know about the avatar it hits: its head, its visible "up",
// its size, and the rest orientation of every bone (`restRot`).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Props
{
    public class PropRig : MonoBehaviour
    {
        public PropManager manager;
        public Animator anim;
        public bool remote;
        public Transform head, neck;
        public HeadReaction reaction;
        public HeadpatHand pat;

        /// <summary>
        /// Keyed by bone; rotations are relative to the avatar root at creation.
        /// </summary>
        public readonly Dictionary<Transform, Quaternion> restRot = new Dictionary<Transform, Quaternion>();
        public Vector3 headUpLocal = Vector3.up;
        float baseHeight = 1.5f, baseHeadTop = 0.2f;

        // Distances follow the size the avatar CURRENTLY has relative to its size at creation.
        public float height => baseHeight * Scale;
        public float headTop => baseHeadTop * Scale;
        /// <summary>
        /// 1 at creation; an avatar later scaled to twice its size gives 2, and every distance
        /// doubles.
        /// </summary>
        public float Scale => anim ? Mathf.Abs(anim.transform.lossyScale.y) / createScale : 1;
        float createScale = 1;
        public Vector3 HeadUp => head ? head.rotation * headUpLocal : Vector3.up;

        public static PropRig Create(PropManager m, Animator anim, bool remote)
        {
            var rig = anim.gameObject.AddComponent<PropRig>();
            rig.manager = m; rig.anim = anim; rig.remote = remote;
            var inv = Quaternion.Inverse(anim.transform.rotation);
            foreach (HumanBodyBones b in Enum.GetValues(typeof(HumanBodyBones)))
            {
                if (b == HumanBodyBones.LastBone) continue;
                var bone = anim.GetBoneTransform(b);
                // Orientation relative to the avatar root, so a rotated root keeps the same pose.
                if (bone) rig.restRot[bone] = inv * bone.rotation;
            }
            rig.head = anim.GetBoneTransform(HumanBodyBones.Head);
            rig.neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            // Kept above zero so Scale never divides by zero.
            rig.createScale = Mathf.Max(0.0001f, Mathf.Abs(anim.transform.lossyScale.y));
            // Height is the head's height above the root, at least 0.02; without a head bone, 1.5
            // scaled by the root.
            rig.baseHeight = rig.head ? Mathf.Max(0.02f, rig.head.position.y - anim.transform.position.y)
                : 1.5f * rig.createScale;
            float h = rig.height;
            // Radii follow the avatar's height, e.g. a 1.5 head height gives a head sphere of
            // about 0.11.
            rig.AddBodyCollider(HumanBodyBones.Head, h * 0.075f);
            rig.AddBodyCollider(HumanBodyBones.Chest, h * 0.11f);
            rig.AddBodyCollider(HumanBodyBones.Hips, h * 0.11f);
            if (rig.head)
            {
                // Remote avatars use the later-running reaction.
                rig.reaction = remote ? rig.head.gameObject.AddComponent<RemoteHeadReaction>()
                    : rig.head.gameObject.AddComponent<HeadReaction>();
                rig.reaction.neck = rig.neck;
                // The head's local axis that pointed world-up at rest, so HeadUp tilts with the
                // head.
                rig.headUpLocal = Quaternion.Inverse(rig.restRot[rig.head]) * Vector3.up;
                // Must run after baseHeight is set, since the clamp below is based on it.
                rig.baseHeadTop = rig.MeasureHeadTop();
            }
            return rig;
        }

        float MeasureHeadTop()
        {
            var ha = anim.GetComponentInParent<Collab.AvatarIndex>();
            // The avatar's measured head top when there is one, otherwise 13% of the height;
            // either way clamped to 5..35% of the height.
            return Mathf.Clamp(ha && ha.headTop > 0
                ? ha.headTop * Mathf.Max(0.0001f, ha.transform.lossyScale.y)
                : baseHeight * 0.13f,
                baseHeight * 0.05f, baseHeight * 0.35f);
        }

        void AddBodyCollider(HumanBodyBones bone, float radius)
        {
            var t = anim.GetBoneTransform(bone);
            if (!t) return;
            var c = new GameObject("PropHit " + bone);
            c.transform.SetParent(t, false);
            var s = c.AddComponent<SphereCollider>();
            // The radius is given in world units and divided by the bone's scale, since the
            // collider sits in the bone's space.
            s.radius = radius / Mathf.Max(0.0001f, t.lossyScale.x);
            if (bone == HumanBodyBones.Head)
            {
                // Centre raised by 0.6 of the radius, along the world's up in the bone's space at
                // rest, so hits land toward the top of the head whatever way the bone points.
                s.center = t.InverseTransformDirection(Vector3.up) * s.radius * 0.6f; // bias toward the crown
                var hb = c.AddComponent<HeadHitbox>();
                hb.manager = manager; hb.rig = this;
            }
            // Kinematic so the collider follows the bone and isn't pushed by props.
            var rb = c.AddComponent<Rigidbody>(); rb.isKinematic = true;
            parts.Add(c);
        }

        // A bone by its name (e.g. "LeftUpperArm"); null if it doesn't exist.
        public Transform Bone(string name)
        {
            if (!anim || string.IsNullOrEmpty(name)) return null;
            if (!Enum.TryParse<HumanBodyBones>(name, out var hb)) return null;
            // TryParse accepts numeric strings and unnamed values; this keeps only real bones.
            if (!Enum.IsDefined(typeof(HumanBodyBones), hb) || hb == HumanBodyBones.LastBone) return null;
            return anim.GetBoneTransform(hb);
        }

        readonly List<GameObject> parts = new List<GameObject>();

        void OnDestroy()
        {
            // The colliders, the head reaction and a running headpat go with the rig.
            foreach (var p in parts) if (p) Destroy(p);
            if (reaction) Destroy(reaction);
            if (pat) Destroy(pat.gameObject);
        }
    }

    public class HeadHitbox : MonoBehaviour
    {
        public PropManager manager;
        public PropRig rig;
    }

    // Hit reaction on head rotation in LateUpdate after the animator: a damped local
    // spring, under any skeleton, animated or not.
    [DefaultExecutionOrder(600)]
    public class HeadReaction : MonoBehaviour
    {
        public Transform neck;            // the neck takes a share
        Vector3 angle, vel;               // local rotation in degrees
        Quaternion lastDelta = Quaternion.identity, lastNeckDelta = Quaternion.identity;
        Quaternion lastHead, lastNeck;

        public void Hit(Vector3 velocity, float strength)
        {
            Vector3 v = transform.InverseTransformDirection(velocity.normalized);
            // Turns hit direction into angular speed: front/back hits nod, sideways hits roll and
            // turn.
            vel += new Vector3(-v.z * 35 + v.y * 10, v.x * 25, -v.x * 45) * strength * 18;
        }

        void LateUpdate()
        {
            // The step is clamped so a long frame doesn't blow up the spring.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // A damped spring pulling the angle back to zero: stiffness 180, damping 14.
            vel += (-180f * angle - 14f * vel) * dt;
            angle += vel * dt;
            angle = Vector3.ClampMagnitude(angle, 50f);

            // Once at rest and its last offset was identity, the bones are left alone.
            if (angle.sqrMagnitude < 1e-6f && vel.sqrMagnitude < 1e-6f && lastDelta == Quaternion.identity) return;

            var delta = Quaternion.Euler(angle);
            // The neck takes 35% of the head's angle.
            var neckDelta = Quaternion.Euler(angle * 0.35f);
            Apply(transform, delta, ref lastHead, ref lastDelta);
            if (neck) Apply(neck, neckDelta, ref lastNeck, ref lastNeckDelta);
        }

        // Only our own last write is taken out — whatever else wrote the bone since is kept.
        static void Apply(Transform t, Quaternion delta, ref Quaternion lastWritten, ref Quaternion lastDelta)
        {
            var local = t.localRotation;
            // The last offset is removed only if the bone still holds exactly what was written
            // last; a bone rewritten since, e.g. by the animator, is kept.
            if (Quaternion.Dot(local, lastWritten) > 1f - 1e-6f)
                local = local * Quaternion.Inverse(lastDelta);
            t.localRotation = local * delta;
            lastWritten = t.localRotation;
            lastDelta = delta;
        }
    }

    // The same reaction, run later in the frame for remote avatars.
    [DefaultExecutionOrder(9600)]
    public class RemoteHeadReaction : HeadReaction { }
}
