// Stand-in for Unity's Random (part of the UnityEngine stand-in, see README).
namespace UnityEngine
{
    /// <summary>Global pseudo-random source backed by System.Random; InitState reseeds it.</summary>
    public static class Random
    {
        static System.Random rng = new System.Random();

        /// <summary>
        /// Reseeding here makes a new System.Random, so a given seed repeats its own sequence in
        /// this stub but gives other numbers than the same seed gives in Unity, which does not draw
        /// from System.Random.
        /// </summary>
        public static void InitState(int seed) { rng = new System.Random(seed); }

        /// <summary>Uniform in [0, 1], both ends included.</summary>
        public static float value => (float)(rng.Next(0, (1 << 24) + 1) / (double)(1 << 24));

        /// <summary>Uniform float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Integer in [minInclusive, maxExclusive); min when they are equal; (max, min] when max &lt; min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return (int)rng.NextInt64(minInclusive, maxExclusive);
            if (minInclusive > maxExclusive) return (int)rng.NextInt64((long)maxExclusive + 1, (long)minInclusive + 1);
            return minInclusive;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(U(), U(), U());
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(U(), U(), U());
                    float sq = v.sqrMagnitude;
                    if (sq <= 1f && sq > 1e-6f) return v / Mathf.Sqrt(sq);
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(U(), U());
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        /// <summary>A uniformly distributed random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                double u1 = rng.NextDouble(), u2 = rng.NextDouble() * 2.0 * System.Math.PI, u3 = rng.NextDouble() * 2.0 * System.Math.PI;
                double a = System.Math.Sqrt(1.0 - u1), b = System.Math.Sqrt(u1);
                return new Quaternion((float)(a * System.Math.Sin(u2)), (float)(a * System.Math.Cos(u2)),
                                      (float)(b * System.Math.Sin(u3)), (float)(b * System.Math.Cos(u3)));
            }
        }

        static float U() => (float)(rng.NextDouble() * 2.0 - 1.0);
    }
}
