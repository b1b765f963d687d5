using UnityEngine;

namespace ValviRo.Audio
{
    /// <summary>
    /// One shared nearest-sea sample for every sound emitter on the island.
    ///
    /// The island is sampled once on a coarse grid. The grid's own border
    /// counts as sea, and each cell keeps the nearest sea sample it can reach.
    /// </summary>
    public static class ShoreField
    {
        public const float SeaLevel = -1f;
        private const float Cell = 3f;

        private static Terrain source;
        private static Vector2 origin;
        private static int w;
        private static int h;
        private static Vector2[] nearest;

        public static bool TryNearest(Vector3 p, out Vector3 sea, out float distance)
        {
            sea = Vector3.zero;
            distance = float.MaxValue;

            if (!Ensure()) return false;

            // Cell index from the world position; with the origin at 0, x = 7.5 gives i = 2.
            int i = Mathf.FloorToInt((p.x - origin.x) / Cell);
            int j = Mathf.FloorToInt((p.z - origin.y) / Cell);

            // Outside the grid is sea.
            if (i < 0 || j < 0 || i >= w || j >= h)
            {
                sea = new Vector3(p.x, SeaLevel, p.z);
                distance = 0f;
                return true;
            }

            Vector2 n = nearest[j * w + i];
            if (float.IsNaN(n.x)) return false; // no sea sample reached this cell

            sea = new Vector3(n.x, SeaLevel, n.y);
            // Measured from the query point itself, so it can differ from the distance between
            // cell centres.
            distance = Vector2.Distance(new Vector2(p.x, p.z), n);
            return true;
        }

        // Samples the active terrain once and rebuilds only when it changes.
        private static bool Ensure()
        {
            Terrain t = Terrain.activeTerrain;
            if (t == null) return false;
            // The build is keyed on the terrain reference only, so height edits to the same
            // terrain are not resampled.
            if (t == source && nearest != null) return true;

            source = t;
            Vector3 tp = t.transform.position;
            Vector3 s = t.terrainData.size;
            origin = new Vector2(tp.x, tp.z);
            // Rounds up so a partial strip is still covered; a size of 100 gives 34 cells spanning
            // 102 units.
            w = Mathf.CeilToInt(s.x / Cell);
            h = Mathf.CeilToInt(s.z / Cell);
            nearest = new Vector2[w * h];

            // NaN marks cells that no sea sample has reached yet.
            Vector2 none = new Vector2(float.NaN, float.NaN);

            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    float x = origin.x + (i + 0.5f) * Cell;
                    float z = origin.y + (j + 0.5f) * Cell;
                    // SampleHeight is relative to the terrain, so the terrain's y is added to
                    // compare against world sea level.
                    float wy = t.SampleHeight(new Vector3(x, 0, z)) + tp.y;
                    bool edge = i == 0 || j == 0 || i == w - 1 || j == h - 1;
                    // Border cells are forced to sea so every inland cell has a border sample to
                    // propagate from.
                    nearest[j * w + i] = (wy < SeaLevel - 0.05f || edge) ? new Vector2(x, z) : none;
                }
            }

            // Chamfer-style sweeps.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        Relax(i, j, i - 1, j); Relax(i, j, i, j - 1);
                        Relax(i, j, i - 1, j - 1); Relax(i, j, i + 1, j - 1);
                    }
                for (int j = h - 1; j >= 0; j--)
                    for (int i = w - 1; i >= 0; i--)
                    {
                        Relax(i, j, i + 1, j); Relax(i, j, i, j + 1);
                        Relax(i, j, i + 1, j + 1); Relax(i, j, i - 1, j + 1);
                    }
            }
            return true;
        }

        private static void Relax(int i, int j, int ni, int nj)
        {
            if (ni < 0 || nj < 0 || ni >= w || nj >= h) return;
            Vector2 n = nearest[nj * w + ni];
            if (float.IsNaN(n.x)) return;

            int idx = j * w + i;
            Vector2 p = new Vector2(origin.x + (i + 0.5f) * Cell,
                                    origin.y + (j + 0.5f) * Cell);
            Vector2 cur = nearest[idx];
            // A cell with no sea sample yet takes any candidate that reaches it.
            if (float.IsNaN(cur.x) || (n - p).sqrMagnitude < (cur - p).sqrMagnitude)
                nearest[idx] = n;
        }
    }
}
