using UnityEngine;

namespace ValviRo.World
{
    // Wave-animated ocean surface plus a line of shore foam - client-side
    // polish only (no colliders, no server involvement).
    public class WaterSurface : MonoBehaviour
    {
        [SerializeField] private float seaLevel = -1f;
        [SerializeField] private Vector2 xRange = new Vector2(-200f, 240f);
        [SerializeField] private Vector2 zRange = new Vector2(-190f, 250f);

        // Island centre in XZ - the shore foam ring is traced outward from here.
        [SerializeField] private Vector2 islandCenter = new Vector2(20f, 34f);
        [SerializeField] private Material waterMaterial;
        [SerializeField] private Material foamMaterial;

        // Subdivided grid (100×100 = 10,201 verts) displaced per frame by
        // layered sine waves.
        [SerializeField] private int cellsX = 100;
        [SerializeField] private int cellsZ = 100;
        private Mesh waveMesh;
        private Vector3[] baseVerts, verts;

        private Mesh foamMesh;
        private Vector3[] foamBase, foamVerts;
        private Color32[] foamColors;
        private int foamRows;

        private void Start()
        {
            BuildWaveGrid();
            BuildFoam();
        }

        // The grid is built in the object's local frame from world XZ ranges
        // (the ocean object itself is never moved or rotated here), so the
        // per-frame sin arguments below can use those coordinates directly.
        private void BuildWaveGrid()
        {
            int vx = cellsX + 1, vz = cellsZ + 1;
            baseVerts = new Vector3[vx * vz];
            verts = new Vector3[vx * vz];
            var uv = new Vector2[vx * vz];
            var tris = new int[cellsX * cellsZ * 6];

            for (int j = 0; j < vz; j++)
            {
                for (int i = 0; i < vx; i++)
                {
                    // Vertices are spaced evenly across the ranges; with the defaults a cell is
                    // 440/100 = 4.4 m on each axis.
                    float x = Mathf.Lerp(xRange.x, xRange.y, i / (float)cellsX);
                    float z = Mathf.Lerp(zRange.x, zRange.y, j / (float)cellsZ);
                    baseVerts[j * vx + i] = new Vector3(x, seaLevel, z);
                    // ~20m tile repeat for the shader's detail.
                    uv[j * vx + i] = new Vector2(x * 0.05f, z * 0.05f);
                }
            }

            int t = 0;
            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    // v0..v3 are the corners of one cell, v2 and v3 being one row up in z; the two
                    // triangles share the v1–v2 diagonal.
                    int v0 = j * vx + i, v1 = v0 + 1, v2 = v0 + vx, v3 = v2 + 1;
                    tris[t++] = v0; tris[t++] = v2; tris[t++] = v1;
                    tris[t++] = v1; tris[t++] = v2; tris[t++] = v3;
                }
            }

