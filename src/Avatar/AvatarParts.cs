/*
 * Builds an avatar's hair, headwear, glasses and neckwear from procedural parts parented to a head
 * or torso transform. Each public Build method reads one style field of an AvatarLook, returns
 * early when that field is None, and otherwise switches to place ellipsoids, cubes and lofted or
 * torus meshes through PartBuilder, with materials from AvatarMaterials. Lofted shapes are
 * requested through PartBuilder.Cached under a string key. The hair cap's key encodes its two
 * parameters, while fixed shapes use constant keys. BuildHeadwear also reads the hair style, so an
 * Afro gets a raised, enlarged hat, but it does not depend on BuildHair having run first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    public static class AvatarParts
    {
        /// <summary>
        /// Material shortcuts shared by every style. Hair and Cloth differ only in the second value
        /// passed to AvatarMaterials.Get. Gold keeps the caller's colour but fixes both Metal
        /// values, so the crown takes the chosen headwear colour.
        /// </summary>
        static Material Hair(Color c) { return AvatarMaterials.Get(c, 0.38f); }
        static Material Cloth(Color c) { return AvatarMaterials.Get(c, 0.12f); }
        static Material Gold(Color c) { return AvatarMaterials.Metal(c, 0.8f, 0.9f); }

        // --- Hair -----------------------------------------------------------
        // A closed cap over the top of the skull: grow lets styles extend it
        // sideways, yLow lets long styles drop past the ears.
        static Mesh Cap(float grow, float yLow)
        {
            // The key is built from both parameters at three decimals, e.g. Cap(0.008f, 0.005f)
            // gives "haircap0.008_0.005". Two calls that differ only past the third decimal
            // produce the same key.
            return PartBuilder.Cached($"haircap{grow:0.###}_{yLow:0.###}", () =>
            {
                var r = new List<Ring>();
                // Rings run bottom to top with rising height; the first two follow yLow. The
                // second sits 0.03 above the first, or halfway to the third, fixed ring at 0.06
                // where that would reach it (Buzz's 0.03, Mohawk's 0.05), so the cap never folds.
                r.Add(new Ring(yLow, 0.092f + grow, 0.070f, 0f, -0.050f));
                // Worked cases: Short passes yLow 0.005, and 0.035 < 0.06 puts this ring at 0.035.
                // Long passes -0.02, giving 0.01. Bob passes -0.05, giving -0.02. Callers keep
                // yLow at or below 0.05, so this ring stays under the fixed 0.06 ring.
                r.Add(new Ring(yLow + 0.03f < 0.06f ? yLow + 0.03f : (yLow + 0.06f) * 0.5f, 0.097f + grow, 0.085f + grow, 0f, -0.03f));
                r.Add(new Ring(0.06f, 0.096f + grow, 0.098f + grow, 0f, -0.016f));
                r.Add(new Ring(0.085f, 0.088f + grow, 0.098f + grow, 0f, -0.010f));
                r.Add(new Ring(0.105f, 0.070f + grow, 0.085f + grow, 0f, -0.012f));
                r.Add(new Ring(0.127f, 0.042f + grow, 0.052f + grow, 0f, -0.012f));
                // The top ring's height rises with grow, but its two radii do not. Wider styles
                // therefore get a slightly taller crown that still closes to a small tip.
                r.Add(new Ring(0.138f + grow, 0.012f, 0.014f, 0f, -0.012f));
                // The mesh name is the same for every cap variant. Only the cache key
                // distinguishes caps built with different grow and yLow.
                return Loft.Build(r, 20, 1f, 1f, false, true, "HairCap");
            });
        }

        /// <summary>
        /// Returns a per-style size factor: Afro 1.55, Bun and Mohawk 1.05 through the shared case
        /// label, and 1.0 for every other style.
        /// </summary>
        public static float HairVolume(HairStyle style)
        {
            switch (style)
            {
                case HairStyle.Afro: return 1.55f;
                case HairStyle.Bun:
                case HairStyle.Mohawk: return 1.05f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Every part is parented straight to head, in head-local space where the fringes and
        /// glasses sit at positive z and the hair backs at negative z. All hair uses the hairColor
        /// material except the Mohawk cap, which is tinted from skin, and the Ponytail tie, which
        /// has a fixed colour. Afro is the only style without a cap mesh.
        /// </summary>
        public static void BuildHair(Transform head, AvatarLook look)
        {
            var m = Hair(look.hairColor);
            switch (look.hair)
            {
                case HairStyle.Buzz:
                    // Buzz uses the thinnest cap (grow 0.0025) and the highest lower edge (0.03),
                    // so it reads as close-cropped.
                    PartBuilder.Mesh(head, "Hair", Cap(0.0025f, 0.03f), m);
                    break;
                case HairStyle.Short:
                    PartBuilder.Mesh(head, "Hair", Cap(0.008f, 0.005f), m);
                    // The trailing vector on these calls is an Euler rotation in degrees, the same
                    // form the headphone band builds from Rad2Deg. -16 about x tips the fringe
                    // toward the face.
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.092f, 0.062f), 0.083f, 0.026f, 0.040f, new Vector3(-16, 0, 0));
                    PartBuilder.Ell(head, "SideL", m, new Vector3(-0.09f, 0.030f, -0.015f), 0.014f, 0.05f, 0.06f);
                    PartBuilder.Ell(head, "SideR", m, new Vector3(0.09f, 0.030f, -0.015f), 0.014f, 0.05f, 0.06f);
                    break;
                case HairStyle.Long:
                    PartBuilder.Mesh(head, "Hair", Cap(0.010f, -0.02f), m);
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.090f, 0.064f), 0.090f, 0.030f, 0.050f, new Vector3(-14, 0, 0));
                    // The back panel hangs well below the cap's -0.02 lower edge to give long
                    // hair.
                    PartBuilder.Ell(head, "HairBack", m, new Vector3(0, -0.130f, -0.070f), 0.105f, 0.27f, 0.055f);
                    PartBuilder.Ell(head, "LockL", m, new Vector3(-0.098f, -0.05f, -0.01f), 0.017f, 0.13f, 0.055f);
                    PartBuilder.Ell(head, "LockR", m, new Vector3(0.098f, -0.05f, -0.01f), 0.017f, 0.13f, 0.055f);
                    break;
                case HairStyle.Bob:
                    PartBuilder.Mesh(head, "Hair", Cap(0.012f, -0.05f), m);
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.085f, 0.068f), 0.090f, 0.035f, 0.046f, new Vector3(-10, 0, 0));
                    PartBuilder.Ell(head, "HairBack", m, new Vector3(0, -0.05f, -0.045f), 0.112f, 0.13f, 0.075f);
                    break;
                case HairStyle.Bun:
                    PartBuilder.Mesh(head, "Hair", Cap(0.008f, 0f), m);
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.086f, 0.064f), 0.083f, 0.028f, 0.045f, new Vector3(-16, 0, 0));
                    PartBuilder.Ell(head, "Bun", m, new Vector3(0, 0.160f, -0.045f), 0.050f, 0.05f, 0.05f);
                    break;
                case HairStyle.Afro:
                    // A single large ellipsoid replaces the cap entirely. Its centre (y 0.095, z
                    // -0.05) is what the Afro offset in BuildHeadwear is matched to.
                    PartBuilder.Ell(head, "Afro", m, new Vector3(0, 0.095f, -0.05f), 0.160f, 0.14f, 0.13f);
                    break;
                case HairStyle.Ponytail:
                    PartBuilder.Mesh(head, "Hair", Cap(0.008f, -0.005f), m);
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.092f, 0.062f), 0.083f, 0.026f, 0.040f, new Vector3(-16, 0, 0));
                    // The tie uses its own fixed colour, so it stays visible whatever hair colour
                    // is chosen.
                    PartBuilder.Ell(head, "Tie", AvatarMaterials.Get(new Color(0.9f, 0.3f, 0.4f), 0.15f), new Vector3(0, 0.02f, -0.105f), 0.02f, 0.02f, 0.02f);
                    PartBuilder.Ell(head, "Tail", m, new Vector3(0, -0.09f, -0.13f), 0.035f, 0.14f, 0.035f, new Vector3(-12, 0, 0));
                    break;
                case HairStyle.Dreads:
                    PartBuilder.Mesh(head, "Hair", Cap(0.010f, -0.01f), m);
                    PartBuilder.Ell(head, "Fringe", m, new Vector3(0, 0.088f, 0.064f), 0.085f, 0.030f, 0.046f, new Vector3(-14, 0, 0));
                    for (int i = 0; i < 11; i++)
                    {
                        // Eleven dreads spread from -150° to +150°, 30° apart. i = 0 gives -150°,
                        // i = 5 gives 0° and i = 10 gives 150°. Together with the sin/-cos
                        // placement below, angle 0 lands at the back of the head (z -0.097), and
                        // the 60° gap is left open at the face.
                        float a = Mathf.Lerp(-150f, 150f, i / 10f) * Mathf.Deg2Rad;
                        // Lengths vary from 0.11 to 0.21 without looking random. For example, i =
                        // 0 gives 0.16, and i = 1 gives 0.16 + 0.05 * sin(1.7), about 0.21.
                        float len = 0.16f + 0.05f * Mathf.Sin(i * 1.7f);
                        // Each centre is placed at 0.03 minus half its length, so longer dreads
                        // hang lower while their upper ends stay level.
                        var pos = new Vector3(Mathf.Sin(a) * 0.097f, -len * 0.5f + 0.03f, -Mathf.Cos(a) * 0.097f);
                        PartBuilder.Ell(head, "Dread", m, pos, 0.017f, len * 0.5f, 0.017f);
                    }
                    break;
                case HairStyle.Mohawk:
                    // The cap is skin-toned (skin * 0.85) rather than hair-coloured, standing in
                    // for shaved sides beneath the spikes.
                    PartBuilder.Mesh(head, "Hair", Cap(0.0025f, 0.05f), AvatarMaterials.Get(look.skin * 0.85f, 0.15f));
                    for (int i = 0; i < 7; i++)
                    {
                        // f runs 0..1 over seven spikes, front (z 0.07) to back (z -0.10).
                        float f = i / 6f;
                        float z = Mathf.Lerp(0.07f, -0.10f, f);
                        // Height peaks mid-ridge. f = 0 or 1 gives 0.03, and f = 0.5 (i = 3) gives
                        // 0.065.
                        float ht = 0.035f * Mathf.Sin(f * Mathf.PI) + 0.03f;
                        // Vertical placement follows a ridge highest near f = 0.4, plus part of
                        // each spike's height. f = 0 gives about 0.113, i = 3 gives about 0.149,
                        // and f = 1 gives about 0.103.
                        PartBuilder.Ell(head, "Spike", m, new Vector3(0, 0.115f - 0.05f * Mathf.Abs(f - 0.4f) + ht * 0.6f, z),
                            0.014f, ht, 0.026f);
                    }
                    break;
                default: break;
            }
        }

        // --- Headwear -------------------------------------------------------
        // A dome that hugs the skull.
        static Mesh DomeMesh(string key, float rx, float height, float yLow)
        {
            // The caller supplies the key, and it does not encode rx, height or yLow. Each
            // distinct dome must therefore be given its own key, as "beanie" and "cap" are.
            return PartBuilder.Cached(key, () =>
            {
                var r = new List<Ring>();
                // Nine rings (i = 0..8) trace a quarter circle. Heights go from yLow up to yLow +
                // height, and radii shrink from rx toward zero.
                int n = 8;
                for (int i = 0; i <= n; i++)
                {
                    float t = (float)i / n * Mathf.PI * 0.5f;
                    // Clamping to 0.004 keeps the top ring from collapsing, since cos(π/2) * rx is
                    // about 0. For the beanie (rx 0.115, height 0.135, yLow 0.02), the top ring
                    // sits at y 0.155 with radius 0.004.
                    float rr = Mathf.Max(0.004f, Mathf.Cos(t) * rx);
                    // The second radius is 0.006 wider than the first on every ring, and it is
                    // clamped the same way.
                    r.Add(new Ring(yLow + Mathf.Sin(t) * height, rr, Mathf.Max(0.004f, Mathf.Cos(t) * (rx + 0.006f)), 0f, -0.006f));
                }
                return Loft.Build(r, 22, 1f, 1f, false, true, key);
            });
        }

        public static void BuildHeadwear(Transform head, AvatarLook look)
        {
            // With no headwear, nothing is created, not even the Headwear pivot.
            if (look.headwear == HeadwearStyle.None) return;

            HairVolume(look.hair);
            // An Afro gets a uniform 1.35 scale on the pivot, so every hat part and its offsets
            // grow together to fit over the larger hair.
            float g = look.hair == HairStyle.Afro ? 1.35f : 1f;
            // Normally the pivot sits 0.025 up the head. For an Afro it is raised another 0.06 and
            // pushed 0.02 back, following the afro ellipsoid's centre.
            var pivotPos = new Vector3(0, 0.025f + (look.hair == HairStyle.Afro ? 0.06f : 0f), look.hair == HairStyle.Afro ? -0.02f : 0f);
            var c = look.headwearColor;
            var cloth = Cloth(c);
            // The accent colour is the headwear colour at 75%. Unity's Color-by-float product
            // scales alpha as well as RGB.
            var accent = Cloth(c * 0.75f);
            var root = PartBuilder.Pivot(head, "Headwear", pivotPos);
            // The scale is set before any child is added, and every part below is parented to root
            // so it inherits that scale.
            root.localScale = Vector3.one * g;

            switch (look.headwear)
            {
                case HeadwearStyle.Beanie:
                    // The dome rises from y 0.020 to 0.155. The cuff at 0.032 covers its lower
                    // edge, and the pom at 0.168 sits just above its tip.
                    PartBuilder.Mesh(root, "Beanie", DomeMesh("beanie", 0.115f, 0.135f, 0.020f), cloth);
                    // Ribbed cuff, with the loft stretched a touch so it wraps the crown cleanly.
                    PartBuilder.Mesh(root, "Cuff",
                        PartBuilder.Cached("cuff", () => Loft.Torus(0.104f, 0.013f, 1.2f, 24, 10)),
                        accent, new Vector3(0, 0.032f, -0.005f), stretch: new Vector3(1f, 1f, 1.05f));
                    PartBuilder.Ell(root, "Pom", accent, new Vector3(0, 0.168f, -0.012f), 0.030f, 0.030f, 0.030f);
                    break;

                case HeadwearStyle.Cap:
                    // The dome tops out at 0.030 + 0.115 = 0.145, which is where the 0.146 button
                    // is placed.
                    PartBuilder.Mesh(root, "Cap", DomeMesh("cap", 0.106f, 0.115f, 0.030f), cloth);
                    // The brim is pushed forward to z 0.115 and pitched -8° about x.
                    PartBuilder.Ell(root, "Brim", accent, new Vector3(0, 0.055f, 0.115f), 0.080f, 0.006f, 0.075f, new Vector3(-8, 0, 0));
                    PartBuilder.Ell(root, "Button", accent, new Vector3(0, 0.146f, -0.010f), 0.012f, 0.012f, 0.012f);
                    break;

                case HeadwearStyle.Bucket:
                    // Crown widens toward its rim.
                    PartBuilder.Mesh(root, "Crown",
                        PartBuilder.Cached("bucketcrown", () =>
                        {
                            var cr = new List<Ring>();
                            // Rings rise from 0.035 to 0.114. The final ring's 0.010 radius closes
                            // the top.
                            cr.Add(new Ring(0.035f, 0.108f, 0.114f, 0f, -0.006f));
                            cr.Add(new Ring(0.100f, 0.098f, 0.104f, 0f, -0.007f));
                            cr.Add(new Ring(0.112f, 0.085f, 0.090f, 0f, -0.007f));
                            cr.Add(new Ring(0.114f, 0.010f, 0.010f, 0f, -0.007f));
                            return Loft.Build(cr, 22, 1f, 1f, false, true, "BucketCrown");
                        }), cloth);
                    PartBuilder.Mesh(root, "Brim",
                        PartBuilder.Cached("bucketbrim", () =>
                        {
                            var br = new List<Ring>();
                            // Slants out and down from the crown edge.
                            br.Add(new Ring(0.050f, 0.108f, 0.114f, 0f, -0.006f));
                            br.Add(new Ring(0.040f, 0.170f, 0.180f, 0f, -0.006f));
                            br.Add(new Ring(0.033f, 0.176f, 0.186f, 0f, -0.006f));
                            br.Add(new Ring(0.030f, 0.110f, 0.116f, 0f, -0.006f));
                            return Loft.Build(br, 22, 1f, 1f, false, false, "BucketBrim");
                        }), cloth);
                    break;

                case HeadwearStyle.Cowboy:
                    PartBuilder.Mesh(root, "Crown",
                        PartBuilder.Cached("cowcrown", () =>
                        {
                            var cr = new List<Ring>();
                            // Compared with the bucket, the crown is taller (top at 0.151) and
                            // narrows more steeply near the top.
                            cr.Add(new Ring(0.045f, 0.104f, 0.110f, 0f, -0.005f));
                            cr.Add(new Ring(0.100f, 0.090f, 0.098f, 0f, -0.006f));
                            cr.Add(new Ring(0.140f, 0.075f, 0.082f, 0f, -0.006f));
                            cr.Add(new Ring(0.150f, 0.050f, 0.056f, 0f, -0.006f));
                            cr.Add(new Ring(0.151f, 0.010f, 0.010f, 0f, -0.006f));
                            return Loft.Build(cr, 22, 1f, 1f, false, true, "CowCrown");
                        }), cloth);
                    PartBuilder.Mesh(root, "Brim",
                        PartBuilder.Cached("cowbrim", () =>
                        {
                            var br = new List<Ring>();
                            br.Add(new Ring(0.052f, 0.106f, 0.112f, 0f, -0.005f));
                            br.Add(new Ring(0.050f, 0.190f, 0.200f, 0f, -0.005f));
                            br.Add(new Ring(0.045f, 0.200f, 0.212f, 0f, -0.005f));
                            br.Add(new Ring(0.040f, 0.108f, 0.114f, 0f, -0.005f));
                            return Loft.Build(br, 24, 1f, 1f, false, false, "CowBrim");
                        }), accent, Vector3.zero, Vector3.zero, Vector3.one);
                    // The band's 0.099 radius sits just outside the crown's 0.098 ring at y 0.100.
                    // It has a fixed brown material rather than the headwear colour.
                    PartBuilder.Mesh(root, "Band",
                        PartBuilder.Cached("cowband", () => Loft.Torus(0.099f, 0.007f, 1.4f, 24, 10)),
                        AvatarMaterials.Get(new Color(0.2f, 0.14f, 0.10f), 0.15f),
                        new Vector3(0, 0.065f, -0.005f), stretch: new Vector3(1f, 1f, 1.08f));
                    break;

                case HeadwearStyle.Sombrero:
                    PartBuilder.Mesh(root, "Crown",
                        PartBuilder.Cached("sombcrown", () =>
                        {
                            var cr = new List<Ring>();
                            cr.Add(new Ring(0.045f, 0.100f, 0.106f, 0f, -0.005f));
                            cr.Add(new Ring(0.100f, 0.075f, 0.080f, 0f, -0.006f));
                            cr.Add(new Ring(0.160f, 0.050f, 0.054f, 0f, -0.006f));
                            cr.Add(new Ring(0.170f, 0.010f, 0.010f, 0f, -0.006f));
                            return Loft.Build(cr, 22, 1f, 1f, false, true, "SombCrown");
                        }), cloth);
                    PartBuilder.Mesh(root, "Brim",
                        PartBuilder.Cached("sombbrim", () =>
                        {
                            var br = new List<Ring>();
                            br.Add(new Ring(0.052f, 0.100f, 0.106f, 0f, -0.005f));
                            // The brim runs out to radius 0.34 and lifts to y 0.062 near its edge
                            // before dropping to 0.058, giving an upturned rim.
                            br.Add(new Ring(0.050f, 0.300f, 0.310f, 0f, -0.005f));
                            br.Add(new Ring(0.062f, 0.340f, 0.350f, 0f, -0.005f));
                            br.Add(new Ring(0.058f, 0.340f, 0.350f, 0f, -0.005f));
                            br.Add(new Ring(0.045f, 0.100f, 0.106f, 0f, -0.005f));
                            return Loft.Build(br, 26, 1f, 1f, false, false, "SombBrim");
                        }), accent);
                    // The 0.335 trim radius places it at the brim's outer lip, about the 0.34
                    // ring.
                    PartBuilder.Mesh(root, "Trim",
                        PartBuilder.Cached("sombtrim", () => Loft.Torus(0.335f, 0.010f, 1f, 30, 6)),
                        AvatarMaterials.Get(new Color(0.85f, 0.2f, 0.25f), 0.15f),
                        new Vector3(0, 0.06f, -0.005f), stretch: new Vector3(1f, 1f, 1.03f));
                    break;

                case HeadwearStyle.TopHat:
                    // Small brim, tall straight barrel - reads as a top hat rather
                    // than a second copy of the beanie silhouette.
                    PartBuilder.Mesh(root, "Crown",
                        PartBuilder.Cached("topcrown", () =>
                        {
                            var cr = new List<Ring>();
                            cr.Add(new Ring(0.035f, 0.088f, 0.094f, 0f, -0.006f));
                            // Radii shrink only from 0.088 to 0.084 over 0.165 of height, so the
                            // barrel stays nearly straight.
                            cr.Add(new Ring(0.200f, 0.086f, 0.092f, 0f, -0.006f));
                            cr.Add(new Ring(0.205f, 0.084f, 0.090f, 0f, -0.006f));
                            cr.Add(new Ring(0.206f, 0.010f, 0.010f, 0f, -0.006f));
                            return Loft.Build(cr, 22, 1f, 1f, false, true, "TopCrown");
                        }), cloth);
                    // Unlike the other hats, the brim here is a torus rather than a lofted ring
                    // profile. It is flattened by its third argument, 0.6.
                    PartBuilder.Mesh(root, "Brim",
                        PartBuilder.Cached("topbrim", () => Loft.Torus(0.12f, 0.012f, 0.6f, 26, 6)),
                        cloth, new Vector3(0, 0.040f, -0.005f), stretch: new Vector3(1f, 1f, 1.05f));
                    // The 0.089 band radius wraps just outside the barrel's 0.086–0.088 radius.
                    PartBuilder.Mesh(root, "Band",
                        PartBuilder.Cached("topband", () => Loft.Torus(0.089f, 0.008f, 1.5f, 24, 10)),
                        AvatarMaterials.Get(new Color(0.75f, 0.2f, 0.25f), 0.15f),
                        new Vector3(0, 0.075f, -0.006f), stretch: new Vector3(1f, 1f, 1.06f));
                    break;

                case HeadwearStyle.Crown:
                    // The band is meant to sit ON the head, not pierce it.
                    PartBuilder.Mesh(root, "Ring",
                        PartBuilder.Cached("crownring", () =>
                        {
                            var cr = new List<Ring>();
                            cr.Add(new Ring(0.05f, 0.104f, 0.11f, 0f, -0.005f));
                            cr.Add(new Ring(0.115f, 0.108f, 0.114f, 0f, -0.005f));
                            // Two rings, widening slightly from 0.104 to 0.108 between y 0.05 and
                            // 0.115. It passes true and false for the two flags where the hat
                            // crowns pass false and true.
                            return Loft.Build(cr, 22, 1f, 1f, true, false, "CrownRing");
                        }), Gold(c));
                    for (int i = 0; i < 6; i++)
                    {
                        // Six points at 60° steps.
                        float a = (float)i / 6 * Mathf.PI * 2f;
                        // x uses 0.104 but z uses 0.11, with a 0.005 shift back, so the points
                        // follow an oval matching the head rather than a circle. They sit at y
                        // 0.112, just under the ring's 0.115 top.
                        var posG = new Vector3(Mathf.Sin(a) * 0.104f, 0.112f, Mathf.Cos(a) * 0.11f - 0.005f);
                        // The returned transform is kept as p so the jewel can be parented to the
                        // point itself.
                        var p = PartBuilder.Mesh(root, "Point",
                            PartBuilder.Cached("crownpoint", () =>
                            {
                                var cr = new List<Ring>();
                                // A cone 0.050 tall, tapering from radius 0.016 to a 0.002 tip.
                                cr.Add(new Ring(0f, 0.016f, 0.012f, 0f, 0f));
                                cr.Add(new Ring(0.050f, 0.002f, 0.002f, 0f, 0f));
                                return Loft.Build(cr, 8, 1f, 1f, true, false, "CrownPoint");
                            }), Gold(c), posG);
                        // The jewel sits at 0.055 in the point's own space, just above the 0.050
                        // tip. Even i gives red and odd i gives blue, so the colours alternate
                        // around the ring.
                        PartBuilder.Ell(p, "Jewel", AvatarMaterials.Emissive(i % 2 == 0 ? new Color(0.9f, 0.1f, 0.2f) : new Color(0.1f, 0.5f, 0.95f), 0.6f),
                            new Vector3(0, 0.055f, 0f), 0.009f, 0.009f, 0.009f);
                    }
                    break;

                case HeadwearStyle.Wizard:
                    PartBuilder.Mesh(root, "Cone",
                        PartBuilder.Cached("wizcone", () =>
                        {
                            var cr = new List<Ring>();
                            cr.Add(new Ring(0.040f, 0.100f, 0.106f, 0f, -0.006f));
                            // The fifth Ring value grows from -0.006 to -0.060 toward the tip,
                            // unlike the constant values used by the other hats.
                            cr.Add(new Ring(0.140f, 0.075f, 0.080f, 0f, -0.012f));
                            cr.Add(new Ring(0.240f, 0.050f, 0.052f, 0f, -0.025f));
                            cr.Add(new Ring(0.330f, 0.028f, 0.030f, 0f, -0.040f));
                            cr.Add(new Ring(0.400f, 0.008f, 0.008f, 0f, -0.060f));
                            return Loft.Build(cr, 20, 1f, 1f, false, true, "WizCone");
                        }), cloth);
                    PartBuilder.Mesh(root, "Brim",
                        PartBuilder.Cached("wizbrim", () =>
                        {
                            var br = new List<Ring>();
                            br.Add(new Ring(0.050f, 0.100f, 0.106f, 0f, -0.005f));
                            br.Add(new Ring(0.045f, 0.200f, 0.210f, 0f, -0.005f));
                            br.Add(new Ring(0.040f, 0.202f, 0.212f, 0f, -0.005f));
                            br.Add(new Ring(0.036f, 0.104f, 0.110f, 0f, -0.005f));
                            return Loft.Build(br, 24, 1f, 1f, false, false, "WizBrim");
                        }), accent);
                    // Glowing gold stars up the front of the cone.
                    var starColor = new Color(1f, 0.9f, 0.4f);
                    for (int i = 0; i < 4; i++)
                    {
                        // The four stars climb 0.055 apart (y 0.12, 0.175, 0.23, 0.285) while z
                        // steps back 0.012 each (0.075 to 0.039). This roughly follows the cone's
                        // shrinking radius, e.g. 0.075 at y 0.14 and 0.050 at y 0.24.
                        float hh = 0.12f + i * 0.055f;
                        PartBuilder.Ell(root, "Star", AvatarMaterials.Emissive(starColor, 0.8f),
                            new Vector3(0, hh, 0.075f - i * 0.012f), 0.012f, 0.012f, 0.004f, new Vector3(-20, 0, 0));
                    }
                    break;

                case HeadwearStyle.Headband:
                    // Sits below the crown, on the forehead.
                    PartBuilder.Mesh(root, "Band",
                        PartBuilder.Cached("hband", () => Loft.Torus(0.099f, 0.011f, 1.6f, 24, 8)),
                        cloth, new Vector3(0, 0.052f, -0.005f), stretch: new Vector3(1f, 1f, 1.08f));
                    break;

                case HeadwearStyle.Headphones:
                    for (int i = 0; i <= 8; i++)
                    {
                        // Nine segments trace a half circle from -90° to +90°. t = 0 is the top,
                        // at (0, 0.145), and t = ±90° reaches the sides at (±0.118, 0.020), just
                        // above the cups.
                        float t = Mathf.Lerp(-90f, 90f, i / 8f) * Mathf.Deg2Rad;
                        var pos = new Vector3(Mathf.Sin(t) * 0.118f, 0.020f + Mathf.Cos(t) * 0.125f, -0.005f);
                        // The z rotation of 90 - t lays each segment along the arc. At t = 0 it is
                        // 90°, lying flat across the top, and at t = 90° it is 0°, standing
                        // upright at the side.
                        PartBuilder.Ell(root, "Band", accent, pos, 0.011f, 0.030f, 0.015f, new Vector3(0, 0, 90f - t * Mathf.Rad2Deg));
                    }
                    PartBuilder.Ell(root, "CupL", cloth, new Vector3(-0.112f, 0.005f, -0.005f), 0.026f, 0.05f, 0.05f);
                    PartBuilder.Ell(root, "CupR", cloth, new Vector3(0.112f, 0.005f, -0.005f), 0.026f, 0.05f, 0.05f);
                    // Pads sit at ±0.129, outside the ±0.112 cups.
                    PartBuilder.Ell(root, "PadL", AvatarMaterials.Get(new Color(0.9f, 0.3f, 0.5f), 0.15f), new Vector3(-0.129f, 0.005f, -0.005f), 0.010f, 0.035f, 0.035f);
                    PartBuilder.Ell(root, "PadR", AvatarMaterials.Get(new Color(0.9f, 0.3f, 0.5f), 0.15f), new Vector3(0.129f, 0.005f, -0.005f), 0.010f, 0.035f, 0.035f);
                    break;

                case HeadwearStyle.LeafCrown:
                    // Leaves take the headwear colour through Get with 0.3, not the Cloth value.
                    var leaf = AvatarMaterials.Get(c, 0.3f);
                    for (int i = 0; i < 7; i++)
                    {
                        float a = (float)i / 7 * Mathf.PI * 2f;
                        // Seven leaf clusters about 51° apart on a 0.09 circle at y 0.100. Each
                        // cluster gets its own pivot so the rotation below turns its three leaves
                        // together.
                        var leafRoot = PartBuilder.Pivot(root, "LeafRoot", new Vector3(Mathf.Sin(a) * 0.09f, 0.100f, Mathf.Cos(a) * 0.09f - 0.005f));
                        // Yaw by the cluster's angle first, then the -24° pitch in that yawed
                        // frame, so each cluster leans the same way relative to the head.
                        leafRoot.localRotation = Quaternion.Euler(0, a * Mathf.Rad2Deg, 0) * Quaternion.Euler(-24f, 0, 0);
                        PartBuilder.Ell(leafRoot, "Leaf", leaf, new Vector3(0, 0.05f, 0), 0.013f, 0.06f, 0.004f);
                        // The side leaves are offset ±0.020 and rolled ±24° about z, fanning out
                        // from the centre leaf.
                        PartBuilder.Ell(leafRoot, "LeafL", leaf, new Vector3(-0.020f, 0.035f, 0), 0.009f, 0.042f, 0.004f, new Vector3(0, 0, 24f));
                        PartBuilder.Ell(leafRoot, "LeafR", leaf, new Vector3(0.020f, 0.035f, 0), 0.009f, 0.042f, 0.004f, new Vector3(0, 0, -24f));
                    }
                    break;

                case HeadwearStyle.Tam:
                    // Slouchy dome that flops forward.
                    PartBuilder.Mesh(root, "Band",
                        PartBuilder.Cached("tamband", () => Loft.Torus(0.100f, 0.012f, 1.5f, 24, 8)),
                        accent, new Vector3(0, 0.045f, -0.005f), stretch: new Vector3(1f, 1f, 1.07f));
                    // A wide, flattened ellipsoid shifted back by 0.045 and pitched -6°.
                    PartBuilder.Ell(root, "Tam", cloth, new Vector3(0, 0.105f, -0.045f), 0.175f, 0.085f, 0.180f, new Vector3(-6, 0, 0));
                    // The stripe is slightly larger than the tam (0.178 vs 0.175 and 0.183 vs
                    // 0.180) at y 0.115, so it shows through the tam's surface as a band.
                    PartBuilder.Ell(root, "Stripe", AvatarMaterials.Get(new Color(0.95f, 0.8f, 0.2f), 0.15f), new Vector3(0, 0.115f, -0.045f), 0.178f, 0.02f, 0.183f, new Vector3(-6, 0, 0));
                    break;

                default: break;
            }
        }

        // --- Glasses --------------------------------------------------------
        public static void BuildGlasses(Transform head, AvatarLook look)
        {
            // With no glasses, nothing is created.
            if (look.glasses == GlassesStyle.None) return;
            var dark = AvatarMaterials.Get(new Color(0.03f, 0.03f, 0.04f), 0.85f);
            var frame = AvatarMaterials.Metal(look.glassesColor, 0.6f, 0.4f);

            // Adds the two side arms at ±width. Each style passes a width matched to its lens
            // spread: 0.088 for Shades and Heart, 0.090 for the others.
            void Temples(float width)
            {
                PartBuilder.Prim(PrimitiveType.Cube, head, "TempleL", frame, new Vector3(-width, 0.020f, 0.045f), new Vector3(0.006f, 0.006f, 0.10f));
                PartBuilder.Prim(PrimitiveType.Cube, head, "TempleR", frame, new Vector3(width, 0.020f, 0.045f), new Vector3(0.006f, 0.006f, 0.10f));
            }

            switch (look.glasses)
            {
                case GlassesStyle.Shades:
                    PartBuilder.Ell(head, "LensL", dark, new Vector3(-0.038f, 0.020f, 0.093f), 0.033f, 0.022f, 0.008f);
                    PartBuilder.Ell(head, "LensR", dark, new Vector3(0.038f, 0.020f, 0.093f), 0.033f, 0.022f, 0.008f);
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bridge", frame, new Vector3(0, 0.028f, 0.093f), new Vector3(0.024f, 0.006f, 0.006f));
                    Temples(0.088f);
                    break;

                case GlassesStyle.Round:
                {
                    // Torus needs rotating to face forward: its hole axis is its own normal.
                    // The lens is a flat disc so it can't be confused for a tinted ball.
                    var glass = AvatarMaterials.Glass(new Color(0.85f, 0.95f, 1f));
                    // i takes only -1 and +1, mirroring each eye to x = ∓0.038.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        // Both rims use the constant key "roundrim", and lens and rim share a
                        // centre.
                        PartBuilder.Mesh(head, "Rim", PartBuilder.Cached("roundrim", () => Loft.Torus(0.027f, 0.0032f, 1f, 22, 6)), frame,
                            new Vector3(0.038f * i, 0.020f, 0.093f), new Vector3(90f, 0, 0));
                        PartBuilder.Ell(head, "Lens", glass, new Vector3(0.038f * i, 0.020f, 0.093f), 0.026f, 0.026f, 0.002f);
                    }
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bridge", frame, new Vector3(0, 0.028f, 0.093f), new Vector3(0.022f, 0.004f, 0.004f));
                    Temples(0.090f);
                    break;
                }

                case GlassesStyle.Aviator:
                {
                    var green = AvatarMaterials.Get(new Color(0.16f, 0.20f, 0.10f), 0.85f);
                    for (int i = -1; i <= 1; i += 2)
                    {
                        float x = 0.037f * i;
                        PartBuilder.Ell(head, "Lens", green, new Vector3(x, 0.017f, 0.093f), 0.032f, 0.030f, 0.007f);
                        // The rim sits at z 0.096, ahead of the 0.093 lens, and is stretched 5%
                        // along x to match the lens's wider-than-tall shape.
                        PartBuilder.Mesh(head, "Rim", PartBuilder.Cached("aviarim", () => Loft.Torus(0.030f, 0.0026f, 1f, 22, 6)), frame,
                            new Vector3(x, 0.017f, 0.096f), new Vector3(90f, 0, 0), new Vector3(1.05f, 1f, 1f));
                    }
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bridge", frame, new Vector3(0, 0.032f, 0.093f), new Vector3(0.026f, 0.004f, 0.004f));
                    Temples(0.090f);
                    break;
                }

                case GlassesStyle.Heart:
                {
                    // The heart colour is the glasses colour the player chose.
                    var heart = AvatarMaterials.Get(look.glassesColor, 0.7f);
                    for (int i = -1; i <= 1; i += 2)
                    {
                        float x = 0.038f * i;
                        // Two circles side by side form the heart's lobes. The 45°-rolled cube set
                        // 0.010 lower supplies the point.
                        PartBuilder.Ell(head, "HeartA", heart, new Vector3(x - 0.011f, 0.028f, 0.093f), 0.016f, 0.016f, 0.007f);
                        PartBuilder.Ell(head, "HeartB", heart, new Vector3(x + 0.011f, 0.028f, 0.093f), 0.016f, 0.016f, 0.007f);
                        PartBuilder.Prim(PrimitiveType.Cube, head, "HeartC", heart, new Vector3(x, 0.018f, 0.093f), new Vector3(0.026f, 0.026f, 0.012f), new Vector3(0, 0, 45f));
                    }
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bridge", frame, new Vector3(0, 0.030f, 0.093f), new Vector3(0.020f, 0.005f, 0.005f));
                    Temples(0.088f);
                    break;
                }

                case GlassesStyle.Pixel:
                    // The bar joins the two lenses along their top edge at y 0.034.
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bar", dark, new Vector3(0, 0.034f, 0.093f), new Vector3(0.180f, 0.014f, 0.012f));
                    PartBuilder.Prim(PrimitiveType.Cube, head, "LensL", dark, new Vector3(-0.038f, 0.018f, 0.093f), new Vector3(0.062f, 0.032f, 0.012f));
                    PartBuilder.Prim(PrimitiveType.Cube, head, "LensR", dark, new Vector3(0.038f, 0.018f, 0.093f), new Vector3(0.062f, 0.032f, 0.012f));
                    Temples(0.090f);
                    break;

                case GlassesStyle.ThreeD:
                    PartBuilder.Prim(PrimitiveType.Cube, head, "FrameL", frame, new Vector3(-0.038f, 0.020f, 0.093f), new Vector3(0.064f, 0.042f, 0.008f));
                    PartBuilder.Prim(PrimitiveType.Cube, head, "FrameR", frame, new Vector3(0.038f, 0.020f, 0.093f), new Vector3(0.064f, 0.042f, 0.008f));
                    // The lenses sit at z 0.0975, 0.0045 ahead of the frames, so they show in
                    // front of them. Left is red and right is cyan.
                    PartBuilder.Prim(PrimitiveType.Cube, head, "LensL", AvatarMaterials.Emissive(new Color(0.95f, 0.15f, 0.15f), 0.4f),
                        new Vector3(-0.038f, 0.020f, 0.0975f), new Vector3(0.052f, 0.032f, 0.004f));
                    PartBuilder.Prim(PrimitiveType.Cube, head, "LensR", AvatarMaterials.Emissive(new Color(0.15f, 0.8f, 0.95f), 0.4f),
                        new Vector3(0.038f, 0.020f, 0.0975f), new Vector3(0.052f, 0.032f, 0.004f));
                    Temples(0.090f);
                    break;

                case GlassesStyle.Star:
                {
                    // The material is named gold but uses the player's glasses colour.
                    var gold = AvatarMaterials.Get(look.glassesColor, 0.7f);
                    for (int i = -1; i <= 1; i += 2)
                    {
                        float x = 0.038f * i;
                        // Three identical bars rolled 0°, 60° and 120° cross at one centre to form
                        // a six-pointed star per eye.
                        PartBuilder.Prim(PrimitiveType.Cube, head, "StarA", gold, new Vector3(x, 0.020f, 0.093f), new Vector3(0.052f, 0.018f, 0.010f));
                        PartBuilder.Prim(PrimitiveType.Cube, head, "StarB", gold, new Vector3(x, 0.020f, 0.093f), new Vector3(0.052f, 0.018f, 0.010f), new Vector3(0, 0, 60f));
                        PartBuilder.Prim(PrimitiveType.Cube, head, "StarC", gold, new Vector3(x, 0.020f, 0.093f), new Vector3(0.052f, 0.018f, 0.010f), new Vector3(0, 0, 120f));
                    }
                    PartBuilder.Prim(PrimitiveType.Cube, head, "Bridge", frame, new Vector3(0, 0.028f, 0.093f), new Vector3(0.024f, 0.004f, 0.004f));
                    Temples(0.090f);
                    break;
                }
            }
        }

        // --- Neckwear -------------------------------------------------------
        public static void BuildNeck(Transform torso, AvatarLook look)
        {
            // With no neckwear, nothing is created. All parts hang from torso at a height of about
            // 0.34 to 0.51.
            if (look.neck == NeckStyle.None) return;
            var c = look.neckColor;
            switch (look.neck)
            {
                case NeckStyle.Chain:
                    // The chain always uses this fixed gold, ignoring neckColor.
                    var gold = AvatarMaterials.Metal(new Color(0.95f, 0.75f, 0.25f), 0.85f, 1f);
                    PartBuilder.Mesh(torso, "Chain",
                        PartBuilder.Cached("chain", () => Loft.Torus(0.100f, 0.0045f, 1f, 26, 6)),
                        gold, new Vector3(0, 0.475f, 0.030f), new Vector3(-35f, 0, 0), Vector3.one);
                    PartBuilder.Ell(torso, "Medal", gold, new Vector3(0, 0.400f, 0.115f), 0.020f, 0.020f, 0.006f);
                    break;
                case NeckStyle.Bandana:
                    PartBuilder.Mesh(torso, "Knot",
                        PartBuilder.Cached("bandknot", () => Loft.Torus(0.060f, 0.028f, 1.05f, 22, 8)),
                        Cloth(c), new Vector3(0, 0.505f, 0.005f));
                    // A square rolled 45° hangs as a diamond below the knot.
                    PartBuilder.Prim(PrimitiveType.Cube, torso, "Tip", Cloth(c), new Vector3(0, 0.445f, 0.078f), new Vector3(0.085f, 0.085f, 0.018f), new Vector3(0, 0, 45f));
                    // A small white diamond sits 0.011 in front of the tip, at z 0.089 vs 0.078,
                    // so it is not hidden inside it.
                    PartBuilder.Prim(PrimitiveType.Cube, torso, "Dots", Cloth(Color.white), new Vector3(0, 0.445f, 0.089f), new Vector3(0.020f, 0.020f, 0.006f), new Vector3(0, 0, 45f));
                    break;
                case NeckStyle.Scarf:
                    PartBuilder.Mesh(torso, "Wrap",
                        PartBuilder.Cached("scarfwrap", () => Loft.Torus(0.066f, 0.034f, 1.15f, 22, 8)),
                        Cloth(c), new Vector3(0, 0.500f, 0.004f));
                    // The second loop is the neck colour blended halfway to white, set 0.025 lower
                    // and pitched -8° so the two loops read as separate wraps.
                    PartBuilder.Mesh(torso, "Wrap2",
                        PartBuilder.Cached("scarfwrap2", () => Loft.Torus(0.068f, 0.030f, 1.1f, 22, 8)),
                        Cloth(Color.Lerp(c, Color.white, 0.5f)), new Vector3(0, 0.475f, 0.006f), new Vector3(-8, 0, 0));
                    // The hanging end is offset to the left front and tilted slightly. Its white
                    // stripe is placed 0.011 in front of it.
                    PartBuilder.Prim(PrimitiveType.Cube, torso, "Tail", Cloth(c), new Vector3(-0.045f, 0.340f, 0.105f), new Vector3(0.062f, 0.270f, 0.020f), new Vector3(-4, 0, 3));
                    PartBuilder.Prim(PrimitiveType.Cube, torso, "TailStripe", Cloth(Color.white), new Vector3(-0.045f, 0.300f, 0.116f), new Vector3(0.064f, 0.026f, 0.006f), new Vector3(-4, 0, 3));
                    break;
                case NeckStyle.Lei:
                    // Flower colours cycle through four entries by i % 4, so the chosen neck
                    // colour is used on flowers 0, 4, 8 and 12.
                    var petal = new[] { c, new Color(1f, 0.9f, 0.3f), new Color(1f, 0.55f, 0.2f), Color.white };
                    for (int i = 0; i < 16; i++)
                    {
                        float a = (float)i / 16 * Mathf.PI * 2f;
                        // Sixteen flowers at 22.5° steps. Only the front half, where cos(a) > 0,
                        // dips. a = 0 gives the lowest front flower at y 0.395, z 0.135, while a =
                        // π stays at y 0.470, z -0.065 behind the neck.
                        var pos = new Vector3(Mathf.Sin(a) * 0.120f, 0.470f - Mathf.Max(0, Mathf.Cos(a)) * 0.075f, Mathf.Cos(a) * 0.100f + 0.035f);
                        PartBuilder.Ell(torso, "Flower", Cloth(petal[i % petal.Length]), pos, 0.026f, 0.020f, 0.026f);
                    }
                    break;
                case NeckStyle.Bowtie:
                    // The two wings are mirrored at ±0.030 and rolled ±14° so they flare outward
                    // from the knot.
                    PartBuilder.Ell(torso, "BowL", Cloth(c), new Vector3(-0.030f, 0.492f, 0.062f), 0.028f, 0.020f, 0.010f, new Vector3(0, 0, 14f));
                    PartBuilder.Ell(torso, "BowR", Cloth(c), new Vector3(0.030f, 0.492f, 0.062f), 0.028f, 0.020f, 0.010f, new Vector3(0, 0, -14f));
                    // The knot is the neck colour at 80% and sits 0.004 in front of the wings.
                    PartBuilder.Ell(torso, "Knot", Cloth(c * 0.8f), new Vector3(0, 0.492f, 0.066f), 0.011f, 0.011f, 0.011f);
                    break;
                case NeckStyle.Pendant:
                    // The cord has the same radius, height and -35° tilt as the chain but a
                    // thinner 0.0022 tube, under its own "cord" key.
                    PartBuilder.Mesh(torso, "Cord",
                        PartBuilder.Cached("cord", () => Loft.Torus(0.100f, 0.0022f, 1f, 24, 5)),
                        AvatarMaterials.Get(new Color(0.15f, 0.10f, 0.07f), 0.15f), new Vector3(0, 0.475f, 0.030f), new Vector3(-35f, 0, 0), Vector3.one);
                    // The leaf hangs where the chain's medal does and takes the chosen neck
                    // colour.
                    PartBuilder.Ell(torso, "Leaf", AvatarMaterials.Get(c, 0.5f), new Vector3(0, 0.400f, 0.118f), 0.018f, 0.030f, 0.005f);
                    break;
            }
        }
    }
}
