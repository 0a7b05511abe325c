/*
 * Serializable component that stores an animator setup as plain data: parameters, motions, layers
 * with their states and transitions, separate action layers, body clips and menus. Records point
 * at one another by integer index or by name rather than by object reference, and index fields
 * default to -1 for unset. Every array field starts as an empty array and many string fields start
 * as empty strings, so a freshly created record can be walked without null checks on those fields.
 * Unity stores enums by their numeric value, so the explicit numbers below are part of the stored
 * format.
 */
using System;
using UnityEngine;

namespace VTuber.Runtime
{
    [DisallowMultipleComponent]
    public class VTAnimatorData : MonoBehaviour
    {
        public enum ParamType { Float, Int, Bool, Trigger }
        /// <summary>
        /// The values skip 5, so a stored number maps straight to a mode; renumbering would change
        /// what saved conditions mean.
        /// </summary>
        public enum CondMode { If = 1, IfNot = 2, Greater = 3, Less = 4, Equals = 6, NotEqual = 7 }
        /// <summary>
        /// None is the zero value, so a new Motion has no motion type until one is set.
        /// </summary>
        public enum MotionType { None, Clip, Blend1D, Blend2D, Direct }
        /// <summary>
        /// How AudioOp.order picks a clip; numbered as in the avatar's play-audio behaviours, so
        /// RoundRobin (2) is the one AvatarAudio handles in its default branch.
        /// </summary>
        public enum PlayOrder { Random, RandomNoRepeat, RoundRobin, Parameter }

        [Serializable]
        public class Param
        {
            public string name;
            public ParamType type;
            /// <summary>
            /// defaultValue is a float for every type, including Int and Bool parameters.
            /// </summary>
            public float defaultValue;
            public bool saved;
            public bool expression;
        }

        [Serializable]
        public class Cond
        {
            /// <summary>
            /// Refers to a parameter by name, not by index into parameters.
            /// </summary>
            public string param;
            public CondMode mode;
            public float threshold;
        }

        [Serializable]
        public class DriverOp
        {
            public int type;
            public string name = "";
            public float value;
            public float valueMin;
            public float valueMax;
            public float chance;
            public bool convertRange;
            public string source = "";
            public float sourceMin;
            public float sourceMax;
            public float destMin;
            public float destMax;
        }

        [Serializable]
        public class Transition
        {
            public int dest = -1;         // state index
            public int destMachine = -1;  // machine index
            public float duration;
            public bool hasExitTime;
            public float exitTime;
            public bool canTransitionToSelf;
            /// <summary>
            /// A transition whose conds array is empty carries no conditions of its own.
            /// </summary>
            public Cond[] conds = new Cond[0];
        }

        [Serializable]
        public class Motion
        {
            public MotionType type;
            /// <summary>
            /// Both clip fields default to -1, marking no clip chosen.
            /// </summary>
            public int clip = -1;
            public int clipStart = -1;
            public float length;
            // blend trees
            public string paramX = "";
            public string paramY = "";
            public int[] children = new int[0];
            public float[] thresholds = new float[0];
            public Vector2[] positions = new Vector2[0];
            public string[] directParams = new string[0];
            public int bodyClip = -1;
            public string[] aapNames = new string[0];
            public float[] aapValues = new float[0];
        }

        [Serializable]
        public class AudioOp
        {
            public int order;
            public string path = "";
            public UnityEngine.AudioClip[] clips = new UnityEngine.AudioClip[0];
            public string param = "";
            public Vector2 volume = Vector2.one;
            public int volumeApply;
            public Vector2 pitch = Vector2.one;
            public int pitchApply;
            public int clipsApply;
            public bool loop;
            public int loopApply;
            public bool playOnEnter;
            public bool stopOnEnter;
            public bool playOnExit;
            public bool stopOnExit;
            public float delay;
        }

        [Serializable]
        public class State
        {
            public string name;
            /// <summary>
            /// -1 means the state has no motion; the same sentinel is used by playableLayer and
            /// layerControlPlayable below.
            /// </summary>
            public int motion = -1;
            public string timeParam = "";
            public Transition[] transitions = new Transition[0];
            public DriverOp[] drivers = new DriverOp[0];
            public int playableLayer = -1;
            public bool driversLocalOnly;
            public int layerControlPlayable = -1;
            public int layerControlIndex;
            public float layerControlGoal;
            public float playableGoal;
            public AudioOp[] audio = new AudioOp[0];
        }

        [Serializable]
        public class Machine
        {
            /// <summary>
            /// Unlike Layer.defaultState, which starts at 0, a machine begins with no default state
            /// (-1).
            /// </summary>
            public int defaultState = -1;
            public Transition[] entry = new Transition[0];
        }

        [Serializable]
        public class Layer
        {
            public string name;
            /// <summary>
            /// A new layer starts at full weight 1.
            /// </summary>
            public float weight = 1f;
            public int defaultState;
            public bool faceTracking;
            public State[] states = new State[0];
            public Transition[] anyTransitions = new Transition[0];
            public Transition[] entryTransitions = new Transition[0];
            public Machine[] machines = new Machine[0];
        }

        /// <summary>
        /// These explicit values, grouped by hundreds, are what gets stored; changing them would
        /// remap saved controls.
        /// </summary>
        public enum ControlType
        {
            Button = 101,
            Toggle = 102,
            SubMenu = 103,
            TwoAxisPuppet = 201,
            FourAxisPuppet = 202,
            RadialPuppet = 203
        }

        [Serializable]
        public class Control
        {
            public string name;
            public Texture2D icon;
            public ControlType type;
            public string param = "";
            public float value = 1f;
            public string[] subParams = new string[0];
            public int subMenu = -1;        // sub-menu index, or -1
            public string[] labels = new string[0];
            public Texture2D[] labelIcons = new Texture2D[0];
        }

        [Serializable]
        public class Menu
        {
            public string name;
            public Control[] controls = new Control[0];
        }

        public Param[] parameters = new Param[0];
        public Motion[] motions = new Motion[0];
        public Layer[] layers = new Layer[0];
        /// <summary>
        /// Action layers use the same Layer type as layers but are kept in their own array.
        /// </summary>
        public Layer[] actionLayers = new Layer[0];
        public AnimationClip[] bodyClips = new AnimationClip[0];
        public Menu[] menus = new Menu[0];
    }
}
