/*
 * Holds keyframe tracks for bones, morphs and a camera, and turns a fractional frame into an
 * interpolated value. Each Sample clamps to the first or last key outside the keyed range, then
 * binary-searches the two keys that bracket the frame and computes the progress between them. Bone
 * and camera channels reshape that progress with a cubic Bezier read from the later key; morph
 * weights use it linearly. A track's arrays must share one length, hold at least one key and be
 * sorted by frame.
 */
using UnityEngine;

namespace VTuber.Mmd
{
    public class BoneTrack
    {
        public int[] frames;
        public Vector3[] pos;
        public Quaternion[] rot;
        public byte[] curves;  // Interpolation bytes, 16 per frame (X/Y/Z/rotation interleaved)

        /// <summary>
        /// With frames {0, 10, 30} and f = 12, the search ends at L = 1 and H = 2, so x = (12 - 10)
        /// / 20 = 0.1, and each axis and the rotation ease that 0.1 separately.
        /// </summary>
        public void Sample(float f, out Vector3 p, out Quaternion r)
        {
            int n = frames.Length;
            if (n == 1 || f <= frames[0]) { p = pos[0]; r = rot[0]; return; }
            if (f >= frames[n - 1]) { p = pos[n - 1]; r = rot[n - 1]; return; }
            int L = 0, H = n - 1;
            // The loop keeps frames[L] <= f < frames[H] and stops when the two keys are adjacent.
            while (H - L > 1) { int m = (L + H) >> 1; if (frames[m] <= f) L = m; else H = m; }
            float x = (f - frames[L]) / (frames[H] - frames[L]);
            // The easing from key L to key H is read from key H's 16-byte block.
            int c = H * 16;
            p = new Vector3(Mathf.LerpUnclamped(pos[L].x, pos[H].x, Bezier(x, c)),
                            Mathf.LerpUnclamped(pos[L].y, pos[H].y, Bezier(x, c + 1)),
                            Mathf.LerpUnclamped(pos[L].z, pos[H].z, Bezier(x, c + 2)));
            r = Quaternion.Slerp(rot[L], rot[H], Bezier(x, c + 3));
        }

        // Cubic Bezier: find t for progress x on (0,0)-(x0,y0)-(x1,y1)-(1,1)
        float Bezier(float x, int c)
        {
            // For channel offset k from 0 to 3, the four control bytes sit four apart at k, k+4,
            // k+8 and k+12, each scaled from 0..127 to 0..1.
            float x0 = curves[c] / 127f, y0 = curves[c + 4] / 127f;
            float x1 = curves[c + 8] / 127f, y1 = curves[c + 12] / 127f;
            if (x0 == y0 && x1 == y1) return x;  // Linear
            float lo = 0, hi = 1, t = x;
            // Sixteen halvings narrow t to within 1/65536 of the point whose curve x matches the
            // progress; the curve's y at that t is the eased value.
            for (int i = 0; i < 16; i++)
            {
                float u = 1 - t;
                if (3 * u * u * t * x0 + 3 * u * t * t * x1 + t * t * t < x) lo = t; else hi = t;
                t = (lo + hi) * 0.5f;
            }
            float v = 1 - t;
            return 3 * v * v * t * y0 + 3 * v * t * t * y1 + t * t * t;
        }
    }

    public class MorphTrack
    {
        public int[] frames;
        public float[] weights;

        public float Sample(float f)
        {
            int n = frames.Length;
            if (n == 1 || f <= frames[0]) return weights[0];
            if (f >= frames[n - 1]) return weights[n - 1];
            int L = 0, H = n - 1;
            while (H - L > 1) { int m = (L + H) >> 1; if (frames[m] <= f) L = m; else H = m; }
            // Mathf.Lerp clamps its factor to the 0..1 range.
            return Mathf.Lerp(weights[L], weights[H], (f - frames[L]) / (frames[H] - frames[L]));
        }
    }

    public class CameraTrack
    {
        public int[] frames;
        public float[] dist;
        public float[] fov;
        public Vector3[] target;
        public Vector3[] rot;
        public byte[] curves; // 24 per frame: x/y/z/rotation/distance/fov

        public void Sample(float f, out Vector3 t, out Vector3 r, out float d, out float v)
        {
            int n = frames.Length;
            if (n == 1 || f <= frames[0]) { t = target[0]; r = rot[0]; d = dist[0]; v = fov[0]; return; }
            if (f >= frames[n - 1]) { t = target[n - 1]; r = rot[n - 1]; d = dist[n - 1]; v = fov[n - 1]; return; }
            int L = 0, H = n - 1;
            while (H - L > 1) { int m = (L + H) >> 1; if (frames[m] <= f) L = m; else H = m; }
            float span = frames[H] - frames[L];
            float x = span <= 0 ? 1 : (f - frames[L]) / span;
            // Each key has 24 bytes, six channels of four, at offsets 0, 4, 8, 12, 16 and 20.
            int c = H * 24;
            t = new Vector3(Mathf.LerpUnclamped(target[L].x, target[H].x, Curve(x, c)),
                            Mathf.LerpUnclamped(target[L].y, target[H].y, Curve(x, c + 4)),
                            Mathf.LerpUnclamped(target[L].z, target[H].z, Curve(x, c + 8)));
            // Rotation is interpolated component by component as a vector, so all three angles
            // share one easing curve.
            r = Vector3.LerpUnclamped(rot[L], rot[H], Curve(x, c + 12));
            d = Mathf.LerpUnclamped(dist[L], dist[H], Curve(x, c + 16));
            v = Mathf.LerpUnclamped(fov[L], fov[H], Curve(x, c + 20));
        }

        // Camera curves are 4 bytes each: (X1, X2, Y1, Y2), cubic Bezier from (0,0) to (127,127)
        float Curve(float x, int c)
        {
            float x0 = curves[c] / 127f, x1 = curves[c + 1] / 127f;
            float y0 = curves[c + 2] / 127f, y1 = curves[c + 3] / 127f;
            if (x0 == y0 && x1 == y1) return x;
            float lo = 0, hi = 1, t = x;
            for (int i = 0; i < 16; i++)
            {
                float u = 1 - t;
                if (3 * u * u * t * x0 + 3 * u * t * t * x1 + t * t * t < x) lo = t; else hi = t;
                t = (lo + hi) * 0.5f;
            }
            float v = 1 - t;
            return 3 * v * v * t * y0 + 3 * v * t * t * y1 + t * t * t;
        }
    }
}
