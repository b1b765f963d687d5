using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Interaction.Tray
{
    /// <summary>
    /// Mesh for a roll of wide joint paper sitting on the paper bar, aware of how
    /// much of it has already been wound up (see <see cref="Build"/>).
    ///
    /// Every column across the roll's length gets a cross-section: a flat strip lying
    /// on the board, followed by a spiral wound around a core whose radius may vary
    /// along x, and finally whatever flat tail is left. The rows of the column are
    /// spread evenly along that cross-section's arc length. Both faces are emitted.
    /// </summary>
    public class PaperRollMesh
    {
        public readonly Mesh mesh;

        private readonly float length, width;
        private readonly int columns, rows;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly int[] triangles;
        private readonly List<Vector2> section = new List<Vector2>(128);
        private readonly List<float> cumulative = new List<float>(128);

        public PaperRollMesh(float length, float width, int columns = 12, int rows = 64)
        {
            this.length = length;
            this.width = width;
            this.columns = columns;
            this.rows = rows;

            // Vertices are column-major: index = c * rows + r. Both columns and rows must be at
            // least 2, or the uv and x divisions by (count - 1) fail.
            int vertexCount = columns * rows;
            vertices = new Vector3[vertexCount];
            uvs = new Vector2[vertexCount];
            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < rows; r++)
                    uvs[c * rows + r] = new Vector2((float)c / (columns - 1), (float)r / (rows - 1));
            }

            triangles = new int[(columns - 1) * (rows - 1) * 6];
            int ti = 0;
            for (int c = 0; c < columns - 1; c++)
            {
                for (int r = 0; r < rows - 1; r++)
                {
                    int a = c * rows + r, b = a + 1;
                    int d = a + rows, e = d + 1;
                    triangles[ti++] = a; triangles[ti++] = d; triangles[ti++] = b;
                    triangles[ti++] = b; triangles[ti++] = d; triangles[ti++] = e;
                }
            }

            mesh = new Mesh { name = "PaperRoll" };
            mesh.MarkDynamic();
        }

        /// <summary>
        /// <paramref name="rolled"/> = how much of the paper's width has been wound up;
        /// 0 = nothing wound, width = all of it. <paramref name="thickness"/> = how much
        /// the roll's radius grows per full turn. <paramref name="coreRadius"/> = the
        /// core's radius as a function of x. Returns the z of the flat/rolled boundary
        /// and the roll's outer radius per column.
        /// </summary>
        public Result Build(float rolled, float thickness, System.Func<float, float> coreRadius)
        {
            float w = width;
            // Capping just below the full width keeps a sliver of flat strip, so the cross-section
            // never collapses to a zero-length sheet.
            float s = Mathf.Clamp(rolled, 0f, w * 0.998f);
            float hw = w * 0.5f;
            // Once more than half the sheet is wound, the flat/rolled boundary moves along z.
            float tw = Mathf.Max(0f, s - hw);
            // Flat paper still trailing beyond the wound roll.
            float fe = Mathf.Max(0f, hw - s);

            // Radial growth per radian of winding.
            float pitch = thickness / (2f * Mathf.PI);

            var result = new Result
            {
                centerZ = tw,
                outerRadius = new float[columns],
                x = new float[columns],
                flatFar = hw - tw,
            };

            for (int c = 0; c < columns; c++)
            {
                float x = -length * 0.5f + length * c / (columns - 1);
                result.x[c] = x;

                // The minimum radius of 0.002 keeps s / rc finite when coreRadius returns zero or
                // a negative value.
                float rc = Mathf.Max(0.002f, coreRadius(x));
                // Angle wound so far: solves s = rc * angle + pitch * angle^2 / 2.
                float angle = pitch > 1e-9f ? (-rc + Mathf.Sqrt(rc * rc + 2f * pitch * s)) / pitch : s / rc;
                float r = rc + pitch * angle;
                result.outerRadius[c] = r;

                section.Clear();
                // The small height lifts the sheet just off the board to avoid z-fighting.
                section.Add(new Vector2(hw, 0.0002f));        // top edge of unrolled sheet
                section.Add(new Vector2(tw, 0.0002f));        // flat/rolled boundary on the board

                // Spiral from the outer radius inward, centred above the boundary.
                int segs = angle > 0.001f ? Mathf.Clamp(Mathf.CeilToInt(angle / 0.28f), 2, 90) : 0;
                float lastPhi = -Mathf.PI * 0.5f;
                Vector2 sectionEnd = section[1];
                for (int i = 1; i <= segs; i++)
                {
                    float h = angle * i / segs;
                    float curR = r - pitch * h;
                    // The angle starts at -π/2, which is the bottom of a circle centred r above
                    // the boundary, so the spiral touches the board exactly at (tw, 0).
                    float phi = -Mathf.PI * 0.5f - h;
                    sectionEnd = new Vector2(
                        tw + curR * Mathf.Cos(phi),
                        r + curR * Mathf.Sin(phi)
                    );
                    section.Add(sectionEnd);
                    lastPhi = phi;
                }

                if (fe > 0.0004f)
                {
                    // This is the spiral's direction of travel at its inner end. The leftover flat
                    // length is laid out along it in 4 steps.
                    Vector2 tangent = new Vector2(Mathf.Sin(lastPhi), -Mathf.Cos(lastPhi));
                    for (int i = 1; i <= 4; i++)
                        section.Add(sectionEnd + tangent * (fe * i / 4f));
                }

                cumulative.Clear();
                cumulative.Add(0f);
                for (int i = 1; i < section.Count; i++)
                    cumulative.Add(cumulative[i - 1] + Vector2.Distance(section[i], section[i - 1]));

                // The floor keeps along and the per-row interpolation finite if every section
                // point coincides.
                float total = Mathf.Max(0.0001f, cumulative[cumulative.Count - 1]);
                int seg = 1;
                for (int row = 0; row < rows; row++)
                {
                    float along = total * row / (rows - 1);
                    while (seg < cumulative.Count - 1 && cumulative[seg] < along) seg++;
                    // Repeated section points give zero-length segments, and this floor avoids
                    // dividing by zero on them.
                    float segLength = Mathf.Max(1e-5f, cumulative[seg] - cumulative[seg - 1]);
                    float k = Mathf.Clamp01((along - cumulative[seg - 1]) / segLength);
                    Vector2 p = Vector2.Lerp(section[seg - 1], section[seg], k);
                    // Section coordinates (u, v) map to z = u and y = v, and x runs along the
                    // roll's length.
                    vertices[c * rows + row] = new Vector3(x, p.y, p.x);
                }
            }

            int n = vertices.Length;
            var allVertices = new Vector3[n * 2];
            var allUvs = new Vector2[n * 2];
            var allTriangles = new int[triangles.Length * 2];
            System.Array.Copy(vertices, 0, allVertices, 0, n);
            System.Array.Copy(vertices, 0, allVertices, n, n);
            System.Array.Copy(uvs, 0, allUvs, 0, n);
            System.Array.Copy(uvs, 0, allUvs, n, n);
            System.Array.Copy(triangles, 0, allTriangles, 0, triangles.Length);
            for (int t = 0; t < triangles.Length; t += 3)
            {
                allTriangles[triangles.Length + t] = triangles[t] + n;
                // Swapping the second and third index reverses the winding order, so the
                // duplicated back face points the opposite way. Without it, the paper would vanish
                // when viewed from behind.
                allTriangles[triangles.Length + t + 1] = triangles[t + 2] + n;
                allTriangles[triangles.Length + t + 2] = triangles[t + 1] + n;
            }

            mesh.Clear();
            mesh.vertices = allVertices;
            mesh.uv = allUvs;
            mesh.triangles = allTriangles;
            // The duplicated front and back vertices are separate, so each face gets its own
            // normals instead of averaging to zero.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Output of <see cref="Build"/>.
        /// </summary>
        public struct Result
        {
            public float centerZ;
            public float[] outerRadius;
            public float[] x;
            /// <summary>Distance from the paper's edge to where the flat part meets the wound roll.</summary>
            public float flatFar;

            /// <summary>Outer radius of the roll at a given tray x, interpolated across the columns.</summary>
            public float RadiusAt(float xPos)
            {
                if (x == null || x.Length == 0) return 0f;
                if (xPos <= x[0]) return outerRadius[0];
                for (int i = 1; i < x.Length; i++)
                {
                    // This assumes x ascends, which holds because Build fills it from -length/2 up
                    // to +length/2. Positions beyond either end clamp to the end radius.
                    if (xPos <= x[i])
                    {
                        float t = Mathf.InverseLerp(x[i - 1], x[i], xPos);
                        return Mathf.Lerp(outerRadius[i - 1], outerRadius[i], t);
                    }
                }
                return outerRadius[outerRadius.Length - 1];
            }
        }
    }
}
