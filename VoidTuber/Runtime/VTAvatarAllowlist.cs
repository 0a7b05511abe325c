using System;
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// The things an avatar's scripts are allowed to touch.
    ///
    /// STABLE: extend this list, never weaken it.
    /// </summary>
    public static class VTAvatarAllowlist
    {
        /// <summary>Engine types an avatar's scripts may use.</summary>
        public static readonly IReadOnlyCollection<Type> EngineTypes = new HashSet<Type>
        {
            typeof(Transform),
            typeof(Animator), typeof(SkinnedMeshRenderer), typeof(MeshRenderer), typeof(MeshFilter),
            typeof(ParticleSystem), typeof(ParticleSystemRenderer),
            typeof(TrailRenderer), typeof(LineRenderer),
            typeof(AudioSource), typeof(Light), typeof(Cloth), typeof(LODGroup),
            typeof(UnityEngine.Animations.ParentConstraint), typeof(UnityEngine.Animations.PositionConstraint),
            typeof(UnityEngine.Animations.RotationConstraint), typeof(UnityEngine.Animations.ScaleConstraint),
            typeof(UnityEngine.Animations.AimConstraint), typeof(UnityEngine.Animations.LookAtConstraint),
        };

        /// <summary>The declarative components the loader interprets.</summary>
        public static readonly IReadOnlyCollection<Type> AvatarDataTypes = new HashSet<Type>
        {
            typeof(VTAvatar), typeof(VTAnimatorData), typeof(VTExpressionClips),
            typeof(VTSpringBone), typeof(VTSpringCollider), typeof(VTConstraint),
            typeof(VTVrmSpring), typeof(VTContactSender), typeof(VTContactReceiver),
        };

        /// <summary>Caps no avatar is allowed above.</summary>
        public const int MaxParticles = 5000;
        /// <summary>
        /// Both caps are plain constants here; nothing in this class reads them, so whatever
        /// enforces them must refer to these names.
        /// </summary>
        public const int MaxLights = 8;

        /// <summary>
        /// Membership is by exact type, so a subclass of an allowed type is rejected unless it is
        /// listed itself. Null is never allowed. The casts rely on both collections being created
        /// as HashSet, so changing either initialiser to another collection type makes this throw.
        /// </summary>
        public static bool IsAllowed(Type t) =>
            t != null && (((HashSet<Type>)EngineTypes).Contains(t) || ((HashSet<Type>)AvatarDataTypes).Contains(t));
    }
}
