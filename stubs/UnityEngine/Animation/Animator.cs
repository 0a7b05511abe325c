// Stand-in of the Unity engine (not Unity's code): the Animator (its humanoid bone lookup is real; nothing is
// animated), animator controllers and animation clips (data only; sampling is inert).
using System;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public partial class Animator : Behaviour
    {
        [SerializeField] Avatar m_Avatar;
        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] bool m_ApplyRootMotion;
        [SerializeField] AnimatorCullingMode m_CullingMode;
        [SerializeField] float m_Speed = 1f;
        [NonSerialized] Transform[] boneCache;
        [NonSerialized] Avatar cachedFor;

        public Avatar avatar { get => m_Avatar; set { m_Avatar = value; boneCache = null; } }
        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }
        public bool isHuman => m_Avatar && m_Avatar.isHuman;

        // The transform mapped to a human bone, searched under this animator's own transform (so a clone finds its
        // own bones); null for a bone the avatar doesn't map or a non-humanoid animator.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = (int)humanBoneId;
            if (i < 0 || i >= (int)HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId");
            if (!isHuman) return null;
            bool stale = boneCache == null || !ReferenceEquals(cachedFor, m_Avatar);
            if (!stale)
                foreach (var t in boneCache) if (!ReferenceEquals(t, null) && (!t || !t.IsChildOf(transform))) { stale = true; break; }
            if (stale) { boneCache = m_Avatar.FindBones(transform); cachedFor = m_Avatar; }
            var b = boneCache[i];
            return b ? b : null;
        }
    }

    public partial class RuntimeAnimatorController : Object
    {
    }

    public partial class Motion : Object
    {
        [SerializeField] protected bool m_Looping;
        public bool isLooping => m_Looping;
    }

    public partial class AnimationClip : Motion
    {
        [SerializeField] float m_Length;
        [SerializeField] bool m_HumanMotion, m_Empty = true;

        public AnimationClip() { }

        public float length { get => m_Length; set { m_Length = value; if (value > 0) m_Empty = false; } }
        public new bool isLooping { get => m_Looping; set => m_Looping = value; }
        public bool humanMotion { get => m_HumanMotion; set => m_HumanMotion = value; }
        public bool empty { get => m_Empty; set => m_Empty = value; }

        // Curves are not kept or evaluated here.
        public void SampleAnimation(GameObject go, float time) { }
    }
}
