/*
 * Builds and animates a procedural cannabis plant for a trough. Create makes the object and runs
 * BuildBase once, which makes every part up front: a soil mound, a seedling sprout, a stem,
 * sixteen hidden leaf slots sharing one static leaf mesh, and a hidden cola of buds and pistils.
 * After that, Set takes the strain, growth and thirst and only toggles, moves, scales and re-tints
 * those existing parts, so nothing is created per call. Strain colours are reapplied only when the
 * strain id changes. Update adds a small constant sway on top of whatever Set produced.
 */
using System.Collections.Generic;
using UnityEngine;
using ValviRo.Avatar;

namespace ValviRo.World
{
    /// <summary>
    /// The plant in its trough, from nothing but a seed to something that reads as cannabis.
    ///
    /// A trunk, whorled leaves, and at the end a flowering cola. Shape tracks growth; thirst/wilt
    /// goes on top; and the colours are the strain's, picked per plant.
    /// </summary>
    public class PlantVisual : MonoBehaviour
    {
        /// <summary>
        /// Each whorl owns two leaf slots, so this sizes the leaves array and also sets whorl
        /// spacing and the growth step per new whorl in Set.
        /// </summary>
        private const int MaxWhorls = 8;

        private Transform stem, mound, sprout;
        private Transform[] leaves; // two opposite leaflets per whorl
        private Transform cola;

        private Material leafMat, stemMat, budMat, pistilMat;
        /// <summary>
        /// Strain id the leaf and bud materials were last tinted for; null until the first planted
        /// Set call, which forces a first tint.
        /// </summary>
        private string builtFor;

        /// <summary>
        /// Static cache, so the mesh is generated once on the first LeafMesh call and every plant
        /// instance renders the same object.
        /// </summary>
        private static Mesh leafMesh;

        /// <summary>
        /// Set dereferences mound, stem, leaves and cola, so plants must come from here, where
        /// BuildBase has already run.
        /// </summary>
        public static PlantVisual Create(Transform parent)
        {
            var go = new GameObject("Plant");
            go.transform.SetParent(parent, false);
            var visual = go.AddComponent<PlantVisual>();
            visual.BuildBase();
            return visual;
        }

        /// <summary>
        /// A fan-shaped cannabis leaf of seven leaflets, built once in code and shared by every plant.
        /// </summary>
        private static Mesh LeafMesh()
        {
            if (leafMesh != null) return leafMesh;

            // angle of each leaflet from the centreline, and its length relative to the middle one
            float[] lat = { -80, -52, -26, 0, 26, 52, 80 };
            // Middle leaflet gets reach 0.9 and width 0.135; the outermost pair gets reach 0.45
            // and width about 0.104.
            float[] half = { 0.50f, 0.78f, 0.95f, 1.00f, 0.95f, 0.78f, 0.50f };

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();

            for (int i = 0; i < lat.Length; i++)
            {
                float th = lat[i] * Mathf.Deg2Rad;
                var along = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                // Perpendicular to the leaflet's direction within the horizontal plane, used to
                // push the two edge vertices apart.
                var side = new Vector3(along.z, 0f, -along.x);
                float reach = half[i] * 0.9f;
                float width = 0.135f * (0.55f + 0.45f * half[i]);

                // Each leaflet is a strip of 7 rows of 2 vertices (14 vertices), so the full leaf
                // has 98 vertices and 84 triangles.
                int row = v.Count;
                for (int j = 0; j <= 6; j++)
                {
                    float d = j / 6f;
                    // Narrows toward both ends and sags toward the tip.
                    float t = width * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01(d * 0.96f + 0.02f)), 0.75f) * (1f - 0.25f * d);
                    var c = along * (d * reach + 0.03f);
                    // Drops quadratically along the leaflet with a slight mid-length arch, so the
                    // tip of the middle leaflet ends about 0.16 below the base.
                    c.y = -0.22f * d * d * reach * 0.8f + 0.02f * Mathf.Sin(d * Mathf.PI);
                    // Every other row pulled in a little gives a serrated edge.
                    float phase = j % 2 == 0 ? 1f : 0.86f;

                    // Even index is the left edge and odd the right, which the triangle indexing
                    // below relies on.
                    v.Add(c - side * t * phase); v.Add(c + side * t * phase);
                    n.Add(Vector3.up); n.Add(Vector3.up);
                    uv.Add(new Vector2(0f, d)); uv.Add(new Vector2(1f, d));
                }
                for (int j = 0; j < 6; j++)
                {
                    // Rows advance by two vertices, so each quad joins this row's pair to the next
                    // row's pair.
                    int i0 = row + j * 2;
                    tris.Add(i0); tris.Add(i0 + 2); tris.Add(i0 + 1);
                    tris.Add(i0 + 1); tris.Add(i0 + 2); tris.Add(i0 + 3);
                }
            }

