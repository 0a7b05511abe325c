/*
 * Shows a remote avatar from pose snapshots given to Push, keeping up to 32 in arrival order. Each
 * LateUpdate plays them back Delay seconds behind the local clock, blending muscles, body root and
 * blend shapes between the two snapshots around that moment. Bind must run first: it finds the
 * index and humanoid Animator, records the base position and sizes the shape cache. Snapshot times
 * are local arrival times, not sender times.
 */
using System.Collections.Generic;
using UnityEngine;
using VTuber.Avatar;

namespace VTuber.Collab
{
    /// <summary>Shows another person's avatar from received pose packets, played back Delay
    /// seconds late and interpolated between the two snapshots around that time.</summary>
    [DefaultExecutionOrder(9500)]
    public class RemoteAvatar : MonoBehaviour
    {
        public const float Delay = 0.1f;
        /// <summary>
        /// Offset added to the base position and yaw in degrees, both reapplied every frame.
        /// </summary>
        public Vector3 placement;
        public float facing;

        Animator anim;
        HumanPoseHandler handler;
        HumanPose pose;
        AvatarIndex ix;
        Vector3 basePosition;
        /// <summary>
        /// Last weight written per shape, used to skip small changes.
        /// </summary>
        float[] shapeNow;
        readonly List<PoseSnapshot> buffer = new List<PoseSnapshot>();
        /// <summary>
        /// Far in the past so Receiving is false before any packet.
        /// </summary>
        float lastPacket = -999f;
        readonly Dictionary<int, float> shapesFrom = new Dictionary<int, float>();
        readonly Dictionary<int, float> shapesTo = new Dictionary<int, float>();

        /// <summary>
        /// True while a packet came within the last 2 seconds.
        /// </summary>
        public bool Receiving => Time.unscaledTime - lastPacket < 2f;

        public void Bind()
        {
            ix = GetComponent<AvatarIndex>();
            anim = AvatarFactory.HumanAnimator(gameObject);
            basePosition = transform.position;
            if (anim)
            {
                handler = new HumanPoseHandler(anim.avatar, transform);
                // Fills pose so its muscle array is sized for this avatar before LateUpdate writes
                // into it.
                handler.GetHumanPose(ref pose);
            }
            shapeNow = new float[ix && ix.shapeRenderers != null ? ix.shapeRenderers.Length : 0];
        }

        public void Push(PoseSnapshot s)
        {
            s.time = Time.unscaledTime;
            lastPacket = s.time;
            // Out of order or repeated, unless the sequence wrapped around.
            if (buffer.Count > 0 && s.seq <= buffer[buffer.Count - 1].seq && buffer[buffer.Count - 1].seq - s.seq < 1000u) return;
            buffer.Add(s);
            while (buffer.Count > 32) buffer.RemoveAt(0);
        }

        public void ApplyToggles(byte[] data) => PoseCodec.ApplyToggles(data, ix);

        void LateUpdate()
        {
            // Set from the base each frame so placement changes replace, rather than add to, the
            // previous offset.
            transform.SetPositionAndRotation(basePosition + placement, Quaternion.Euler(0f, facing, 0f));
            if (buffer.Count == 0) return;

            float at = Time.unscaledTime - Delay;
            var from = buffer[buffer.Count - 1];
            var to = from;
            // Walks back to the newest snapshot at or before the playback time; when none is, from
            // and to stay on the newest snapshot and it is shown as is.
            for (int i = buffer.Count - 1; i > 0; i--)
                if (buffer[i - 1].time <= at) { from = buffer[i - 1]; to = buffer[i]; break; }
            // Snapshots at 1.00 and 1.05 with playback time 1.02 give k = 0.4; equal times give 1
            // to avoid dividing by zero.
            float k = ReferenceEquals(to, from) || to.time <= from.time ? 1f : Mathf.Clamp01((at - from.time) / (to.time - from.time));
            while (buffer.Count > 2 && buffer[1].time < at - 0.5f) buffer.RemoveAt(0);

            if (handler != null && from.muscles != null && to.muscles != null)
            {
                // Uses the shortest of the three muscle arrays.
                int n = Mathf.Min(pose.muscles.Length, Mathf.Min(from.muscles.Length, to.muscles.Length));
                for (int i = 0; i < n; i++) pose.muscles[i] = Mathf.Lerp(from.muscles[i], to.muscles[i], k);
                pose.bodyPosition = Vector3.Lerp(from.bodyPosition, to.bodyPosition, k);
                pose.bodyRotation = Quaternion.Slerp(from.bodyRotation, to.bodyRotation, k);
                handler.SetHumanPose(ref pose);
            }
            ApplyShapes(from, to, k);
        }

        void ApplyShapes(PoseSnapshot from, PoseSnapshot to, float k)
        {
            if (shapeNow.Length == 0) return;
            shapesFrom.Clear();
            shapesTo.Clear();
            foreach (var (index, weight) in from.shapes)
                if (index < shapeNow.Length) shapesFrom[index] = weight / 2.55f;
            foreach (var (index, weight) in to.shapes)
                if (index < shapeNow.Length) shapesTo[index] = weight / 2.55f;
            for (int i = 0; i < shapeNow.Length; i++)
            {
                // A shape absent from a snapshot counts as zero.
                shapesFrom.TryGetValue(i, out var a);
                shapesTo.TryGetValue(i, out var b);
                float w = Mathf.Lerp(a, b, k);
                // Weights under 1.5 snap to zero.
                if (w < 1.5f) w = 0f;
                // Small changes are skipped, but a shape going to zero is always written.
                if (!(Mathf.Abs(w - shapeNow[i]) < 0.2f) || (w == 0f && shapeNow[i] != 0f))
                {
                    shapeNow[i] = w;
                    var r = ix.shapeRenderers[i];
                    if (r) r.SetBlendShapeWeight(ix.shapeIndex[i], w);
                }
            }
        }

        /// <summary>
        /// The pose handler is only created when an Animator was found, hence the null check.
        /// </summary>
        void OnDestroy() => handler?.Dispose();
    }
}
