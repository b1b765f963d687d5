using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using ValviRo.Economy;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Fully procedural cannabis.
    /// No model assets: the bud is an overlapping-lobe surface, the leaf a bent blade, the trichomes
    /// small flakes - all seeded from the strain's look and textured from one generated atlas per strain.
    ///
    /// The atlas has four regions: calyx (unit bud detail), leaf, hair (pistils) and stem. Every part's UV is
    /// mapped into its own region, so a bud never samples a leaf or stem texel by accident.
    /// </summary>
    public static partial class WeedModels
    {
        /// <summary>
        /// Each region is inset 0.02 from its quadrant edges, so mip filtering near a UV border
        /// blends mostly texels of the same region.
        /// </summary>
        static readonly Rect CalyxUv = new Rect(0.02f, 0.02f, 0.46f, 0.46f);
        static readonly Rect LeafUv = new Rect(0.52f, 0.02f, 0.46f, 0.46f);
        static readonly Rect HairUv = new Rect(0.02f, 0.52f, 0.46f, 0.46f);
        static readonly Rect StemUv = new Rect(0.52f, 0.52f, 0.46f, 0.46f);

        static readonly Dictionary<string, Texture2D> atlases = new Dictionary<string, Texture2D>();

        // ---------------------------------------------------- value noise

        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 144665;
                // Integer hash: multiply-xorshift mixing of the lattice coordinates and seed;
                // unchecked lets the products wrap instead of throwing.
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h ^= (int)((uint)h >> 16);
                // Keeps the low 24 bits and divides by 2^24-1, so the result lies in [0,1]
                // inclusive.
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        static float ValueNoise(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep fade (3f^2 - 2f^3) gives zero slope at lattice points, so cell borders
            // show no creases.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// Three octaves with weights 0.55 + 0.3 + 0.15 = 1, so the result stays in [0,1]; the +7
        /// and +13 seed offsets decorrelate the octaves.
        /// </summary>
        public static float Fbm(float x, float y, int seed) =>
            ValueNoise(x, y, seed) * 0.55f + ValueNoise(x * 2.1f, y * 2.1f, seed + 7) * 0.3f +
            ValueNoise(x * 4.3f, y * 4.3f, seed + 13) * 0.15f;

        // ------------------------------------------------------- atlas

        public static Texture2D Atlas(string strainId)
        {
            // A cached texture that was destroyed compares equal to null under Unity's overloaded
            // ==, so it is rebuilt rather than returned.
            if (atlases.TryGetValue(strainId, out var cached) && cached != null)
                return cached;

            var look = StrainDatabase.LookOf(strainId);
            // strainId.GetHashCode() is randomized per process on .NET Core and stable only within
            // one run, so the atlas and every mesh seed derived this way can differ between runs;
            // within a run the same strain always yields the same seed, masked to 0..65535.
            int seed = strainId.GetHashCode() & 0xFFFF;
            const int N = 256;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "WeedAtlas_" + strainId };
            // Clamp stops the regions at the atlas edge from wrapping onto the opposite region
            // when sampled near 0 or 1.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;

            var px = new Color32[N * N];
            var freezeTint = new Color(0.93f, 0.95f, 0.9f);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // atlas is addressed in "uv" space: (u,v) with v up
                    float u = (x + 0.5f) / N, v = (y + 0.5f) / N;
                    Color col;

                    // Quadrants: u<0.5,v<0.5 calyx; u>=0.5,v<0.5 leaf; u<0.5,v>=0.5 hair; the rest
                    // stem - matching CalyxUv, LeafUv, HairUv, StemUv.
                    if (u < 0.5f && v < 0.5f)
                    {
                        // CALYX: overlapping unit buds, calyx colour shifting to the tip colour.
                        float cu = u * 2f, cv = v * 2f;
                        float nse = Fbm(cu * 9f, cv * 9f, seed);
                        col = Color.Lerp(look.calyx,
                                         look.calyxTip,
                                         Mathf.Clamp01(Mathf.SmoothStep(0.45f, 1f, cv) * 0.75f + (nse - 0.5f) * 0.5f));
                        // Brightness ranges 0.62..1.12 with noise, so colour channels can exceed 1
                        // before being written as Color32.
                        col *= 0.62f + 0.5f * nse;
                        float tick = Mathf.Abs(Mathf.Sin(cu * Mathf.PI * 3f + nse * 2f));
                        col *= 0.86f + 0.14f * tick;
                        col = Color.Lerp(col, freezeTint, look.frost * 0.12f * Hash(x, y, seed + 41));
                        // Sparse frost speckles: with frost=1 about 7% of texels get a strong
                        // blend toward freezeTint.
                        if (Hash(x, y, seed + 99) < look.frost * 0.07f)
                            col = Color.Lerp(col, freezeTint, 0.5f + 0.4f * Hash(x, y, seed + 3));
                    }
                    else if (u >= 0.5f && v < 0.5f)
                    {
                        // LEAF: veined blade with a bright midrib
                        float lu = (u - 0.5f) * 2f, lv = v * 2f;
                        float vein = Fbm(lu * 6f, lv * 12f, seed + 21);
                        col = look.leaf * (0.72f + 0.4f * vein);
                        // Midrib brightness peaks at lu=0.5 and falls to zero once |lu-0.5|
                        // reaches 1/14, about 0.07.
                        float spine = 1f - Mathf.Clamp01(Mathf.Abs(lu - 0.5f) * 14f);
                        col = Color.Lerp(col, look.leaf * 1.4f, spine * 0.45f);
                        // Darkens the blade edges by up to 25% beyond |lu-0.5|=0.38.
                        col *= 1f - Mathf.Clamp01((Mathf.Abs(lu - 0.5f) - 0.38f) * 6f) * 0.25f;
                        col = Color.Lerp(col, freezeTint, look.frost * 0.1f * Hash(x, y, seed + 61));
                        if (Hash(x, y, seed + 51) < look.frost * 0.08f) col = Color.Lerp(col, freezeTint, 0.55f);
                    }
                    else if (u < 0.5f)
                    {
                        // HAIR: pistil colour streaks.
                        float r = (u) * 2f, q = (v - 0.5f) * 2f;
                        float streak = ValueNoise(r * 14f, 0.5f, seed + 5);
                        col = Color.Lerp(look.pistil * 1.1f, look.pistil * new Color(0.62f, 0.45f, 0.36f), Mathf.Clamp01(streak * 1.3f - 0.2f + q * 0.3f));
                        col *= 0.88f + 0.24f * ValueNoise(r * 30f, q * 6f, seed + 9);
                    }
                    else
                    {
                        // stem
                        float su = (u - 0.5f) * 2f, sv = (v - 0.5f) * 2f;
                        col = Color.Lerp(new Color(0.55f, 0.6f, 0.36f), new Color(0.62f, 0.55f, 0.38f),
                                         ValueNoise(su * 4f, sv * 10f, seed + 17));
                    }

                    // Opaque alpha on every texel, including regions that could be left blended.
                    col.a = 1f;
                    px[y * N + x] = col;
                }
            }

            tex.SetPixels32(px);
            // true regenerates the mip chain, which trilinear filtering samples; the texture stays
            // readable.
            tex.Apply(true);
            atlases[strainId] = tex;
            return tex;
        }

        /// <summary>The strain's atlas on the shared avatar PBR material.</summary>
        public static Material Material(string strainId) => AvatarMaterials.Textured(Atlas(strainId), Color.white, 0.32f, 0f);

        // ------------------------------------------------- geometry

        static Vector2 In(Rect r, float s, float t) => new Vector2(r.x + r.width * Mathf.Clamp01(s), r.y + r.height * Mathf.Clamp01(t));

        // ============================================================ BUILDER

        class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(4096);
            public readonly List<Vector2> uv = new List<Vector2>(4096);
            public readonly List<int> t = new List<int>(12288);

            public int Add(Vector3 p, Vector2 u) { v.Add(p); uv.Add(u); return v.Count - 1; }
            public void Tri(int a, int b, int c) { t.Add(a); t.Add(b); t.Add(c); }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // 16-bit indices address at most 65535 vertices; above 65000 the mesh switches to
                // 32-bit indices, set before the data so SetTriangles accepts them.
                if (v.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
                m.SetVertices(v);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.SetNormals(Normals());
                m.RecalculateBounds();
                return m;
            }

            // Smooth-shaded normals: area-weighted face normals accumulated per vertex; shared vertices give the
            // rounded shading the bud wants while unshared flake vertices stay flat.
            Vector3[] Normals()
            {
                var n = new Vector3[v.Count];
                for (int i = 0; i < t.Count; i += 3)
                {
                    // Cross-product length is twice the triangle area, giving the area weighting;
                    // the 1e6 factor lifts millimetre-scale triangles clear of float underflow.
                    var cross = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]) * 1e6f;
                    // Degenerate triangles are skipped so they add no arbitrary direction.
                    if (cross.sqrMagnitude < 1e-12f) continue;
                    n[t[i]] += cross; n[t[i + 1]] += cross; n[t[i + 2]] += cross;
                }
                for (int i = 0; i < n.Length; i++)
                {
                    float m = n[i].magnitude;
                    // A vertex used by no valid triangle falls back to up instead of a NaN from a
                    // zero division.
                    n[i] = m > 1e-9f ? n[i] / m : Vector3.up;
                }
                return n;
            }
        }

        static void Sweep(Builder b, IList<Vector3> path, IList<float> radius, int sides, Rect region, Vector3 up)
        {
            int startIndex = b.v.Count;
            int count = path.Count;

            for (int i = 0; i < count; i++)
            {
                // Central difference for the tangent, one-sided at the ends; a path needs at least
                // two points, or count-1 in the UV divide is zero.
                Vector3 tangent = (path[Mathf.Min(count - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                if (tangent.sqrMagnitude < 1e-8f) tangent = Vector3.up;
                Vector3 side = Vector3.Cross(tangent, up);
                // When the tangent is parallel to up the cross product vanishes, so right is used
                // as a backup reference.
                if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tangent, Vector3.right);
                side.Normalize();
                Vector3 fwd = Vector3.Cross(side, tangent);
                // sides+1 vertices per ring: the seam vertex repeats the first position with u=1
                // so the texture does not wrap backwards.
                for (int s = 0; s <= sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    b.Add(path[i] + (side * Mathf.Cos(a) + fwd * Mathf.Sin(a)) * radius[i],
                          In(region, s / (float)sides, i / (float)(count - 1)));
                }
            }

            int rowV = sides + 1;
            for (int i = 0; i < count - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // rowV is the ring stride; bb is the same column one ring further along the
                    // path.
                    int a = startIndex + i * rowV + s, bb = a + rowV;
                    b.Tri(a, bb, a + 1);
                    b.Tri(a + 1, bb, bb + 1);
                }
        }

        // -------------------------------------------- bud (per strain)

        struct Lobe
        {
            public Vector3 origin;  // on the stem
            public Vector3 axis;    // unit, outward
            public Vector3 side, fwd; // orthonormal frame about axis

            public Lobe(Vector3 origin, Vector3 axis, float length, float radius, int seed)
            {
                this.origin = origin;
                this.axis = axis.normalized;
                // Picks a reference that is not nearly parallel to the axis, so the frame never
                // degenerates.
                side = Vector3.Cross(this.axis, Mathf.Abs(this.axis.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
                fwd = Vector3.Cross(side, this.axis).normalized;
                this.length = length;
                this.radius = radius;
                this.seed = seed;
            }

            public float length, radius;
            public int seed;

            // Angular lump: denser strains get a smoother, less lumpy surface.
            public float Lump(float t, float ang, float density) =>
                1f + (Fbm(t * 3.2f + 3f, ang * 1.1f, seed) - 0.5f) * 0.42f * 2f * (1.25f - density * 0.5f);

            // Surface point at axial fraction t \in [0,1] and angle a around axis; returns position, writes outward normal.
            // The angular lump keeps it an organic shape rather than a tube.
            public Vector3 At(float t, float a, float scale, float density, out Vector3 outward)
            {
                outward = side * Mathf.Cos(a) + fwd * Mathf.Sin(a);
                // Radius follows Profile(t), which is 0 at both ends, so each lobe closes to a
                // point at base and tip.
                return origin + axis * (t * length) + outward * (radius * Profile(t) * Lump(t, a, density) * scale);
            }

            /// <summary>
            /// Used only as a relative weight to split detail counts between lobes, not a true
            /// surface area.
            /// </summary>
            public float Area => length * radius;
        }

        public static Mesh Bud(string strainId, int variant = 0) =>
            PartBuilder.Cached($"bud_{strainId}_{variant}", () => MakeBud(strainId, variant));

        static Mesh MakeBud(string strainId, int variant)
        {
            var look = StrainDatabase.LookOf(strainId);
            // Deterministic per (strain, variant), so the cached mesh and any rebuild agree in one
            // run.
            System.Random rng = new System.Random((strainId.GetHashCode() & 0xFFFF) * 31 + variant * 977 + 5);
            var b = new Builder();

            // The strain's look sets the size.
            float L = 0.030f * look.length * (0.90f + (float)rng.NextDouble() * 0.2f);
            // Dividing by sqrt(length) keeps longer strains slimmer: length 4 halves the radius.
            float R = 0.0098f * Mathf.Lerp(0.9f, 1.08f, look.density) / Mathf.Sqrt(look.length);

            var lobes = new List<Lobe>();
            // a main cola plus two or three side lobes
            lobes.Add(new Lobe(Vector3.zero, new Vector3(((float)rng.NextDouble() - 0.5f) * 0.15f, 1f, ((float)rng.NextDouble() - 0.5f) * 0.15f), L, R, rng.Next(1000)));
            // Two or three side lobes, spread evenly in yaw with +/-0.4 rad jitter.
            int extra = 2 + rng.Next(2);
            float yaw0 = (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < extra; i++)
            {
                float ang = yaw0 + i * (Mathf.PI * 2f / extra) + ((float)rng.NextDouble() - 0.5f) * 0.8f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                float frac = Mathf.Lerp(0.12f, 0.42f, (float)rng.NextDouble()); // how far along the main lobe it branches off
                float len = Mathf.Lerp(0.42f, 0.62f, (float)rng.NextDouble());
                // the side lobe starts inside the main lobe at its radius at `frac`
                Vector3 origin = new Vector3(0f, frac * L, 0f) + dir * (R * Profile(frac) * 0.35f);
                // Denser strains get a more upright side lobe: up weight 2.2 versus 1.4 against a
                // unit outward direction.
                Vector3 axis = Vector3.up * Mathf.Lerp(1.4f, 2.2f, look.density) + dir;
                lobes.Add(new Lobe(origin, axis.normalized,
                                   L * len * 1.05f,
                                   R * Mathf.Lerp(0.6f, 0.75f, len),
                                   rng.Next(1000)));
            }

            float area = 0f;
            foreach (var l in lobes) area += l.Area;
            // The scale for the lobe's base surface, 0.6..0.82 by density, so calyxes placed at
            // 0.68..0.86 sit slightly outside it.
            float surfaceScale = Mathf.Lerp(0.6f, 0.82f, look.density);

            // Cumulative profile over 64 steps, so calyx placements follow the lobe's girth along its length.
            float[] branchProfile = new float[65];
            // Midpoint samples; branchProfile[64] is the total, so index i holds the girth summed
            // over the first i of 64 steps.
            for (int i = 1; i <= 64; i++) branchProfile[i] = branchProfile[i - 1] + Profile((i - 0.5f) / 64f);

            foreach (var lobe in lobes)
            {
                Vector3 p, normal;

                int start = b.v.Count;
                for (int ti = 0; ti <= 14; ti++)
                {
                    float t = ti / 14f;
                    for (int ai = 0; ai <= 14; ai++)
                    {
                        float ang = ai / 14f * Mathf.PI * 2f;
                        p = lobe.At(t, ang, surfaceScale, look.density, out normal);
                        // Only v 0.2..0.5 of the calyx region is used here, not its full height.
                        b.Add(p, In(CalyxUv, ai / 14f, 0.2f + t * 0.3f));
                    }
                }

                for (int i = 0; i < 14; i++)
                    for (int j = 0; j < 14; j++)
                    {
                        // 15 vertices per ring (14 segments plus seam); a1 is the same column on
                        // the next ring.
                        int a0 = start + i * 15 + j, a1 = a0 + 14 + 1;
                        b.Tri(a0, a1, a0 + 1);
                        b.Tri(a0 + 1, a1, a1 + 1);
                    }

                // Calyx count is shared by area among lobes and scales with density and length; it
                // can round to 0 for a small lobe.
                int kCalyx = Mathf.RoundToInt(Mathf.Lerp(200f, 300f, look.density) * look.length * lobe.Area / area * 1.25f);
                for (int k = 0; k < kCalyx; k++)
                {
                    // every third calyx is a larger one that stands further out from the bud
                    bool cigar = (k % 3) == 0;
                    // Inverse-CDF placement: stratified evenly over cumulative girth, so more
                    // calyxes land where the lobe is thickest.
                    float hw = (k + 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.8f) / kCalyx * branchProfile[64];
                    int seg = 1; while (seg < 64 && branchProfile[seg] < hw) seg++;
                    // Linear interpolation inside the found step, then mapped into 0.05..0.97 to
                    // stay off the pointed ends.
                    float t = Mathf.Lerp(0.05f, 0.97f, (seg - 1 + Mathf.InverseLerp(branchProfile[seg - 1], branchProfile[seg], hw)) / 64f);
                    // 2.39996 rad is the golden angle, so successive calyxes spiral without lining
                    // up in rows.
                    float ang = k * 2.39996f + ((float)rng.NextDouble() - 0.5f) * 0.5f;
                    p = lobe.At(t, ang, Mathf.Lerp(0.68f, 0.86f, look.density) * (cigar ? 1.08f : 1f), look.density, out normal);
                    // larger ones stand up and away, the others press in along the bud surface.
                    Vector3 calyxDir = normal * Mathf.Lerp(cigar ? 1.2f : 0.7f, 0.45f, t) + lobe.axis * Mathf.Lerp(0.7f, 1.3f, t) + RandomDirection(rng) * 0.45f;
                    Vector3 axis = calyxDir.normalized;
                    float len = Mathf.Lerp(0.55f, 1.0f, Profile(t)) * (0.7f + (float)rng.NextDouble() * 0.6f) * (cigar ? 0.8f : 1f);
                    float calyxLength = 0.0033f * len * Mathf.Lerp(1.45f, 0.95f, look.density);
                    Calyx(b, p, axis, calyxLength, calyxLength * Mathf.Lerp(0.4f, 0.52f, look.density), rng);
                }
                // a closing calyx on the tip
                Vector3 tipAxis = lobe.axis + RandomDirection(rng) * 0.2f;
                // Tip calyx size scales with the lobe's length relative to the main cola.
                Calyx(b, lobe.origin + lobe.axis * (lobe.length * 0.93f), tipAxis.normalized, 0.0055f * lobe.length / L + 0.002f, 0.0024f, rng);

                // sugar leaves around the outside of the unit buds
                int kLeaf = Mathf.Max(2, Mathf.RoundToInt(Mathf.Lerp(16, 10, look.density) * look.length * lobe.Area / area));
                for (int k = 0; k < kLeaf; k++)
                {
                    float mt = Mathf.Lerp(0.06f, 0.85f, (float)rng.NextDouble());
                    p = lobe.At(mt, (float)rng.NextDouble() * Mathf.PI * 2f, 0.72f, look.density, out normal);
                    Vector3 axis = (normal * 0.55f + lobe.axis + RandomDirection(rng) * 0.25f).normalized;
                    Leaf(b, p, axis, 0.0055f + (float)rng.NextDouble() * 0.0045f, 0.0011f + (float)rng.NextDouble() * 0.0006f, rng);
                }

                // pistil hairs
                int kHair = Mathf.RoundToInt(150 * look.length * lobe.Area / area);
                for (int k = 0; k < kHair; k++)
                {
                    float mt2 = Mathf.Lerp(0.10f, 0.99f, (float)rng.NextDouble());
                    p = lobe.At(mt2, (float)rng.NextDouble() * Mathf.PI * 2f, 0.90f, look.density, out normal);
                    Vector3 axis = (normal * 0.8f + lobe.axis * 0.6f + RandomDirection(rng) * 0.8f).normalized;
                    // a minority of hairs are long ones that stick out of the bud, the rest are short.
                    float sz = rng.NextDouble() < 0.15 ? 0.0045f + (float)rng.NextDouble() * 0.0020f : 0.0015f + (float)rng.NextDouble() * 0.0020f;
                    Hair(b, p, axis, sz, 0.00024f, rng);
                }
            }

            // the stem crown
            Sweep(b, new[] { new Vector3(0, -0.0045f, 0), new Vector3(0, 0.002f, 0), new Vector3(0, 0.005f, 0) },
                  new[] { 0.0013f, 0.0016f, 0.0022f }, 7, StemUv, Vector3.forward);

            return b.ToMesh("Bud_" + strainId);
        }

        // ----------------------------------------- ground piles

        // One flake: a small tetrahedron, each face wound to point away from the flake's center.
        static void Flake(Builder b, Vector3 center, float size, System.Random rng)
        {
            // one triangle wound the right way, using the flake's own center as the outward reference
            void Face(Vector3 a, Vector3 p, Vector3 q, Vector2 ua, Vector2 uc, Vector2 ud)
            {
                var nrm = Vector3.Cross(p - a, q - a);
                var outw = (a + p + q) / 3f - center;
                int i0 = b.Add(a, ua), i1 = b.Add(p, uc), i2 = b.Add(q, ud);
                // Winds each face outward against the flake's own center, since the random
                // vertices come in no fixed order.
                if (Vector3.Dot(nrm, outw) >= 0f) { b.Tri(i0, i1, i2); return; }
                b.Tri(i0, i2, i1);
            }

            double kind = rng.NextDouble();
            // Flake texture mix: about 66% calyx, 24% leaf, 10% hair.
            var poolUv = kind < 0.66 ? CalyxUv : (kind < 0.9 ? LeafUv : HairUv);
            // Sub-rectangles start at 0..0.8 and span 0.2, so they always stay inside the region.
            float sub = (float)rng.NextDouble() * 0.8f, sub2 = (float)rng.NextDouble() * 0.8f;
            var cc = center + RandomDirection(rng) * size;
            var n1 = center + RandomDirection(rng) * size;
            var n2 = center + RandomDirection(rng) * size;
            var n3 = center + RandomDirection(rng) * size * 0.6f;
            // Faces are wound against the corners' centroid, which always lies inside the flake.
            center = (cc + n1 + n2 + n3) / 4f;

            var ua = In(poolUv, sub, sub2);
            var ub = In(poolUv, sub + 0.2f, sub2);
            var uc = In(poolUv, sub, sub2 + 0.2f);
            var ud = In(poolUv, sub + 0.2f, sub2 + 0.2f);
            Face(cc, n1, n2, ua, ub, uc);
            Face(cc, n1, n3, ua, ub, ud);
            Face(n1, n2, n3, ub, uc, ud);
            Face(n2, cc, n3, uc, ua, ud);
        }

        /// <summary>
        /// A low spreading heap of flakes on the floor. It reuses the calyx/leaf/hair regions of the strain's
        /// atlas, and `seed` varies it per heap.
        /// </summary>
        public static Mesh GroundHeap(string strainId, float radius, float height, int flakes, int seed = 0) =>
            PartBuilder.Cached($"heap_{strainId}_{radius:0.####}_{height:0.####}_{flakes}_{seed}", () =>
            {
                System.Random rng = new System.Random((strainId.GetHashCode() & 0xFFFF) + seed * 101);
                var b = new Builder();
                for (int i = 0; i < flakes; i++)
                {
                    // uniform over the disc, and a paraboloid cross-section so height falls off toward the rim
                    float rr = radius * Mathf.Sqrt((float)rng.NextDouble());
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Exponent 0.45 pushes heights toward the top of the paraboloid, filling the
                    // heap rather than hugging the floor.
                    float y = height * (1f - (rr / radius) * (rr / radius)) * Mathf.Pow((float)rng.NextDouble(), 0.45f);
                    Flake(b, new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr),
                             Mathf.Lerp(0.0008f, 0.0019f, (float)rng.NextDouble()), rng);
                }
                return b.ToMesh("GroundHeap_" + strainId);
            });

        /// <summary>
        /// A long pile laid along +X, one mesh per section. The radius runs from r0 to r1 over the length; onFloor
        /// lifts the tube so its underside sits on y=0. Each section's seed is offset by its index, and each is cached.
        /// </summary>
        public static Mesh[] GroundRope(string strainId, float length, float r0, float r1, int sections,
                                        int flakesPerSection, int seed = 0, bool onFloor = false)
        {
            var meshes = new Mesh[sections];
            for (int i = 0; i < sections; i++)
            {
                // Copied per iteration so each cached lambda captures its own section index.
                int idx = i;
                meshes[i] = PartBuilder.Cached($"rope_{strainId}_{length:0.####}_{r0:0.####}_{r1:0.####}_{sections}_{flakesPerSection}_{seed}_{idx}_{onFloor}", () =>
                {
                    System.Random rng = new System.Random((strainId.GetHashCode() & 0xFFFF) + seed * 131 + idx * 17);
                    var b = new Builder();
                    // this section owns [lo,hi]
                    float lo = length * idx / sections, hi = length * (idx + 1) / sections;
                    for (int f = 0; f < flakesPerSection; f++)
                    {
                        float x = Mathf.Lerp(lo, hi, (float)rng.NextDouble());
                        float rMax = Mathf.Lerp(r0, r1, x / length);
                        // The 0.92 keeps flakes slightly inside the nominal radius, leaving room
                        // for the flake's own size.
                        float rr = rMax * Mathf.Sqrt((float)rng.NextDouble()) * 0.92f;
                        float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                        // Lifting by rMax puts the lowest possible point at y=0 locally; it
                        // changes along the length as the radius tapers.
                        float yOff = onFloor ? rMax : 0f;
                        Flake(b, new Vector3(x, Mathf.Sin(ang) * rr + yOff, Mathf.Cos(ang) * rr),
                              Mathf.Lerp(0.0007f, 0.0016f, (float)rng.NextDouble()) * Mathf.Lerp(0.8f, 1.1f, rMax / Mathf.Max(r0, r1)), rng);
                    }
                    return b.ToMesh("GroundRope_" + strainId);
                });
            }
            return meshes;
        }

        /// <summary>A pinch: a very small cluster of flakes, kept few-vertex and shared - one mesh per
        /// (strain, variant) - so it can be drawn many times cheaply.</summary>
        public static Mesh Pinch(string strainId, int variant)
        {
            return PartBuilder.Cached($"pinch_{strainId}_{variant}", () =>
            {
                System.Random rng = new System.Random((strainId.GetHashCode() & 0xFFFF) + variant * 7 + 3);
                var b = new Builder();
                for (int i = 0; i < 4; i++)                                      // a handful of flakes, just enough to read as "a bit of bud", not a nug
                    Flake(b, RandomDirection(rng) * 0.0015f, Mathf.Lerp(0.0008f, 0.0015f, (float)rng.NextDouble()), rng);
                return b.ToMesh("Pinch_" + strainId);
            });
        }

        static Vector3 RandomDirection(System.Random rng) =>
            new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f).normalized;

        /// <summary>
        /// A leaf blade, curved along its length, two sided. length runs along dir, width across it; the blade
        /// tapers to zero width at its tip.
        /// </summary>
        static void Leaf(Builder b, Vector3 basePos, Vector3 dir, float length, float width, System.Random rng)
        {
            Vector3 across = Vector3.Cross(dir, Vector3.up); if (across.sqrMagnitude < 1e-5f) across = Vector3.right;
            across.Normalize();
            Vector3 bend = Vector3.Cross(across, dir).normalized;         // the blade's face normal, so it bows a little
            float curve = 0.35f + (float)rng.NextDouble() * 0.5f;

            int start = b.v.Count;
            const int rows = 6;
            for (int i = 0; i <= rows; i++)
            {
                float t = i / (float)rows;
                Vector3 c = basePos + dir * (length * t) + bend * (length * curve * t * t);
                // Width is forced to zero on the last row, and the sin base starts at 0.12*pi so
                // the base keeps some width.
                float w = width * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Lerp(0.12f, 1f, t))), 0.7f) * (i == rows ? 0f : 1f);
                // Odd rows are narrowed by 20%, giving the edge a serrated look.
                if (i % 2 == 1) w *= 0.8f;
                b.Add(c - across * w - bend * (w * 0.25f), In(LeafUv, 0f, t));
                b.Add(c + bend * (w * 0.15f), In(LeafUv, 0.5f, t));
                b.Add(c + across * w - bend * (w * 0.25f), In(LeafUv, 1f, t));
            }
            // three vertices per row, two quads between rows. Both faces are emitted so it can be seen from below.
            for (int i = 0; i < rows; i++)
            {
                int p = start + i * 3, q = p + 3;
                b.Tri(p, q, p + 1); b.Tri(p + 1, q, q + 1); b.Tri(p + 1, q + 1, p + 2); b.Tri(p + 2, q + 1, q + 2);
            }
            int backStart = b.v.Count;
            int total = (rows + 1) * 3;
            // Back face duplicates the vertices, offset 0.05 mm against the bend normal so the two
            // sides don't z-fight and keep their own normals.
            for (int i = 0; i < total; i++) b.Add(b.v[start + i] - bend * 0.00005f, b.uv[start + i]);
            for (int i = 0; i < rows; i++)
            {
                int p = backStart + i * 3, q = p + 3;
                // Same quads with reversed winding, so they face the other way.
                b.Tri(p, p + 1, q); b.Tri(p + 1, q + 1, q); b.Tri(p + 1, p + 2, q + 1); b.Tri(p + 2, q + 2, q + 1);
            }
        }

        /// <summary>
        /// Rises from 0 to a maximum near t~0.38 and back to 0 at t=1; the 0.72 power fattens the
        /// body and shifts the peak toward the base.
        /// </summary>
        static float Profile(float t) => Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.72f))), 0.72f);

        // ---------------------------------------- assembly on the bones

        // The mesh and material are shared, so placing a part makes no per-instance copies.
        public static Transform Place(Transform parent, string name, Mesh mesh, string strainId, Vector3 localPos, Quaternion localRot, float scale = 1f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Material(strainId) returns the cached atlas; whether the material itself is shared
            // depends on AvatarMaterials.Textured.
            go.AddComponent<MeshRenderer>().sharedMaterial = Material(strainId);
            return go.transform;
        }

        /// <summary>A bud placed under a parent transform.</summary>
        public static Transform BuildBud(Transform parent, string strainId, int variant, float scale = 1f) =>
            Place(parent, "Bud_" + strainId, Bud(strainId, variant), strainId, Vector3.zero, Quaternion.identity, scale);

        /// <summary>A display object: a bud with a smaller one beside it, or two buds side by side.</summary>
        public static GameObject BuildDisplay(string jointOrStrainId)
        {
            JointId.Strains(jointOrStrainId, out string a, out string b);
            var root = new GameObject("WeedDisplay");
            // A null second strain means a single-strain id: one bud plus a smaller second variant
            // beside it.
            if (b == null)
            {
                BuildBud(root.transform, a, 0).localRotation = Quaternion.Euler(0, 30, -8);
                var corner = BuildBud(root.transform, a, 1, 0.6f);
                corner.localPosition = new Vector3(0.018f, 0, -0.012f);
                corner.localRotation = Quaternion.Euler(80, 60, 0);
                // Raised after positioning so the tipped-over small bud clears the floor.
                corner.localPosition += Vector3.up * 0.005f;
            }
            else
            {
                var f0 = BuildBud(root.transform, a, 0, 0.9f); f0.localPosition = new Vector3(-0.012f, 0, 0); f0.localRotation = Quaternion.Euler(0, 20, 10);
                var f1 = BuildBud(root.transform, b, 0, 0.9f); f1.localPosition = new Vector3(0.012f, 0, 0); f1.localRotation = Quaternion.Euler(0, -40, -10);
            }
            return root;
        }

    }
}
