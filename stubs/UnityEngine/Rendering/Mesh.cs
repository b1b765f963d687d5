// Stand-in for UnityEngine.Mesh (part of the UnityEngine stand-in, see README): vertex channels and
// sub-mesh triangles with Unity's checks, real RecalculateNormals (area-weighted) and RecalculateBounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector2[][] m_UVs = { Array.Empty<Vector2>() };
        Color32[] m_Colors = Array.Empty<Color32>();
        List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds m_Bounds;
        IndexFormat m_IndexFormat = IndexFormat.UInt16;

        public Mesh() { }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.m_UVs = (Vector2[][])m_UVs.Clone();
            copy.m_SubMeshes = new List<int[]>(m_SubMeshes);
            return copy;
        }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && m_Vertices.Length > 65535)
                {
                    Debug.LogError("Mesh \"" + name + "\" has more than 65535 vertices; it needs IndexFormat.UInt32.");
                    return;
                }
                m_IndexFormat = value;
            }
        }

        public int vertexCount => m_Vertices.Length;
        public int subMeshCount => m_SubMeshes.Count;
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without Read/Write
        /// enabled, or uploaded with UploadMeshData(true), reports false.
        /// </summary>
        public bool isReadable => true;

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        /// <summary>No GPU buffers exist here, so there is nothing to optimise.</summary>
        public void MarkDynamic() { }

        /// <summary>Drops every vertex channel and all triangles.</summary>
        public void Clear(bool keepVertexLayout = true)
        {
            // keepVertexLayout is ignored in this stub; in Unity it decides whether the vertex
            // attribute layout survives the clear.
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_UVs = new[] { Array.Empty<Vector2>() };
            m_Colors = Array.Empty<Color32>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = default;
        }

        // ---- vertices (getters hand back copies, as in Unity) ----

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => SetVertexArray(value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone());
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices?.ToArray() ?? Array.Empty<Vector3>());
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        void SetVertexArray(Vector3[] v)
        {
            if (v.Length > 65535 && m_IndexFormat == IndexFormat.UInt16)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices (set indexFormat to UInt32).");
                return;
            }
            foreach (int[] tris in m_SubMeshes)
                foreach (int i in tris)
                    if (i >= v.Length)
                    {
                        Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        return;
                    }
            int n = v.Length;
            if (n != m_Vertices.Length)
            {
                // Other channels follow the new vertex count, keeping what fits.
                m_Normals = Resize(m_Normals, n);
                m_Colors = Resize(m_Colors, n);
                for (int c = 0; c < m_UVs.Length; c++) m_UVs[c] = Resize(m_UVs[c], n);
            }
            m_Vertices = v;
        }

        static T[] Resize<T>(T[] a, int n)
        {
            if (a.Length == 0 || a.Length == n) return a;
            Array.Resize(ref a, n);
            return a;
        }

        bool CheckChannel(int length, string channel)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set { var a = value ?? Array.Empty<Vector3>(); if (CheckChannel(a.Length, "normals")) m_Normals = (Vector3[])a.Clone(); }
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;

        public Vector2[] uv
        {
            get => (Vector2[])m_UVs[0].Clone();
            set => SetUVs(0, value);
        }

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv channel must be 0..7.");
            var a = uvs == null ? Array.Empty<Vector2>() : (Vector2[])uvs.Clone();
            if (!CheckChannel(a.Length, "uv")) return;
            if (channel >= m_UVs.Length)
            {
                int old = m_UVs.Length;
                Array.Resize(ref m_UVs, channel + 1);
                for (int c = old; c < m_UVs.Length; c++) m_UVs[c] = Array.Empty<Vector2>();
            }
            m_UVs[channel] = a;
        }

        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set { var a = value ?? Array.Empty<Color32>(); if (CheckChannel(a.Length, "colors")) m_Colors = (Color32[])a.Clone(); }
        }

        // ---- triangles ----

        /// <summary>All sub-meshes' triangles, concatenated; assigning makes a single sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] t in m_SubMeshes) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                var t = value ?? Array.Empty<int>();
                if (!CheckTriangles(t)) return;
                m_SubMeshes = new List<int[]> { (int[])t.Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // A negative index throws, as in Unity, but an index at or past subMeshCount grows the
            // sub-mesh list here with empty entries, where Unity throws because subMeshCount must
            // be raised first.
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid sub-mesh index.");
            var t = triangles ?? Array.Empty<int>();
            if (!CheckTriangles(t)) return;
            while (m_SubMeshes.Count <= submesh) m_SubMeshes.Add(Array.Empty<int>());
            m_SubMeshes[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        bool CheckTriangles(int[] t)
        {
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in t)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            return true;
        }

        // ---- derived data ----

        /// <summary>Per-vertex normals from the triangles: area-weighted face normals summed and normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    // Clockwise front faces (Unity's winding): the cross product's length is twice the area.
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face;
                    n[t[i + 1]] += face;
                    n[t[i + 2]] += face;
                }
            // Normalised by hand: tiny meshes have face areas far below Vector3.normalized's epsilon.
            for (int i = 0; i < n.Length; i++)
            {
                double len = Math.Sqrt((double)n[i].x * n[i].x + (double)n[i].y * n[i].y + (double)n[i].z * n[i].z);
                n[i] = len > 0.0 ? new Vector3((float)(n[i].x / len), (float)(n[i].y / len), (float)(n[i].z / len)) : Vector3.zero;
            }
            m_Normals = n;
        }

        /// <summary>The box around every vertex.</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
