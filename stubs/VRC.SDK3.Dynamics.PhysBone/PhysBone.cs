// Stand-in of VRChat's PhysBone components (not their code): the serialized fields that
// VsfAvatarConverter reads, with the enum-like ones as int. Data only; nothing simulates here.
using System.Collections.Generic;
using UnityEngine;

namespace VRC.SDK3.Dynamics.PhysBone.Components
{
    public partial class VRCPhysBone : MonoBehaviour
    {
        public Transform rootTransform;
        public List<Transform> ignoreTransforms = new List<Transform>();
        public Vector3 endpointPosition;
        public float pull = 0.2f, spring = 0.2f, stiffness = 0.2f, gravity, gravityFalloff, immobile, radius;
        public AnimationCurve pullCurve, springCurve, stiffnessCurve, gravityCurve, immobileCurve, radiusCurve;
        public int limitType;                 // 0 none, 1 angle, 2 hinge, 3 polar
        public float maxAngleX = 45f, maxAngleZ = 45f;
        public Vector3 limitRotation;
        public int integrationType, version, multiChildType;
        public List<VRCPhysBoneCollider> colliders = new List<VRCPhysBoneCollider>();
    }

    public partial class VRCPhysBoneCollider : MonoBehaviour
    {
        public Transform rootTransform;
        public int shapeType;                 // 0 sphere, 1 capsule, 2 plane
        public float radius = 0.05f, height = 0.1f;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public bool insideBounds;
    }
}
