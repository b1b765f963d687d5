// Primitive objects of the UnityEngine stand-in (see README): GameObject.CreatePrimitive's meshes at
// Unity's sizes (cube 1, sphere diameter 1, capsule and cylinder 1x2x1, plane 10x10, quad 1x1, all
// centred on the origin), a default URP Lit material, and a collider added by the physics part.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static partial class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = SharedMesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            AddCollider(go, type);
            return go;
        }

        /// <summary>Implemented by the physics part of the stand-in: the primitive's collider.</summary>
        static partial void AddCollider(GameObject go, PrimitiveType type);

        /// <summary>The material new primitives wear, built once.</summary>
        internal static Material DefaultMaterial =>
            defaultMaterial != null ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

        /// <summary>The mesh every primitive of a type shares, built once.</summary>
        internal static Mesh SharedMesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                // Unity ships these meshes as fixed built-in assets, but this stub generates them,
                // so vertex counts and layouts differ. For example, Unity's sphere has 515
                // vertices, while this one has 17 rings of 25, or 425.
                case PrimitiveType.Sphere: b.Revolve(Arc(0.5f, 0f, 16), 24); break;
                case PrimitiveType.Capsule: b.Revolve(CapsuleProfile(), 24); break;
                case PrimitiveType.Cylinder: b.Cylinder(0.5f, 1f, 24); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                case PrimitiveType.Quad: b.Quad(); break;
            }
            return meshes[type] = b.ToMesh(type.ToString());
        }

        /// <summary>Rings (radius, height, normal) of a half-circle profile from the top pole to the bottom one.</summary>
        static List<(float r, float y, Vector2 n)> Arc(float radius, float centreY, int steps, int from = 0, int to = -1)
        {
            if (to < 0) to = steps;
            var rings = new List<(float, float, Vector2)>();
            for (int i = from; i <= to; i++)
            {
                float a = Mathf.PI * i / steps;
                var n = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                rings.Add((radius * n.x, centreY + radius * n.y, n));
            }
            return rings;
        }

        static List<(float r, float y, Vector2 n)> CapsuleProfile()
        {
            var rings = Arc(0.5f, 0.5f, 16, 0, 8);  // top cap down to its equator
            rings.AddRange(Arc(0.5f, -0.5f, 16, 8, 16)); // bottom cap from its equator down
            return rings;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 u) { v.Add(p); n.Add(normal); uv.Add(u); return v.Count - 1; }

            /// <summary>A triangle wound clockwise seen from the side its normals face (Unity's front face); slivers are dropped.</summary>
            void Tri(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (face.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(face, n[a] + n[b] + n[c]) < 0f) (b, c) = (c, b);
                t.Add(a); t.Add(b); t.Add(c);
            }

            void QuadTris(int a, int b, int c, int d) { Tri(a, b, c); Tri(b, d, c); }

            public void Cube()
            {
                Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                foreach (Vector3 nf in normals)
                {
                    Vector3 u = Mathf.Abs(nf.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, nf);
                    Vector3 w = Vector3.Cross(nf, u);
                    Vector3 c = nf * 0.5f;
                    int i0 = Add(c - u * 0.5f - w * 0.5f, nf, new Vector2(0f, 0f));
                    int i1 = Add(c + u * 0.5f - w * 0.5f, nf, new Vector2(1f, 0f));
                    int i2 = Add(c - u * 0.5f + w * 0.5f, nf, new Vector2(0f, 1f));
                    int i3 = Add(c + u * 0.5f + w * 0.5f, nf, new Vector2(1f, 1f));
                    QuadTris(i0, i1, i2, i3);
                }
            }

            /// <summary>A surface of revolution about the Y axis through the profile rings.</summary>
            public void Revolve(List<(float r, float y, Vector2 n)> rings, int segments)
            {
                int stride = segments + 1;
                int start = v.Count;
                for (int j = 0; j < rings.Count; j++)
                    for (int k = 0; k <= segments; k++)
                    {
                        float a = 2f * Mathf.PI * k / segments;
                        float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                        var (r, y, pn) = rings[j];
                        Add(new Vector3(r * cos, y, r * sin), new Vector3(pn.x * cos, pn.y, pn.x * sin),
                            new Vector2((float)k / segments, 1f - (float)j / (rings.Count - 1)));
                    }
                for (int j = 0; j + 1 < rings.Count; j++)
                    for (int k = 0; k < segments; k++)
                    {
                        int a = start + j * stride + k;
                        QuadTris(a, a + 1, a + stride, a + stride + 1);
                    }
            }

            public void Cylinder(float radius, float halfHeight, int segments)
            {
                Revolve(new List<(float, float, Vector2)> { (radius, halfHeight, new Vector2(1f, 0f)), (radius, -halfHeight, new Vector2(1f, 0f)) }, segments);
                foreach (float side in new[] { 1f, -1f })
                {
                    var nc = new Vector3(0f, side, 0f);
                    int centre = Add(nc * halfHeight, nc, new Vector2(0.5f, 0.5f));
                    int first = v.Count;
                    for (int k = 0; k <= segments; k++)
                    {
                        float a = 2f * Mathf.PI * k / segments;
                        Add(new Vector3(radius * Mathf.Cos(a), side * halfHeight, radius * Mathf.Sin(a)), nc,
                            new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                    }
                    for (int k = 0; k < segments; k++) Tri(centre, first + k, first + k + 1);
                }
            }

            public void Grid(float size, int cells)
            {
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++)
                        Add(new Vector3(size * ((float)i / cells - 0.5f), 0f, size * ((float)j / cells - 0.5f)), Vector3.up,
                            new Vector2(1f - (float)i / cells, 1f - (float)j / cells));
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++)
                    {
                        int a = j * (cells + 1) + i;
                        QuadTris(a, a + 1, a + cells + 1, a + cells + 2);
                    }
            }

            /// <summary>A 1x1 square in the XY plane, facing -Z (towards a camera looking along +Z).</summary>
            public void Quad()
            {
                int a = Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                int b = Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                int c = Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                int d = Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                QuadTris(a, b, c, d);
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                return m;
            }
        }
    }
}
