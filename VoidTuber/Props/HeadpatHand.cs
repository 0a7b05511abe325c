// A hand that fades in, pats the head in time with its GIF while squashing it, and fades away.
using System.Collections.Generic;
using UnityEngine;
using VTuber.App;

namespace VTuber.Props
{
    /// <summary>
    /// Runs late in the frame so the squash and hand placement come after the head's other writers.
    /// </summary>
    [DefaultExecutionOrder(9700)]
    public class HeadpatHand : MonoBehaviour
    {
        public static readonly List<HeadpatHand> Active = new List<HeadpatHand>();

        public string item;
        PropRig rig;
        Transform head;
        PatStyle style;
        Vector3 headRest;
        int axis;
        float start, end;
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }
        float aspect = 1;
        float period;
        float width;

        public void Begin(PropRig r, string itemPath, PatStyle s)
        {
            rig = r; head = r.head; item = itemPath; style = s;
            rig.pat = this;
            headRest = head.localScale;
            var hu = rig.headUpLocal;
            // Picks the local axis closest to the head's rest "up"; that axis is squashed, the
            // other two bulge by half as much.
            axis = Mathf.Abs(hu.x) > Mathf.Abs(hu.y)
                ? Mathf.Abs(hu.x) > Mathf.Abs(hu.z) ? 0 : 2
                : Mathf.Abs(hu.y) > Mathf.Abs(hu.z) ? 1 : 2;
            var gp = GetComponentInChildren<GifPlayer>();
            if (gp) { gp.speed = s.speed; gp.Restart(); }
            // One pat per GIF loop; without a GIF a pat lasts 0.5 s at speed 1, e.g. speed 2 gives
            // 0.25 s.
            period = gp ? gp.Period / s.speed : 0.5f / s.speed;
            var child = transform.childCount > 0 ? transform.GetChild(0) : null;
            if (child)
                // A GIF that isn't square (e.g. a 2:1 hand) keeps its proportions: width is
                // fixed, the height follows the author's own aspect.
                aspect = child.localScale.y / Mathf.Max(0.001f, child.localScale.x);
            width = 0.17f * s.size;
            start = Time.time; end = start + s.seconds;
            // Places the hand at once so it never shows for a frame at its spawn position.
            LateUpdate();
            Debug.Log($"[Props] headpat on {(rig.remote ? "a partner" : "the avatar")} for {s.seconds:0.#} s");
        }

        /// <summary>
        /// Only lengthens a running pat; a shorter request leaves the end time as it is.
        /// </summary>
        public void Extend(float seconds) { end = Mathf.Max(end, Time.time + seconds); }
        public Vector3 ContactPoint { get; private set; }
        // A touch on the head, scaled with the size of the head it lands on.
        public float ContactRadius => 0.07f * (rig ? rig.Scale : 1);

        const float PressPhase = 0.45f; // fraction of the GIF loop in which the hand is flat

        void LateUpdate()
        {
            // The rig or head can vanish under the hand; the hand then removes itself, and
            // OnDestroy restores the scale.
            if (!rig || !head) { Destroy(gameObject); return; }
            float now = Time.time;
            if (now >= end) { Destroy(gameObject); return; }

            float intro = Mathf.Clamp01((now - start) / 0.15f);
            float outro = Mathf.Clamp01((end - now) / 0.2f);
            // Fades in over 0.15 s and out over the last 0.2 s; the smaller of the two wins, so a
            // very short pat never reaches full weight.
            float w = Mathf.SmoothStep(0, 1, Mathf.Min(intro, outro));
            // The head squashes at the beat of the motion (0..1).
            float beat = Mathf.Repeat((now - start) / period, 1f);
            // Peaks at 1 when beat equals PressPhase and falls to 0 half a loop away.
            float press = 0.5f + 0.5f * Mathf.Cos((beat - PressPhase) * Mathf.PI * 2f);
            float squash = style.squash * press * w;
            var s = headRest * (1f + squash * 0.5f);
            // Example: squash 0.2 scales the up axis to 0.8 and the other two to 1.1.
            s[axis] = headRest[axis] * (1f - squash);
            head.localScale = s;

            var app = AppController.Instance;
            Camera cam = app ? app.cam : Camera.main;

            Vector3 up = rig.HeadUp;
            // The wrist follows the squashed crown; the contact point sits 15% below it.
            float h = width * rig.height, wd = h * aspect;
            Vector3 wrist = head.position + up * (rig.headTop * (1 - squash) + style.height * rig.Scale);
            ContactPoint = head.position + up * (rig.headTop * (1 - squash) * 0.85f);
            var c = cam ? cam.transform : null;
            Vector3 right = c ? c.right : Vector3.right;
            // The hand faces the camera and is offset along its right axis.
            transform.position = wrist + up * (wd * 0.14f) - right * (h * 0.18f);
            if (c) transform.rotation = c.rotation * Quaternion.Euler(0f, 180f, 0f);
            transform.localScale = Vector3.one * h * Mathf.Lerp(0.6f, 1f, w);
        }

        void OnDestroy()
        {
            // Restores the scale taken in Begin, so the head isn't left squashed.
            if (head) head.localScale = headRest;
            // Clears the rig's link only if a newer pat hasn't already replaced it.
            if (rig && rig.pat == this) rig.pat = null;
        }
    }
}