            leafMesh = new Mesh { name = "CannabisLeaf" };
            leafMesh.SetVertices(v);
            leafMesh.SetNormals(n);
            leafMesh.SetUVs(0, uv);
            leafMesh.SetTriangles(tris, 0);
            leafMesh.RecalculateBounds();
            return leafMesh;
        }

        private void BuildBase()
        {
            leafMat = AvatarMaterials.Get(new Color(0.16f, 0.50f, 0.15f), 0.30f);
            stemMat = AvatarMaterials.Get(new Color(0.24f, 0.42f, 0.14f), 0.2f);
            budMat = AvatarMaterials.Get(new Color(0.34f, 0.62f, 0.20f), 0.25f);
            pistilMat = AvatarMaterials.Get(new Color(1f, 0.55f, 0.15f), 0.3f);

            mound = PartBuilder.Ell(transform, "Mound", AvatarMaterials.Get(new Color(0.24f, 0.16f, 0.10f), 0.10f),
                new Vector3(0f, 0.01f, 0f), 0.12f, 0.035f, 0.12f);
            sprout = PartBuilder.Ell(transform, "Sprout", stemMat, new Vector3(0f, 0.05f, 0f), 0.012f, 0.05f, 0.012f);
            stem = PartBuilder.Prim(PrimitiveType.Cylinder, transform, "Stem", stemMat,
                new Vector3(0f, 0.2f, 0f), new Vector3(0.03f, 0.2f, 0.03f));

            // Created hidden up front so Set only switches slots on and off; slot index is whorl *
            // 2 + side.
            leaves = new Transform[MaxWhorls * 2];
            for (int i = 0; i < leaves.Length; i++)
            {
                leaves[i] = PartBuilder.Mesh(transform, "Leaf", LeafMesh(), leafMat, Vector3.zero);
                leaves[i].gameObject.SetActive(false);
            }

            cola = PartBuilder.Pivot(transform, "Cola", Vector3.zero);
            cola.gameObject.SetActive(false);
            // Central bud; five side buds and nine pistils are arranged around it below.
            PartBuilder.Ell(cola, "Main", budMat, new Vector3(0f, 0.06f, 0f), 0.05f, 0.11f, 0.05f);
            for (int i = 0; i < 5; i++)
            {
                float a = i * 72f * Mathf.Deg2Rad;
                // Five buds 72 degrees apart, alternating between two heights by i % 2, each with
                // a pistil set just outside it.
                PartBuilder.Ell(cola, "Bud", budMat,
                    new Vector3(Mathf.Sin(a) * 0.055f, 0.01f + (i % 2) * 0.04f, Mathf.Cos(a) * 0.055f), 0.032f, 0.055f, 0.032f);
                PartBuilder.Ell(cola, "Pistil", pistilMat,
                    new Vector3(Mathf.Sin(a) * 0.075f, 0.03f + (i % 2) * 0.05f, Mathf.Cos(a) * 0.075f), 0.008f, 0.014f, 0.008f);
            }
            // Four small pistils clustered at the crown of the main bud, stepping 1.6 radians
            // around and slightly upward.
            for (int i = 0; i < 4; i++)
                PartBuilder.Ell(cola, "Pistil", pistilMat,
                    new Vector3(Mathf.Sin(i * 1.6f) * 0.03f, 0.12f + i * 0.006f, Mathf.Cos(i * 1.6f) * 0.03f), 0.007f, 0.016f, 0.007f);
        }

        public void Set(string strainId, float growth, bool thirsty)
        {
            // A null or empty id means an empty trough: everything, the mound included, is hidden.
            bool planted = !string.IsNullOrEmpty(strainId);
            mound.gameObject.SetActive(planted);
            sprout.gameObject.SetActive(planted && growth < 0.06f);

            if (!planted)
            {
                stem.gameObject.SetActive(false);
                cola.gameObject.SetActive(false);
                foreach (var leaf in leaves) leaf.gameObject.SetActive(false);
                return;
            }

            if (builtFor != strainId)
            {
                builtFor = strainId;
                var strain = Economy.StrainDatabase.Get(strainId);
                // Only a light tint on the leaves: flower is the readout for a strain, green is
                // just cannabis.
                var foliage = Color.Lerp(new Color(0.16f, 0.50f, 0.15f), strain.tintColor * 0.6f, 0.22f);
                leafMat = AvatarMaterials.Get(foliage, 0.30f);
                budMat = AvatarMaterials.Get(Color.Lerp(new Color(0.34f, 0.62f, 0.20f), strain.tintColor, 0.35f), 0.25f);
                foreach (var leaf in leaves) leaf.GetComponent<Renderer>().sharedMaterial = leafMat;
                // Pistils keep their orange material; every other cola renderer takes the
                // strain-tinted bud material.
                foreach (var render in cola.GetComponentsInChildren<Renderer>())
                    if (render.sharedMaterial != pistilMat) render.sharedMaterial = budMat;
            }

            float g = Mathf.Clamp01(growth);
            bool shooting = g >= 0.06f;

            stem.gameObject.SetActive(shooting);
            float stemLength = Mathf.Lerp(0.05f, 0.95f, Mathf.SmoothStep(0f, 1f, g));
            // The cylinder primitive is two units tall, so a Y scale of half the length gives a
            // stem exactly stemLength tall; for example g = 0.5 gives length 0.5.
            stem.localScale = new Vector3(Mathf.Lerp(0.014f, 0.036f, g), stemLength * 0.5f, Mathf.Lerp(0.014f, 0.036f, g));
            // Scales up from the soil, so its base stays at the ground.
            stem.localPosition = new Vector3(0f, stemLength * 0.5f, 0f);

            // For example g = 0.5 gives floor(3.995) + 1 = 4 whorls, and g = 1 gives 8; the 0.01
            // stops full growth overshooting.
            int whorls = shooting ? Mathf.Clamp(1 + Mathf.FloorToInt(g * (MaxWhorls - 0.01f)), 1, MaxWhorls) : 0;
            // Thirsty reads as the whole plant drooping a little, not as a grey painted on.
            float wilt = thirstyFactor(thirsty);
            for (int w = 0; w < MaxWhorls; w++)
                for (int h = 0; h < 2; h++)
                {
                    var leaf = leaves[w * 2 + h];
                    bool here = w < whorls;
                    leaf.gameObject.SetActive(here);
                    if (!here) continue;

                    float span = (w + 1f) / MaxWhorls;
                    float y = Mathf.Lerp(0.05f, stemLength * 0.96f, span);
                    float size = Mathf.Lerp(1.0f, 0.5f, span) * (0.3f + 0.7f * Mathf.Clamp01(g * 1.5f)) * 0.44f;
                    // The newest whorl grows in from half size; at g = 0.45 there are 4 whorls and
                    // 3.6 - 3 = 0.6 gives a 0.8 factor.
                    if (w == whorls - 1) size *= Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(g * MaxWhorls - (whorls - 1)));

                    // Successive whorls step round by the golden angle, and the two leaves of a
                    // whorl face opposite ways.
                    float heading = w * 137.5f + h * 180f;
                    // Tilt rises from 4 degrees at the bottom to 42 at the top; thirst subtracts
                    // 50, so the top whorl goes from 42 to -8 and tips the other way.
                    float tilt = Mathf.Lerp(4f, 42f, span) - wilt * 50f;
                    leaf.localPosition = new Vector3(0f, y, 0f);
                    leaf.localRotation = Quaternion.Euler(0f, heading, 0f) * Quaternion.Euler(-tilt, 0f, 0f);
                    leaf.localScale = Vector3.one * size;
                }

            bool flowering = g > 0.72f;
            cola.gameObject.SetActive(flowering);
            if (flowering)
            {
                // Bloom runs 0 to 1 over growth 0.72 to 1; at g = 0.86 it is 0.5 and the cola
                // scale is 0.7.
                float bloom = Mathf.Clamp01((g - 0.72f) / 0.28f);
                cola.localPosition = new Vector3(0f, stemLength, 0f);
                // Swells at the top of the stem as it buds out rather than appearing at full size.
                cola.localScale = Vector3.one * Mathf.Lerp(0.25f, 1.15f, bloom);
            }
        }

        /// <summary>
        /// Thirst is all or nothing, giving the full 50-degree droop or none.
        /// </summary>
        private static float thirstyFactor(bool thirsty) => thirsty ? 1f : 0f;

        private float time;
        private void Update()
        {
            // A gentle sway, as if moved by the air.
            time += Time.deltaTime;
            // Overwrites the plant root's local rotation every frame with up to 1.3 degrees of
            // tilt, the two axes at different rates so the motion does not repeat in a simple
            // loop.
            transform.localRotation = Quaternion.Euler(
                Mathf.Sin(time * 1.1f) * 1.3f,
                0f,
                Mathf.Sin(time * 0.8f + 1f) * 1.3f);
        }
    }
}
