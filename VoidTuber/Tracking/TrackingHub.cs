/*
 * Holds the latest tracking values on the main thread: expressions by name, head and gaze, bones,
 * two arm and two hand samples, and torso lean, each with a last-seen time in unscaled seconds.
 * The setters stamp Time.unscaledTime, and the Alive properties call a value current when its
 * stamp is less than one second old. LateUpdate removes expressions not set again within a second.
 * Instance points to the hub that ran Awake last.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Tracking
{
    /// <summary>
    /// Central store of incoming avatar-tracking data. Trackers push values from
    /// the main thread, so everything downstream just reads the hub. The stores
    /// carry a last-seen time so consumers can tell when a source went quiet.
    /// </summary>
    public class TrackingHub : MonoBehaviour
    {
        public static TrackingHub Instance { get; private set; }

        public class Source
        {
            public string name;
            public long messages;
            /// <summary>
            /// -999 keeps Alive false until the first Touch.
            /// </summary>
            public float lastSeen = -999;
            public bool Alive => Time.unscaledTime - lastSeen < 1f;
        }

        /// <summary>
        /// Case-insensitive, so names differing only in case from different trackers share one
        /// entry.
        /// </summary>
        public readonly Dictionary<string, float> Expressions =
            new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        // When each expression was last set.
        readonly Dictionary<string, float> exprSeen =
            new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Source> Sources = new Dictionary<string, Source>();

        public Quaternion HeadRotation = Quaternion.identity;
        public float HeadLastSeen = -999;
        public Vector3 HeadPosition;
        public float GazeLastSeen = -999;
        public Vector2 GazeLeft, GazeRight;

        public bool HeadAlive => Time.unscaledTime - HeadLastSeen < 1f;
        public bool GazeAlive => Time.unscaledTime - GazeLastSeen < 1f;

        // Whole-body tracking: per-bone rotations.
        public readonly Dictionary<HumanBodyBones, Quaternion> Bones = new Dictionary<HumanBodyBones, Quaternion>();
        public float BonesLastSeen = -999;

        public class ArmSample
        {
            public Vector3 upper = Vector3.down, fore = Vector3.down;
            public float weight, time = -999;
        }
        public readonly ArmSample[] Arms = { new ArmSample(), new ArmSample() };

        public class HandSample
        {
            public Vector3 fwd = Vector3.down, side = Vector3.forward;
            public readonly float[] flex = new float[15];
            public readonly float[] spread = new float[5];
            public float weight, time = -999;
        }
        public readonly HandSample[] Hands = { new HandSample(), new HandSample() };

        // Torso lean.
        public float TorsoYaw, TorsoRoll;
        public float TorsoTime = -999;

        /// <summary>
        /// A second hub would replace the first as Instance.
        /// </summary>
        void Awake() => Instance = this;

        public Source Touch(string source)
        {
            // Creates the Source on its first message, then stamps its time and counts the
            // message.
            if (!Sources.TryGetValue(source, out var s)) Sources[source] = s = new Source { name = source };
            s.lastSeen = Time.unscaledTime;
            s.messages++;
            return s;
        }

        // An expression that isn't set again within a second is dropped in LateUpdate.
        public void SetExpression(string name, float value)
        {
            Expressions[name] = value;
            exprSeen[name] = Time.unscaledTime;
        }

        public void SetHead(Quaternion rot)
        {
            HeadRotation = rot;
            // HeadPosition is not stamped here; HeadLastSeen follows the rotation only.
            HeadLastSeen = Time.unscaledTime;
        }

        public void SetGaze(Vector2 left, Vector2 right)
        {
            GazeLeft = left;
            GazeRight = right;
            GazeLastSeen = Time.unscaledTime;
        }

        /// <summary>
        /// Reused so the cleanup allocates nothing per frame. Keys are collected first because
        /// removing from exprSeen while enumerating it would throw.
        /// </summary>
        readonly List<string> stale = new List<string>();
        void LateUpdate()
        {
            stale.Clear();
            foreach (var kv in exprSeen)
                if (Time.unscaledTime - kv.Value > 1f) stale.Add(kv.Key);
            foreach (var k in stale)
            {
                exprSeen.Remove(k);
                Expressions.Remove(k);
            }
        }
    }
}