            // 32-bit indices are needed because 101×101 = 10,201 vertices is fine in 16 bits, but
            // larger cellsX/cellsZ values would pass 65,535.
            waveMesh = new Mesh { name = "OceanWaves", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            waveMesh.MarkDynamic();
            waveMesh.vertices = baseVerts;
            waveMesh.uv = uv;
            waveMesh.triangles = tris;
            waveMesh.RecalculateBounds();
            waveMesh.RecalculateNormals();

            var go = new GameObject("WaveGrid");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = waveMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = waterMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Indices run 0..foamRows-1; callers pass r % foamRows, so the last row reuses row 0's
        /// direction and closes the ring.
        /// </summary>
        private Vector3 ShoreDir(int r)
        {
            // Direction of foam row r around the full circle.
            float a = r / (float)foamRows * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        private float ShoreRadius(Vector3 dir)
        {
            var t = Terrain.activeTerrain;
            // Without an active terrain every direction gets a fixed 110 m radius, giving a plain
            // circle.
            if (t == null) return 110f;
            // 0.5m steps so a single coarse hop can't overshoot the shoreline.
            for (float r = 60f; r < 280f; r += 0.5f)
            {
                var p = new Vector3(islandCenter.x, 0f, islandCenter.y) + dir * r;
                // The first sample below sea level plus 2 cm counts as shore; the search starts at
                // 60 m, so a shore nearer the centre is never found.
                if (t.SampleHeight(p) + t.transform.position.y < seaLevel + 0.02f)
                    return r;
            }
            // If no water is found within 280 m, the foam sits at the outer search limit.
            return 280f;
        }

        private void BuildFoam()
        {
            if (foamMaterial == null) return;

            // 240 segments (1.5° steps) so the foam ring reads as a line
            // following the coast.
            foamRows = 240;
            foamBase = new Vector3[(foamRows + 1) * 2];
            foamVerts = new Vector3[(foamRows + 1) * 2];
            foamColors = new Color32[(foamRows + 1) * 2];
            var uv = new Vector2[(foamRows + 1) * 2];
            var tris = new int[foamRows * 6];

            var centerY = new Vector3(islandCenter.x, seaLevel + 0.03f, islandCenter.y);
            for (int r = 0; r <= foamRows; r++)
            {
                // Row foamRows sits at the same place as row 0 but has its own vertices, so UV v
                // keeps rising (r*0.35) with no wrap seam.
                Vector3 dir = ShoreDir(r % foamRows);
                float shore = ShoreRadius(dir);
                // Reaches 1 m out on the wet side of the shoreline and 2.5 m up
                // the dry side, so wave run-up has foam to ride up the beach.
                foamBase[r * 2] = centerY + dir * (shore + 1f);
                foamBase[r * 2 + 1] = centerY + dir * (shore - 2.5f);
                uv[r * 2] = new Vector2(0f, r * 0.35f);
                uv[r * 2 + 1] = new Vector2(1f, r * 0.35f);
            }

            int t = 0;
            for (int r = 0; r < foamRows; r++)
            {
                int a0 = r * 2, a1 = a0 + 1, b0 = a0 + 2, b1 = a0 + 3;
                tris[t++] = a0; tris[t++] = a1; tris[t++] = b0;
                tris[t++] = a1; tris[t++] = b1; tris[t++] = b0;
            }

            foamMesh = new Mesh { name = "ShoreFoam" };
            foamMesh.MarkDynamic();
            foamMesh.vertices = foamBase;
            foamMesh.uv = uv;
            foamMesh.triangles = tris;
            foamMesh.RecalculateBounds();

            var go = new GameObject("ShoreFoam");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = foamMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = foamMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private void Update()
        {
            AnimateWaves();
            AnimateFoam();
        }

        private void AnimateWaves()
        {
            if (waveMesh == null) return;

            int vx = cellsX + 1, vz = cellsZ + 1;
            float t = Time.time;
            for (int j = 0; j < vz; j++)
            {
                for (int i = 0; i < vx; i++)
                {
                    Vector3 b = baseVerts[j * vx + i];
                    // Taper the displacement to zero at the patch edge (last
                    // ~4 cells) so the grid's border stays flat.
                    float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(i, vx - 1 - i),
                                                         Mathf.Min(j, vz - 1 - j)) / 4f);
                    // The amplitudes add to at most 0.09+0.07+0.03 = 0.19 m above or below
                    // seaLevel.
                    float w = Mathf.Sin(b.x * 0.09f + t * 0.9f) * 0.09f
                            + Mathf.Sin(b.z * 0.11f + b.x * 0.05f - t * 0.7f) * 0.07f
                            + Mathf.Sin((b.x + b.z) * 0.21f + t * 1.6f) * 0.03f;
                    b.y += w * edge;
                    verts[j * vx + i] = b;
                }
            }
            waveMesh.vertices = verts;
            waveMesh.RecalculateNormals();
        }

        private void AnimateFoam()
        {
            if (foamMesh == null) return;

            float t = Time.time;
            for (int r = 0; r <= foamRows; r++)
            {
                Vector3 dir = ShoreDir(r % foamRows);
                float phase = Mathf.Sin(t * 0.75f + r * 0.11f) * 0.5f + 0.5f;
                // Phase 0..1 maps wash to +0.6..-2.0 m along the outward direction, so the band
                // slides 0.6 m out to 2 m inland.
                float wash = -(phase * 2.6f - 0.6f);
                foamVerts[r * 2] = foamBase[r * 2] + dir * wash;
                foamVerts[r * 2 + 1] = foamBase[r * 2 + 1] + dir * wash;

                byte dryA = 0;
                // The dry edge is always transparent and the wet edge ranges from 25% to 100%
                // alpha, so the foam fades out up the beach.
                byte wetA = (byte)(255f * Mathf.Clamp01(0.25f + phase * 0.75f));
                foamColors[r * 2] = new Color32(255, 255, 255, wetA);
                foamColors[r * 2 + 1] = new Color32(255, 255, 255, dryA);
            }
            // Bounds are not recalculated, so the mesh keeps the bounds built from foamBase; the
            // wash moves the vertices at most 2 m.
            foamMesh.vertices = foamVerts;
            foamMesh.colors32 = foamColors;
        }
    }
}
