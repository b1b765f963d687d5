// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey (part of the UnityEngine stand-in, see README).
using System;

namespace UnityEngine
{
    /// <summary>A colour stop of a Gradient; time is 0..1.</summary>
    [Serializable]
    public struct GradientColorKey : IEquatable<GradientColorKey>
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }

        public bool Equals(GradientColorKey o) => color.Equals(o.color) && time.Equals(o.time);
        public override bool Equals(object other) => other is GradientColorKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(color, time);
    }

    /// <summary>An alpha stop of a Gradient; time is 0..1.</summary>
    [Serializable]
    public struct GradientAlphaKey : IEquatable<GradientAlphaKey>
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }

        public bool Equals(GradientAlphaKey o) => alpha.Equals(o.alpha) && time.Equals(o.time);
        public override bool Equals(object other) => other is GradientAlphaKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(alpha, time);
    }

    /// <summary>
    /// Colour and alpha keys blended linearly over 0..1; before the first key and after the last
    /// the end keys hold. A new Gradient is opaque white.
    /// </summary>
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = m_ColorKeys;
            if (ck.Length > 0)
            {
                int i = Segment(ck.Length, j => ck[j].time, time, out float t);
                c = i < 0 ? ck[0].color : Color.LerpUnclamped(ck[i].color, ck[i + 1].color, t);
                if (i < 0 && time >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
            }
            float a = 1f;
            var ak = m_AlphaKeys;
            if (ak.Length > 0)
            {
                int i = Segment(ak.Length, j => ak[j].time, time, out float t);
                a = i < 0 ? ak[0].alpha : Mathf.LerpUnclamped(ak[i].alpha, ak[i + 1].alpha, t);
                if (i < 0 && time >= ak[ak.Length - 1].time) a = ak[ak.Length - 1].alpha;
            }
            c.a = a;
            return c;
        }

        /// <summary>Index of the key that starts the segment holding time, or -1 outside the keys.</summary>
        static int Segment(int n, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (n < 2 || time <= timeOf(0) || time >= timeOf(n - 1)) return -1;
            int i = 0;
            while (time >= timeOf(i + 1)) i++;
            float span = timeOf(i + 1) - timeOf(i);
            t = span > 0f ? (time - timeOf(i)) / span : 1f;
            return i;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            var k = keys == null ? Array.Empty<T>() : (T[])keys.Clone();
            Array.Sort(k, (a, b) => timeOf(a).CompareTo(timeOf(b)));
            return k;
        }
    }
}
