// Stand-in of the Unity engine (not Unity's code): AnimationCurve and Keyframe (cubic Hermite between keys).
using System;

namespace UnityEngine
{
    [Serializable]
    internal partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
    }

    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve = new Keyframe[0];
        public AnimationCurve() { }
        public int length => m_Curve.Length;
        // Clamped outside the keys; cubic Hermite with the keys' tangents between them.
        public float Evaluate(float t)
        {
            var k = m_Curve;
            if (k.Length == 0) return 0;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (i < k.Length - 2 && t >= k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }
}
