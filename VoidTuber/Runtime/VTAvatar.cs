/*
 * Component that holds per-avatar export settings: which blendshapes drive lip sync and eyelids,
 * the eye bones, the meshes used for face tracking and the view position, stamped with a format
 * version and export time.
 */
using UnityEngine;

namespace VTuber.Runtime
{
    [DisallowMultipleComponent]
    public class VTAvatar : MonoBehaviour
    {
        public const int FormatVersion = 1;

        // VRChat viseme order: silence, PP, FF, TH, DD, kk, CH, SS, nn, RR, aa, E, ih, oh, ou
        public static readonly string[] VisemeNames = {
            "sil", "PP", "FF", "TH", "DD", "kk", "CH", "SS", "nn", "RR", "aa", "E", "ih", "oh", "ou"
        };

        public string avatarName;
        public string exportedAt;
        /// <summary>
        /// New components take the current FormatVersion; when an existing one is loaded, Unity's
        /// serialized value replaces this initializer.
        /// </summary>
        public int formatVersion = FormatVersion;

        [Header("Lip sync (VRChat viseme order: sil PP FF TH DD kk CH SS nn RR aa E ih oh ou)")]
        public SkinnedMeshRenderer visemeMesh;
        /// <summary>
        /// Sized to VisemeNames, so slot i holds the blendshape for viseme i; for example, slot 10
        /// is aa.
        /// </summary>
        public string[] visemeBlendShapes = new string[VisemeNames.Length];

        [Header("Eyes")]
        public Transform leftEye;
        public Transform rightEye;
        public SkinnedMeshRenderer eyelidMesh;
        [Tooltip("Blink, LookingUp, LookingDown (VRChat eyelid blendshapes). Empty = none.")]
        public string[] eyelidBlendShapes = new string[3];

        [Header("Face tracking")]
        [Tooltip("Meshes that carry face-tracking blendshapes (Unified Expressions / ARKit). Empty = search all.")]
        public SkinnedMeshRenderer[] faceMeshes = new SkinnedMeshRenderer[0];

        [Header("View")]
        [Tooltip("Eye/view position relative to the avatar root (VRChat ViewPosition).")]
        public Vector3 viewPosition = new Vector3(0f, 1.5f, 0.05f);
    }
}
