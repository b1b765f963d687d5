/*
 * Builds procedural gear props from primitives, lofted meshes and materials chosen by each item's
 * style number. TrayMaterials maps a tray style to a surface and rim material pair, and the tray
 * preview reuses it. BuildLighter puts a lighter under a new pivot and passes back its flame
 * transform and an unlit point light for the caller to drive. BuildPreview switches on the item's
 * slot to build a standalone preview object, scaling small items up. For lighters it hands
 * BuildLighter's flame and light to a FlameFlicker, which turns the light on and makes the flame's
 * height waver every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using ValviRo.Economy;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Gear models for the tradeable market items. Each model is built in the coordinate frame
    /// the hand prop transform expects (local +Y along the item's long axis).
    ///
    /// Styles pick textured, metallic or emissive materials on top of the same simple forms.
    /// </summary>
    public static class GearModels
    {
        /// <summary>Tray slab surface material and rim material, chosen by the tray's style.</summary>
        public static void TrayMaterials(GearItem tray, out Material surface, out Material rim)
        {
            // Style 0 and any number without a case fall to the default plain pair, where the rim
            // is the surface colour darkened to 70%. Both out parameters are assigned on every
            // branch, so callers always get two materials.
            switch (tray.style)
            {
                case 2: // Wood
                    surface = AvatarMaterials.Textured(AvatarTextures.Wood(tray.color, tray.color2, tray.id), Color.white, 0.30f);
                    rim = AvatarMaterials.Get(tray.color2 * 0.75f, 0.3f);
                    break;
                case 1: // Marble
                    surface = AvatarMaterials.Textured(AvatarTextures.Marble(tray.color, tray.color2, tray.id), Color.white, 0.75f);
                    rim = AvatarMaterials.Metal(new Color(0.9f, 0.72f, 0.3f), 0.85f, 1.0f);
                    break;
                case 3: // Striped
                    surface = AvatarMaterials.Textured(AvatarTextures.Get(OutfitPattern.Stripes, tray.color, tray.color2), Color.white, 0.35f);
                    rim = AvatarMaterials.Get(new Color(0.12f, 0.10f, 0.08f), 0.3f);
                    break;
                case 4: // Galaxy
                    surface = AvatarMaterials.Textured(AvatarTextures.Get(OutfitPattern.Galaxy, tray.color, tray.color2), Color.white, 0.7f);
                    // Galaxy is the only tray style whose rim can glow; with glow off it gets an
                    // ordinary material in color2.
                    rim = tray.glow ? AvatarMaterials.Emissive(tray.color2, 1.6f) : AvatarMaterials.Get(tray.color2, 0.5f);
                    break;
                case 6: // Checker
                    surface = AvatarMaterials.Textured(AvatarTextures.Get(OutfitPattern.Checker, tray.color, tray.color2), Color.white, 0.4f);
                    rim = AvatarMaterials.Metal(new Color(0.75f, 0.75f, 0.8f), 0.8f, 1.0f);
                    break;
                case 5: // Chrome
                    surface = AvatarMaterials.Metal(tray.color, 0.85f, 1.0f);
                    rim = AvatarMaterials.Metal(tray.color * 0.8f, 0.8f, 1.0f);
                    break;
                default:
                    surface = AvatarMaterials.Get(tray.color, 0.5f);
                    rim = AvatarMaterials.Get(tray.color * 0.7f, 0.4f);
                    break;
            }
        }

        #region Lighter

        /// <summary>
        /// Builds a lighter model with its body along local +Y and the flame at the top.
        ///
        /// Three styles: 0 = classic disposable body, 1 = vintage petrol (hinged lid + wick),
        /// 2 = torch (nozzle + trigger, blue flame).
        /// </summary>
        public static Transform BuildLighter(GearItem item, Transform parent, out Transform flame, out Light flameLight)
        {
            var root = PartBuilder.Pivot(parent, "Lighter", Vector3.zero);
            // Only styles 1 and 2 are matched by name. Any other number, 0 included, gets the
            // disposable shape in the final else branch, but only style 0 gets the non-metal body
            // material.
            bool torch = item.style == 2, petrol = item.style == 1;
            var body = item.style == 0 ? AvatarMaterials.Get(item.color, 0.7f) : AvatarMaterials.Metal(item.color, 0.85f, 1.0f);
            // Only the torch style gets the blue flame colour; every other style uses the orange
            // one.
            var flameCol = torch ? new Color(0.35f, 0.65f, 1.0f) : new Color(1.0f, 0.62f, 0.15f);

            if (torch)
            {
                PartBuilder.Prim(PrimitiveType.Capsule, root, "Body", body, new Vector3(0, 0.035f, 0), new Vector3(0.024f, 0.035f, 0.024f));
                PartBuilder.Prim(PrimitiveType.Capsule, root, "Nozzle", AvatarMaterials.Metal(new Color(0.75f, 0.75f, 0.8f), 0.75f, 0.9f), new Vector3(0, 0.085f, 0), new Vector3(0.014f, 0.016f, 0.014f));
                PartBuilder.Prim(PrimitiveType.Cube, root, "Trigger", AvatarMaterials.Get(new Color(0.15f, 0.15f, 0.17f), 0.15f), new Vector3(0, 0.045f, 0.016f), new Vector3(0.008f, 0.03f, 0.008f));
            }
            else if (petrol)
            {
                PartBuilder.Prim(PrimitiveType.Cube, root, "Body", body, new Vector3(0, 0.02f, 0), new Vector3(0.036f, 0.048f, 0.014f));
                // Hinged lid, tilted open.
                PartBuilder.Prim(PrimitiveType.Cube, root, "Lid", body, new Vector3(0.01f, 0.058f, -0.012f), new Vector3(0.036f, 0.026f, 0.014f), new Vector3(0, 0, 18));
                PartBuilder.Prim(PrimitiveType.Capsule, root, "Wick", AvatarMaterials.Metal(new Color(0.7f, 0.7f, 0.75f), 0.75f, 0.9f), new Vector3(-0.004f, 0.05f, 0), new Vector3(0.009f, 0.012f, 0.009f));
                // The stripe is skipped only when color2 equals color scaled by 0.6 in every
                // channel, alpha included.
                if (item.color2 != item.color * 0.6f)
                    PartBuilder.Prim(PrimitiveType.Cube, root, "Stripe", AvatarMaterials.Get(item.color2, 0.15f), new Vector3(0, 0.02f, 0.0075f), new Vector3(0.037f, 0.012f, 0.002f));
            }
            else
            {
                PartBuilder.Prim(PrimitiveType.Cube, root, "Body", body, new Vector3(0, 0.025f, 0), new Vector3(0.022f, 0.062f, 0.011f));
                PartBuilder.Prim(PrimitiveType.Cube, root, "Cap", AvatarMaterials.Metal(new Color(0.8f, 0.8f, 0.84f), 0.75f, 0.9f), new Vector3(0, 0.058f, 0), new Vector3(0.02f, 0.014f, 0.013f));
            }

            // Flame at the top of the lighter.
            float flameY = torch ? 0.11f : 0.085f;
            // The petrol flame is moved by the same -0.004 x offset as the wick, so it sits on the
            // wick. The torch flame is taller (0.03 vs 0.017) and placed higher, above the nozzle.
            flame = PartBuilder.Ell(root, "Flame", AvatarMaterials.Emissive(flameCol, 2.4f), new Vector3(petrol ? -0.004f : 0, flameY, 0), 0.009f, torch ? 0.03f : 0.017f, 0.009f);

            // Point light at the flame, off until lit.
            var lightObj = new GameObject("FlameLight");
            // Parenting with worldPositionStays false makes the local position below relative to
            // root, whatever the parent's transform is.
            lightObj.transform.SetParent(root, false);
            lightObj.transform.localPosition = new Vector3(0, flameY, 0);
            flameLight = lightObj.AddComponent<Light>();
            flameLight.color = flameCol;
            flameLight.range = 0.9f;
            // The light starts at zero intensity, so a built lighter casts no light until
            // something raises it. In the shop preview, FlameFlicker.Start sets it to 0.8.
            flameLight.intensity = 0f;
            flameLight.shadows = LightShadows.None;

            return root;
        }

        #endregion

        #region Shop previews

        /// <summary>Cached hexagonal prism mesh of the given radius and height.</summary>
        private static Mesh Hex(float radius, float height)
        {
            // The cache key rounds radius and height to four decimals, so sizes that agree to that
            // precision share one mesh.
            return PartBuilder.Cached("gm_hex" + radius.ToString("0.####") + "_" + height.ToString("0.####"), () =>
            {
                var rings = new List<Ring>
                {
                    new Ring(0, radius, radius),
                    new Ring(height, radius, radius)
                };
                // rotate 30deg so two flats face ±Z (long axis is along local Y then)
                return Loft.Transform(Loft.Build(rings, 6, 1f, 1f, true, true, "Hex"), Matrix4x4.Rotate(Quaternion.Euler(0, 30, 0)));
            });
        }

        /// <summary>Builds a preview model for the shop UI (procedural only).</summary>
        public static GameObject BuildPreview(GearItem item)
        {
            var go = new GameObject("GearPreview_" + item.id);
            var root = go.transform;
            switch (item.slot)
            {
                case GearSlot.Grinder:
                {
                    var p = PartBuilder.Pivot(root, "Grinder", Vector3.zero);
                    // The grinder is built at real-world size, so the pivot is scaled by 5 for the
                    // preview.
                    p.localScale = Vector3.one * 5f;
                    bool electric = item.style == 1, gold = item.style == 2;
                    // Multiplying a Unity Color by a float also scales its alpha, so alpha is set
                    // back to 1 to keep the body opaque.
                    var tan = item.color * 0.78f; tan.a = 1;
                    var bodyMat = AvatarMaterials.Metal(tan, 0.6f, 0.75f);
                    var lidMat = AvatarMaterials.Metal(gold && !electric ? item.color2 : item.color, 0.7f, 0.8f);
                    if (electric)
                    {
                        // The electric style stacks two hex prisms: base 0 to 0.03, lid 0.03 to
                        // 0.042. The hex radius 0.0442 is close to the cylinder style's radius.
                        PartBuilder.Mesh(p, "Base", Hex(0.0442f, 0.03f), bodyMat, Vector3.zero);
                        PartBuilder.Mesh(p, "Lid", Hex(0.0442f, 0.012f), lidMat, new Vector3(0, 0.03f, 0));
                    }
                    else
                    {
                        // Unity's cylinder primitive is 2 units tall and 1 unit across. A y scale
                        // of 0.05*0.3 = 0.015 centred at 0.015 spans 0 to 0.03, and x/z 0.085 give
                        // a radius of 0.0425. The lid (half-height 0.006 at 0.036) spans 0.03 to
                        // 0.042, the same heights as the electric hex version.
                        PartBuilder.Prim(PrimitiveType.Cylinder, p, "Base", bodyMat, new Vector3(0, 0.05f * 0.3f, 0), new Vector3(0.085f, 0.05f * 0.3f, 0.085f));
                        PartBuilder.Prim(PrimitiveType.Cylinder, p, "Lid", lidMat, new Vector3(0, 0.12f * 0.3f, 0), new Vector3(0.085f, 0.02f * 0.3f, 0.085f));
                    }
                    // The gold band is 1.07 times the body's width, so it stands proud of the body
                    // surface, and 0.009 tall around height 0.014.
                    if (gold)
                        PartBuilder.Prim(PrimitiveType.Cylinder, p, "Band", AvatarMaterials.Metal(item.color2, 0.85f, 1.0f), new Vector3(0, 0.014f, 0), new Vector3(0.085f * 1.07f, 0.015f * 0.3f, 0.085f * 1.07f));
                    PartBuilder.Ell(p, "Knob", item.glow ? AvatarMaterials.Emissive(item.color2, 1.8f) : AvatarMaterials.Metal(new Color(0.22f, 0.23f, 0.26f), 0.5f, 0.6f),
                        new Vector3(0, 0.048f, 0), 0.011f, 0.011f, 0.011f);
                    // The glow ring, about 0.0434 in radius, sits just outside the 0.0425 body at
                    // the seam near 0.031. It shares the knob's emissive colour.
                    if (item.glow)
                        PartBuilder.Prim(PrimitiveType.Cylinder, p, "Glow", AvatarMaterials.Emissive(item.color2, 1.8f), new Vector3(0, 0.031f, 0), new Vector3(0.0867f, 0.005f * 0.3f, 0.0867f));
                    break;
                }
                case GearSlot.Papers:
                {
                    var p = PartBuilder.Pivot(root, "Papers", Vector3.zero);
                    // Five sheets are stacked 0.0016 apart and fanned about Y at -16, -8, 0, 8 and
                    // 16 degrees. Only the top sheet (i == 4) has the full item colour; the rest
                    // are lightened 40% toward white.
                    for (int i = 0; i < 5; i++)
                    {
                        var c = i == 4 ? item.color : Color.Lerp(item.color, Color.white, 0.4f);
                        PartBuilder.Prim(PrimitiveType.Cube, p, "Sheet", AvatarMaterials.Get(c, 0.2f), new Vector3(0, 0.004f + i * 0.0016f, 0), new Vector3(0.275f, 0.006f, 0.1625f), new Vector3(0, 8f * (i - 2), 0));
                    }
                    // The cover's local position is set to y 0.002 after creation, which replaces
                    // the 0.0025 passed in.
                    PartBuilder.Prim(PrimitiveType.Cube, p, "Cover", AvatarMaterials.Get(item.color * 0.6f, 0.3f), new Vector3(0, 0.0025f, 0), new Vector3(0.3f, 0.005f, 0.175f)).localPosition = new Vector3(0, 0.002f, 0);
                    break;
                }
                case GearSlot.Mat:
                {
                    var p = PartBuilder.Pivot(root, "Mat", Vector3.zero);
                    var c = item.color;
                    PartBuilder.Prim(PrimitiveType.Cube, p, "MatSheet", AvatarMaterials.Get(c, 0.3f), new Vector3(0, 0.006f, 0), new Vector3(1.2f * 0.9f, 0.025f * 0.8f, 0.6f));
                    // Nine slats are spaced 0.125 apart, from x -0.5 to 0.5, across the mat sheet.
                    for (int i = 0; i < 9; i++)
                        PartBuilder.Prim(PrimitiveType.Cube, p, "Slat", AvatarMaterials.Get(c * 0.75f, 0.3f), new Vector3(-0.5f + i * 0.125f, 0.012f, 0), new Vector3(0.012f, 0.03f * 0.75f, 0.62f));
                    // Rotating the cylinder 90 degrees about X lays its axis along Z. Its y scale
                    // of 0.3 gives a length of 0.6, matching the mat's depth, at the mat's +x end.
                    PartBuilder.Prim(PrimitiveType.Cylinder, p, "Roll", AvatarMaterials.Get(c * 0.9f, 0.3f), new Vector3(0.62f, 0.05f, 0), new Vector3(0.09f, 0.3f, 0.09f), new Vector3(90, 0, 0));
                    break;
                }
                case GearSlot.Tray:
                {
                    var p = PartBuilder.Pivot(root, "Tray", Vector3.zero);
                    TrayMaterials(item, out var surf, out var rim);
                    // The slab is 1.488 by 0.96. The four rims sit at x ±0.744 and z ±0.48 around
                    // it, each 0.042 tall and centred at 0.027, so they rise above the slab's 0.03
                    // top.
                    PartBuilder.Prim(PrimitiveType.Cube, p, "Slab", surf, new Vector3(0, 0.015f, 0), new Vector3(1.24f * 1.2f, 0.03f, 0.8f * 1.2f));
                    PartBuilder.Prim(PrimitiveType.Cube, p, "RimW", rim, new Vector3(-0.62f * 1.2f, 0.018f * 1.5f, 0), new Vector3(0.035f, 0.028f * 1.5f, 0.995f));
                    PartBuilder.Prim(PrimitiveType.Cube, p, "RimE", rim, new Vector3(0.62f * 1.2f, 0.018f * 1.5f, 0), new Vector3(0.035f, 0.028f * 1.5f, 0.995f));
                    PartBuilder.Prim(PrimitiveType.Cube, p, "RimN", rim, new Vector3(0, 0.018f * 1.5f, 0.48f), new Vector3(1.24f * 1.2f, 0.028f * 1.5f, 0.035f));
                    PartBuilder.Prim(PrimitiveType.Cube, p, "RimS", rim, new Vector3(0, 0.018f * 1.5f, -0.48f), new Vector3(1.24f * 1.2f, 0.028f * 1.5f, 0.035f));
                    break;
                }
                case GearSlot.Lighter:
                {
                    // BuildLighter's own pivot is scaled by 6. The flame and light it passes back
                    // go to the FlameFlicker on the preview root, so the preview flame is lit and
                    // moving.
                    BuildLighter(item, root, out var flame, out var light).localScale = Vector3.one * 6f;
                    var ff = go.AddComponent<FlameFlicker>();
                    ff.flame = flame; ff.light = light;
                    break;
                }
                default:
                {
                    // Any slot without its own case gets a bong preview, with its water transform
                    // resized after it is built.
                    var r = SmokingProps.BuildBong(root, item.color, 1.5f);
                    r.water.localScale = new Vector3(0.082f, 0.058f, 0.082f);
                    break;
                }
            }
            return go;
        }

        #endregion
    }

    /// <summary>Preview-only flame flicker: lights the preview flame and wobbles its height.</summary>
    public class FlameFlicker : MonoBehaviour
    {
        /// <summary>
        /// Set by BuildPreview before Start runs. A null flame makes Update do nothing.
        /// </summary>
        public Transform flame;
        public Light light;
        private Vector3 baseScale;
        /// <summary>
        /// The flame's scale is read once here, so the flicker always scales from the built size
        /// rather than building on itself.
        /// </summary>
        private void Start() { if (flame != null) baseScale = flame.localScale; if (light != null) light.intensity = 0.8f; }
        private void Update()
        {
            if (flame == null) return;
            // The two sine waves use unscaled time, so the flicker keeps running while
            // Time.timeScale is 0. The factor stays within 1 ± 0.34, so the flame's height ranges
            // from 0.66 to 1.34 times its base.
            float f = 1f + 0.22f * Mathf.Sin(Time.unscaledTime * 31f) + 0.12f * Mathf.Sin(Time.unscaledTime * 19f);
            flame.localScale = new Vector3(baseScale.x, baseScale.y * f, baseScale.z);
        }
    }
}
