// Stand-in for Unity's AnimationCurve and Keyframe (part of the UnityEngine stand-in, see README).
using System;

namespace UnityEngine
{
    /// <summary>One key of an AnimationCurve: time, value and the slopes into and out of it.</summary>
    [Serializable]
    public struct Keyframe : IEquatable<Keyframe>
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }

        public bool Equals(Keyframe o) => m_Time.Equals(o.m_Time) && m_Value.Equals(o.m_Value) && m_InTangent.Equals(o.m_InTangent) && m_OutTangent.Equals(o.m_OutTangent);
        public override bool Equals(object other) => other is Keyframe k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(m_Time, m_Value, m_InTangent, m_OutTangent);
    }

    /// <summary>
    /// Curve through keyframes, evaluated as cubic Hermite segments from each key's tangents
    /// (zero tangents give a smoothstep ease, slope tangents a straight line, infinite ones a step).
    /// Times outside the keys clamp to the first or last value.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Curve;

        public AnimationCurve() { m_Curve = Array.Empty<Keyframe>(); }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>Copy of the keys, sorted by time; assigning replaces them.</summary>
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Curve.Clone();
            set
            {
                var k = value == null ? Array.Empty<Keyframe>() : (Keyframe[])value.Clone();
                Array.Sort(k, (a, b) => a.time.CompareTo(b.time));
                m_Curve = k;
            }
        }

        public int length => m_Curve.Length;
        public Keyframe this[int index] => m_Curve[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            foreach (var k in m_Curve) if (k.time == key.time) return -1;
            var list = new Keyframe[m_Curve.Length + 1];
            int i = 0;
            while (i < m_Curve.Length && m_Curve[i].time < key.time) { list[i] = m_Curve[i]; i++; }
            list[i] = key;
            for (int j = i; j < m_Curve.Length; j++) list[j + 1] = m_Curve[j];
            m_Curve = list;
            return i;
        }

        public float Evaluate(float time)
        {
            var k = m_Curve;
            if (k.Length == 0) return 0f;
            if (k.Length == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (time >= k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f, h10 = s3 - 2f * s2 + s, h01 = -2f * s3 + 3f * s2, h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        /// <summary>Flat curve holding value between the two times.</summary>
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));

        /// <summary>Straight line between the two keys.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>S-curve (flat tangents at both ends) between the two keys.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
