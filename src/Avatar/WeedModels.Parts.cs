using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>The small parts a bud is covered in: calyxes and pistil hairs, swept like the stem.</summary>
    public static partial class WeedModels
    {
        /// <summary>
        /// One calyx: a teardrop along axis, fattest a little below its middle and drawn to a point
        /// at the tip, with a slight random lean so neighbours don't line up.
        /// </summary>
        static void Calyx(Builder b, Vector3 pos, Vector3 axis, float length, float radius, System.Random rng)
        {
            Vector3 lean = RandomDirection(rng) * (length * 0.18f);
            float[] shape = { 0.35f, 0.95f, 1f, 0.7f, 0.12f };
            var path = new Vector3[shape.Length];
            var radii = new float[shape.Length];
            for (int i = 0; i < shape.Length; i++)
            {
                float t = i / (float)(shape.Length - 1);
                path[i] = pos + axis * (length * t) + lean * (t * t);
                radii[i] = radius * shape[i];
            }
            Sweep(b, path, radii, 6, CalyxUv, Vector3.up);
        }

        /// <summary>
        /// One pistil hair: a thin strand that curls away from axis as it grows, tapering to 40% of
        /// radius at its end.
        /// </summary>
        static void Hair(Builder b, Vector3 pos, Vector3 axis, float length, float radius, System.Random rng)
        {
            Vector3 curl = RandomDirection(rng) * (length * 0.45f);
            const int points = 4;
            var path = new Vector3[points];
            var radii = new float[points];
            for (int i = 0; i < points; i++)
            {
                float t = i / (float)(points - 1);
                path[i] = pos + axis * (length * t) + curl * (t * t);
                radii[i] = radius * Mathf.Lerp(1f, 0.4f, t);
            }
            Sweep(b, path, radii, 3, HairUv, Vector3.up);
        }
    }
}
