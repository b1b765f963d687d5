/*
 * Builds smooth meshes from stacked elliptical rings. Build turns a ring list into a grid of
 * vertices with slope-aware normals and arc-length v coordinates, stitches neighbouring rings into
 * quads and can close either end with a flat cap. Limb and Ellipsoid only produce ring lists for
 * Build, while Torus builds its own grid. All three route triangles through AddTri, which picks
 * each winding from the vertex normals. Transform reshapes a finished mesh in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>An outline ring: where it sits, its ellipse radii and its centre offset.
    /// Successive rings may change all of these, so a lofted shape can narrow, lean and
    /// shift along its length.</summary>
    public struct Ring
    {
        /// <summary>
        /// y is the ring's height on the loft axis, rx and rz its ellipse radii along x and z, and
        /// cx and cz shift its centre in the x-z plane.
        /// </summary>
        public float y, rx, rz, cx, cz;

        public Ring(float y, float rx, float rz, float cx = 0f, float cz = 0f)
        {
            this.y = y;
            this.rx = rx;
            this.rz = rz;
            this.cx = cx;
            this.cz = cz;
        }
    }

    /// <summary>Loft a mesh through rings. Rings stack along local y, with x and z spanning
    /// the cross-section; normals follow the outline's slope so the surface reads smooth
    /// and rounded.</summary>
    public static class Loft
    {
        /// <summary>
        /// Rings should be in order along the loft, and caps read a neighbouring ring, so they need
        /// at least two. Each ring gives segments + 1 vertices, the last repeating the first at 2π
        /// so u can run from 0 to uTile without wrapping.
        /// </summary>
        public static Mesh Build(
            IList<Ring> rings,
            int segments = 16,
            float uTile = 1f,
            float vTile = 1f,
            bool capBottom = false,
            bool capTop = false,
            string name = "Loft")
        {
            int n = rings.Count;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // Cumulative y distance drives v, and each gap adds 0.0001 so that equal heights still
            // increase. For rings at y 0, -0.5 and -1, arc is 0, 0.5001 and 1.0002, which gives v
            // of 0, 0.5 and 1.
            float total = 0f;
            var arc = new float[n];
            for (int r = 1; r < n; r++)
            {
                total += Mathf.Abs(rings[r].y - rings[r - 1].y) + 0.0001f;
                arc[r] = total;
            }

            for (int r = 0; r < n; r++)
            {
                var ring = rings[r];
                // Slopes are central differences over the neighbours, and become one-sided at the
                // ends where prev or next is the ring itself.
                var prev = rings[Mathf.Max(0, r - 1)];
                var next = rings[Mathf.Min(n - 1, r + 1)];
                float dy = next.y - prev.y;
                // Keeps the divisions finite when both neighbours share a height.
                if (Mathf.Abs(dy) < 1e-5f) dy = 1e-5f;
                float drx = (next.rx - prev.rx) / dy;
                float drz = (next.rz - prev.rz) / dy;
                float dcx = (next.cx - prev.cx) / dy;
                float dcz = (next.cz - prev.cz) / dy;
                for (int s = 0; s <= segments; s++)
                {
                    float theta = (s / (float)segments) * Mathf.PI * 2f;
                    float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
                    verts.Add(new Vector3(ring.cx + ring.rx * cos, ring.y, ring.cz + ring.rz * sin));
                    var tangent = new Vector3(-ring.rx * sin, 0f, ring.rz * cos);
                    // The first vector is the surface's change per unit y and tangent its change
                    // around the ring, so their cross product is the normal. For a plain cylinder
                    // it reduces to (rx cos, 0, rz sin), pointing outward whichever way the rings
                    // are stacked.
                    var outward = Vector3.Cross(new Vector3(drx * cos + dcx, 1f, drz * sin + dcz), tangent);
                    // A ring with zero radii has no tangent, so the radial direction stands in.
                    if (outward.sqrMagnitude < 1e-12f) outward = new Vector3(cos, 0f, sin);
                    normals.Add(outward.normalized);
                    uvs.Add(new Vector2((s / (float)segments) * uTile, (total > 0f ? arc[r] / total : 0f) * vTile));
                }
            }

            int step = segments + 1;
            for (int r = 0; r < n - 1; r++)
                for (int s = 0; s < segments; s++)
                {
                    // a and b are neighbours on ring r, and c and d are the matching vertices on
                    // ring r + 1.
                    int a = r * step + s, b = a + 1, c = a + step, d = c + 1;
                    AddTri(verts, normals, tris, a, c, b);
                    AddTri(verts, normals, tris, b, c, d);
                }

            // Each cap faces away from its neighbouring ring, so rings stacked downward are capped
            // outward too.
            if (capBottom) Cap(rings[0], verts, normals, uvs, tris, segments, rings[0].y > rings[1].y ? Vector3.up : Vector3.down);
            if (capTop) Cap(rings[n - 1], verts, normals, uvs, tris, segments, rings[n - 1].y < rings[n - 2].y ? Vector3.down : Vector3.up);

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Orders the triangle so the cross product of its edges agrees with the summed vertex
        /// normals, which makes winding independent of ring order. A zero dot product keeps the
        /// given order.
        /// </summary>
        static void AddTri(List<Vector3> verts, List<Vector3> normals, List<int> tris, int a, int b, int c)
        {
            var geometric = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            var avg = normals[a] + normals[b] + normals[c];
            if (Vector3.Dot(geometric, avg) < 0f) { tris.Add(a); tris.Add(c); tris.Add(b); }
            else { tris.Add(a); tris.Add(b); tris.Add(c); }
        }

        /// <summary>
        /// The cap gets its own vertices with one flat normal, so it meets the side wall with a
        /// hard edge. Its uvs map the ellipse onto a disc centred at (0.5, 0.5).
        /// </summary>
        static void Cap(Ring r, List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs,
            List<int> tris, int segments, Vector3 n)
        {
            int start = verts.Count;
            verts.Add(new Vector3(r.cx, r.y, r.cz));
            normals.Add(n);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int s = 0; s <= segments; s++)
            {
                float theta = (s / (float)segments) * Mathf.PI * 2f;
                verts.Add(new Vector3(r.cx + r.rx * Mathf.Cos(theta), r.y, r.cz + r.rz * Mathf.Sin(theta)));
                normals.Add(n);
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(theta), 0.5f + 0.5f * Mathf.Sin(theta)));
            }
            for (int s = 0; s < segments; s++)
                AddTri(verts, normals, tris, start, start + 1 + s, start + 2 + s);
        }

        /// <summary>A limb hanging down local -y: neck collar, tapering length, drawn tip.
        /// depthScale shrinks the cross-section's z radius so a hand can be flat; belly puffs
        /// the middle of the length; tipScale widens the tip where the next part meets it; pert
        /// swells the upper part of the length, like a calf.</summary>
        public static Mesh Limb(float length, float r0, float r1, float depthScale = 1f, int segments = 14, float belly = 0f,
            float tipScale = 1f, float pert = 0f)
        {
            var rings = new List<Ring>();
            // A narrow collar, then a ring at 0.9 of r0 just below it, rounds the top into the
            // shaft.
            rings.Add(new Ring(0f, r0 * 0.45f, r0 * 0.45f * depthScale));
            rings.Add(new Ring(-0.012f, r0 * 0.9f, r0 * 0.9f * depthScale));
            const int stations = 8;
            for (int i = 0; i <= stations; i++)
            {
                float t = i / (float)stations;
                // belly follows sin(tπ), which peaks at mid-length. pert peaks at t = 0.3125 and
                // is zero from t = 0.625 on. With r0 0.1, r1 0.06 and belly 0.2, the middle radius
                // is 0.08 × 1.2 = 0.096.
                float radius = Mathf.Lerp(r0, r1, t) * (1f + belly * Mathf.Sin(t * Mathf.PI)
                    + pert * Mathf.Sin(Mathf.Min(1f, t * 1.6f) * Mathf.PI));
                rings.Add(new Ring(-Mathf.Lerp(0.02f, length - 0.02f, t), radius, radius * depthScale));
            }
            // Pulls the tip in to 0.85 and then 0.5 of r1 over a short distance before the bottom
            // cap closes it.
            rings.Add(new Ring(-length + 0.006f, r1 * 0.85f * tipScale, r1 * 0.85f * tipScale * depthScale));
            rings.Add(new Ring(-length, r1 * 0.5f * tipScale, r1 * 0.5f * tipScale * depthScale));
            return Build(rings, segments, uTile: 2f, vTile: 1f, capBottom: true, capTop: true, name: "Limb");
        }

        public static Mesh Ellipsoid(float rx, float ry, float rz, int segments = 14, int stacks = 10, string name = "Ellipsoid")
        {
            var rings = new List<Ring>();
            for (int i = 0; i <= stacks; i++)
            {
                float phi = (i / (float)stacks) * Mathf.PI;
                // phi runs from 0 to π, so cy goes from -ry up to +ry while the radii follow
                // sin(phi).
                float cy = -Mathf.Cos(phi) * ry;
                float sin = Mathf.Sin(phi);
                // The 0.0005 floor keeps the pole rings from collapsing to a point. No caps are
                // added, so those tiny rings leave the ends nearly closed.
                rings.Add(new Ring(cy, Mathf.Max(0.0005f, rx * sin), Mathf.Max(0.0005f, rz * sin)));
            }
            return Build(rings, segments, name: name);
        }

        /// <summary>Revolve a circle of radius minor around a circle of radius major.
        /// squashY flattens the tube vertically; normals are corrected to match.</summary>
        public static Mesh Torus(float major, float minor, float squashY = 1f, int segments = 24, int sides = 10)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float theta = (i / (float)segments) * Mathf.PI * 2f;
                var radial = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                for (int j = 0; j <= sides; j++)
                {
                    float phi = (j / (float)sides) * Mathf.PI * 2f;
                    var offRing = radial * Mathf.Cos(phi) + Vector3.up * Mathf.Sin(phi);
                    verts.Add(radial * major + new Vector3(offRing.x * minor, offRing.y * minor * squashY, offRing.z * minor));
                    // Squashing y needs the normal's y divided by squashY, as an inverse transpose
                    // would. At 0.5 the y component doubles before normalizing, and the 0.05 floor
                    // caps that growth at 20 times.
                    normals.Add(new Vector3(offRing.x, offRing.y / Mathf.Max(0.05f, squashY), offRing.z).normalized);
                    uvs.Add(new Vector2(i / (float)segments, j / (float)sides));
                }
            }
            int step = sides + 1;
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    // a and c step around the tube at one major angle, and b and d are the same
                    // points at the next angle.
                    int a = i * step + j, b = a + step, c = a + 1, d = b + 1;
                    AddTri(verts, normals, tris, a, b, c);
                    AddTri(verts, normals, tris, c, b, d);
                }
            var mesh = new Mesh { name = "Torus" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Positions take the full affine matrix and normals take its inverse transpose, which
        /// keeps them perpendicular under non-uniform scale. Normals change only when there is one
        /// per vertex. The same mesh is modified and returned.
        /// </summary>
        public static Mesh Transform(Mesh mesh, Matrix4x4 m)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var normalMatrix = m.inverse.transpose;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = m.MultiplyPoint3x4(v[i]);
                if (n.Length == v.Length) n[i] = normalMatrix.MultiplyVector(n[i]).normalized;
            }
            mesh.vertices = v;
            if (n.Length == v.Length) mesh.normals = n;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
