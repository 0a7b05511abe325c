// Stand-in of UniVRM 0.x (not its code): the serialized data of the components and assets that
// VsfAvatarConverter reads. Data only; nothing here animates or applies anything.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRM
{
    public partial class VRMMetaObject : ScriptableObject { public string Title; }
    public partial class VRMMeta : MonoBehaviour { public VRMMetaObject Meta; }

    [Serializable] public partial class OffsetOnTransform { public Transform Transform; }
    public partial class VRMLookAtBoneApplyer : MonoBehaviour
    {
        public OffsetOnTransform LeftEye = new OffsetOnTransform();
        public OffsetOnTransform RightEye = new OffsetOnTransform();
    }

    public partial class VRMFirstPerson : MonoBehaviour { public Transform FirstPersonBone; public Vector3 FirstPersonOffset; }

    /// <summary>
    /// Only the first eight presets exist here. UniVRM's enum goes on with emotions, look
    /// directions and one-eye blinks, so those presets cannot be named.
    /// </summary>
    public enum BlendShapePreset { Unknown, Neutral, A, I, U, E, O, Blink }
    [Serializable] public partial struct BlendShapeBinding { public string RelativePath; public int Index; public float Weight; }
    public partial class BlendShapeClip : ScriptableObject
    {
        public string BlendShapeName = "";
        public BlendShapePreset Preset;
        public BlendShapeBinding[] Values = new BlendShapeBinding[0];
    }
    public partial class BlendShapeAvatar : ScriptableObject { public List<BlendShapeClip> Clips = new List<BlendShapeClip>(); }
    public partial class VRMBlendShapeProxy : MonoBehaviour { public BlendShapeAvatar BlendShapeAvatar; }

    public partial class VRMSpringBone : MonoBehaviour
    {
        public float m_stiffnessForce = 1f;
        public float m_gravityPower;
        public Vector3 m_gravityDir = new Vector3(0, -1, 0);
        public float m_dragForce = 0.4f;
        public Transform m_center;
        public float m_hitRadius = 0.02f;
        public List<Transform> RootBones = new List<Transform>();
        public VRMSpringBoneColliderGroup[] ColliderGroups;
    }
    public partial class VRMSpringBoneColliderGroup : MonoBehaviour
    {
        [Serializable] public partial class SphereCollider { public Vector3 Offset; public float Radius; }
        public SphereCollider[] Colliders = new SphereCollider[0];
    }
}
