using System;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>
    /// What a per-clip menu toggle does, stored rather than rebuilt at play time.
    /// </summary>
    [DisallowMultipleComponent]
    public class VTExpressionClips : MonoBehaviour
    {
        public enum Kind { Rotation, Position, Scale, BlendShape, Active, Material }

        [Serializable]
        public class Binding
        {
            public Kind kind;
            public Transform transform;
            /// <summary>
            /// BlendShape bindings use this renderer, while the other kinds use transform. Material
            /// bindings use materialRenderer and materialIndex instead.
            /// </summary>
            public SkinnedMeshRenderer renderer; // BlendShape only, which lives on a mesh
            public string blendShape;
            /// <summary>
            /// Rotation, Position and Scale kinds store their value in vector, while BlendShape
            /// stores its value in value.
            /// </summary>
            public Vector3 vector;              // this clip's value
            public float value;                 // this clip's value
            public Renderer materialRenderer;
            public int materialIndex;
            public Material material;
        }

        [Serializable]
        public class Clip
        {
            public string name;
            public int id;
            public string source;   // the animation clip it came from
            public Binding[] bindings;
        }

        /// <summary>
        /// This starts as an empty array, not null, so a freshly added component can be iterated
        /// safely.
        /// </summary>
        public Clip[] clips = new Clip[0];
    }
}
