/*
 * Supplies cached meshes and small factories that create child GameObjects for avatar parts.
 * Cached keeps one mesh per string key in a static dictionary, and Ellipsoid builds that key from
 * the three radii, so equal sizes share a mesh. Mesh, Ell and Prim each create a child under a
 * parent, with a local position, rotation and scale and a renderer using the given shared
 * material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Small helpers for hand-building avatar geometry: shared ellipsoid meshes and
    /// child-transform factories, so every accessory is a few readable lines.
    /// </summary>
    public static class PartBuilder
    {
        private static readonly Dictionary<string, Mesh> meshCache = new();

        /// <summary>
        /// make is called only on a miss or when the cached mesh has been destroyed. Its result is
        /// renamed to the key and replaces the entry.
        /// </summary>
        public static Mesh Cached(string key, System.Func<Mesh> make)
        {
            if (meshCache.TryGetValue(key, out Mesh mesh) && mesh != null)
            {
                return mesh;
            }
            mesh = make();
            mesh.name = key;
            meshCache[key] = mesh;
            return mesh;
        }

        public static Mesh Ellipsoid(float rx, float ry, float rz)
        {
            // Radii are formatted to at most four decimals, so (0.1, 0.12, 0.1) becomes the key
            // ell0.1_0.12_0.1, and sizes differing below 0.0001 share one mesh.
            return Cached(string.Format("ell{0:0.####}_{1:0.####}_{2:0.####}", rx, ry, rz),
                () => Loft.Ellipsoid(rx, ry, rz, 14, 10, "Ellipsoid"));
        }

        public static Transform Mesh(Transform parent, string name, Mesh mesh, Material mat,
            Vector3 pos = default, Vector3 rotation = default, Vector3? stretch = null)
        {
            var go = new GameObject(name);
            // Passing false keeps the position, rotation and scale below as local offsets from the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localScale = stretch ?? Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        public static Transform Ell(Transform parent, string name, Material mat,
            Vector3 pos, float rx, float ry, float rz, Vector3 euler = default)
        {
            return Mesh(parent, name, Ellipsoid(rx, ry, rz), mat, pos, euler);
        }

        public static Transform Prim(PrimitiveType type, Transform parent, string name, Material mat,
            Vector3 pos, Vector3 scale, Vector3 rotation = default)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // The primitive's collider is removed so the part is visual only. DestroyImmediate
            // covers edit mode, where Destroy is not allowed.
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying) Object.Destroy(col);
                else Object.DestroyImmediate(col);
            }
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localScale = scale;
            return go.transform;
        }

        /// <summary>
        /// An empty transform at pos that other parts can be parented to and turned about.
        /// </summary>
        public static Transform Pivot(Transform parent, string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            return go.transform;
        }
    }
}
