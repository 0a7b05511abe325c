/*
 * Builds a small humanoid avatar as a GameObject tree and can write it to a .vtav file. Build lays
 * out the Skeleton table under an Armature, builds a humanoid Avatar from it and adds one skinned
 * triangle carrying every name in Shapes as a blend shape. It then fills VTAvatar with the viseme,
 * eye and eyelid data. Callers may add components between Build and Write, as the VRChat test does
 * with VTAnimatorData; Write then serializes the tree with AssetBundle.Build and destroys it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VTuber.Runtime;

namespace VoidTuber.Tests
{
    /// A small humanoid avatar built in code and written as a stand-in bundle (.vtav), the way a
    /// user makes one: a skeleton with an Animator and humanoid Avatar, a face mesh with viseme,
    /// blink and tracking blend shapes, VTAvatar and VTExpressionClips.
    public static class TestAvatar
    {
        /// <summary>
        /// Each name becomes a blend shape on the face mesh. The vrc.v_ names fill viseme slots and
        /// Blink fills the eyelid slot, leaving JawOpen, MouthSmileLeft and Joy as plain shapes.
        /// </summary>
        public static readonly string[] Shapes = { "vrc.v_aa", "vrc.v_e", "vrc.v_ih", "vrc.v_oh", "vrc.v_ou", "Blink", "JawOpen", "MouthSmileLeft", "Joy" };

        // (human bone, parent, local position)
        static readonly (HumanBodyBones bone, HumanBodyBones? parent, Vector3 pos)[] Skeleton =
        {
            (HumanBodyBones.Hips, null, new Vector3(0, 1f, 0)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 0.15f, 0)),
            (HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0, 0.25f, 0)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.LeftEye, HumanBodyBones.Head, new Vector3(-0.03f, 0.08f, 0.08f)),
            (HumanBodyBones.RightEye, HumanBodyBones.Head, new Vector3(0.03f, 0.08f, 0.08f)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.18f, 0.2f, 0)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.25f, 0, 0)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0, 0)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.18f, 0.2f, 0)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.25f, 0, 0)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.25f, 0, 0)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0, -0.45f, 0)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, new Vector3(0, -0.06f, 0.1f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0, -0.45f, 0)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, new Vector3(0, -0.06f, 0.1f)),
        };

        /// The avatar's tree (not in a bundle); `configure` may add components before it is written.
        public static GameObject Build(string name = "TestAvatar")
        {
            var root = new GameObject(name);
            var armature = new GameObject("Armature");
            armature.transform.SetParent(root.transform, false);
            var bones = new Dictionary<HumanBodyBones, Transform>();
            // Parents are looked up in bones as each entry is read, so every parent must come
            // earlier in Skeleton; a reordered table throws KeyNotFoundException.
            foreach (var (bone, parent, pos) in Skeleton)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(parent.HasValue ? bones[parent.Value] : armature.transform, false);
                t.localPosition = pos;
                bones[bone] = t;
            }
            // HumanTrait.BoneName is indexed by the HumanBodyBones value, and each object is named
            // by the enum's ToString. That way every HumanBone pairs the Mecanim name with the
            // matching transform.
            var names = HumanTrait.BoneName;
            // The skeleton pose lists every transform under root, including root and Armature. It
            // is taken before Body is added, so the mesh object is not part of it.
            var desc = new HumanDescription
            {
                human = bones.Select(b => new HumanBone { humanName = names[(int)b.Key], boneName = b.Value.name }).ToArray(),
                skeleton = root.GetComponentsInChildren<Transform>().Select(t => new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale }).ToArray(),
            };
            var animator = root.AddComponent<Animator>();
            // Runs after all bones are parented and placed, since the avatar is built from the
            // transforms and the description as they stand.
            animator.avatar = AvatarBuilder.BuildHumanAvatar(root, desc);

            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            var mesh = new Mesh { name = "Body" };
            // Four vertices, of which only the first three form the triangle. All are weighted
            // fully to bone index 0, which is Head with its world-to-local bindpose.
            var verts = new[] { new Vector3(0, 1.6f, 0.1f), new Vector3(0.1f, 1.6f, 0.1f), new Vector3(0, 1.7f, 0.1f), new Vector3(0, 0, 0) };
            mesh.vertices = verts;
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.boneWeights = verts.Select(_ => new BoneWeight { boneIndex0 = 0, weight0 = 1 }).ToArray();
            mesh.bindposes = new[] { bones[HumanBodyBones.Head].worldToLocalMatrix };
            // Each shape is one frame at weight 100 that moves every vertex up by 0.01.
            foreach (var s in Shapes) mesh.AddBlendShapeFrame(s, 100f, verts.Select(_ => new Vector3(0, 0.01f, 0)).ToArray(), null, null);
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = new[] { bones[HumanBodyBones.Head] };
            smr.rootBone = bones[HumanBodyBones.Hips];
            smr.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "Skin" } };

            var info = root.AddComponent<VTAvatar>();
            info.avatarName = name;
            info.visemeMesh = smr;
            // The array is sized by VisemeNames. Only slots 10 to 14 receive names and the rest
            // stay null.
            info.visemeBlendShapes = new string[VTAvatar.VisemeNames.Length];
            info.visemeBlendShapes[10] = "vrc.v_aa"; info.visemeBlendShapes[11] = "vrc.v_e"; info.visemeBlendShapes[12] = "vrc.v_ih";
            info.visemeBlendShapes[13] = "vrc.v_oh"; info.visemeBlendShapes[14] = "vrc.v_ou";
            info.leftEye = bones[HumanBodyBones.LeftEye]; info.rightEye = bones[HumanBodyBones.RightEye];
            info.eyelidMesh = smr;
            // Blink fills the first eyelid slot; the other two are left empty.
            info.eyelidBlendShapes = new[] { "Blink", "", "" };
            info.faceMeshes = new[] { smr };
            return root;
        }

        /// Writes the tree as a .vtav at path and destroys the tree.
        public static string Write(string path, GameObject root)
        {
            // The tree is destroyed right after it is written, so it does not stay in the scene;
            // the path is returned for chaining.
            AssetBundle.Build(path, root);
            Object.DestroyImmediate(root);
            return path;
        }

        /// <summary>
        /// Names the avatar after the file name without its extension, for example Mika.vtav gives
        /// Mika, the name the Discord test expects to see.
        /// </summary>
        public static string Write(string path) => Write(path, Build(System.IO.Path.GetFileNameWithoutExtension(path)));
    }
}
