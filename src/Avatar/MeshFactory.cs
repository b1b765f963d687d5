/*
 * Builds a closed, tapered cylinder mesh along +z. TaperedCylinder lays out the side wall as pairs
 * of base and tip vertices around the circle and stitches them into quads. It then calls AddCap
 * twice to close each end with a flat disc that has its own vertices and normal, so the rims show
 * hard edges.
 */
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>Closed-cylinder meshes built in code, growing along +Z. The radius
    /// interpolates r0 (base) to r1 (tip) along the length, which localScale on a plain
    /// Unity cylinder can't do.</summary>
    public static class MeshFactory
    {
        /// <summary>
        /// Fans segments triangles from a centre vertex to a rim of segments + 1 vertices, the last
        /// repeating the first. facingForward picks both the normal and the winding, so the base
        /// cap at z=0 reverses the fan and faces -z.
        /// </summary>
        static void AddCap(
            System.Collections.Generic.List<Vector3> verts,
            System.Collections.Generic.List<Vector3> normals,
            System.Collections.Generic.List<Vector2> uvs,
            System.Collections.Generic.List<int> tris,
            float radius,
            float z,
            int segments,
            bool facingForward)
        {
            int start = verts.Count;
            Vector3 normal = facingForward ? Vector3.forward : Vector3.back;

            verts.Add(new Vector3(0f, 0f, z));
            normals.Add(normal);
            uvs.Add(new Vector2(0.5f, 0.5f));

            for (int i = 0; i <= segments; i++)
            {
                float theta = (i / (float)segments) * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(theta) * radius, Mathf.Sin(theta) * radius, z));
                normals.Add(normal);
                uvs.Add(new Vector2(0.5f + Mathf.Cos(theta) * 0.5f, 0.5f + Mathf.Sin(theta) * 0.5f));
            }

            for (int i = 0; i < segments; i++)
            {
                int rim = start + 1 + i;
                int next = start + 2 + i;
                if (facingForward)
                {
                    tris.Add(start);
                    tris.Add(rim);
                    tris.Add(next);
                }
                else
                {
                    tris.Add(start);
                    tris.Add(next);
                    tris.Add(rim);
                }
            }
        }

        /// <summary>Radius r0 at z=0 tapering linearly to r1 at z=length. The side wall's
        /// normals tilt by atan((r0-r1)/length) so light reads the taper smoothly.</summary>
        public static Mesh TaperedCylinder(float length, float r0, float r1, int segments = 12)
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            // slope is the radius lost per unit length, and the Max guard avoids dividing by a
            // zero length. With r0 0.1, r1 0.05 and length 0.5 it is 0.1, which tilts every wall
            // normal about 5.7 degrees toward +z.
            float slope = (r0 - r1) / Mathf.Max(1e-4f, length);
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float theta = t * Mathf.PI * 2f;
                float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
                var wallNormal = new Vector3(cos, sin, slope).normalized;

                // Vertices are interleaved, so index 2i is the base and 2i + 1 the tip at angle
                // step i. The repeated seam column lets u reach 1.
                verts.Add(new Vector3(cos * r0, sin * r0, 0f));
                normals.Add(wallNormal);
                uvs.Add(new Vector2(t, 0f));
                verts.Add(new Vector3(cos * r1, sin * r1, length));
                normals.Add(wallNormal);
                uvs.Add(new Vector2(t, 1f));
            }
            for (int i = 0; i < segments; i++)
            {
                // Each quad joins columns i and i + 1 with a fixed winding instead of one derived
                // from the normals.
                int v = i * 2;
                tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                tris.Add(v + 1); tris.Add(v + 2); tris.Add(v + 3);
            }
            AddCap(verts, normals, uvs, tris, r0, 0f, segments, false);
            AddCap(verts, normals, uvs, tris, r1, length, segments, true);

            var mesh = new Mesh { name = "TaperedCylinder" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
