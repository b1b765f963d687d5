/*
 * Builds and animates a procedural joint on a Unity object: a lofted paper barrel along local +Z
 * from the crutch at z = 0 to the tip at Length, closed by a twisted end while unlit and topped by
 * a char band, an ember ring and an ash column while lit. Create makes the object and Build sets
 * up four dynamic meshes, materials and optional smoke and light. SetState gives the lit flag and
 * the fraction left, and Update eases the shown amount toward it, moves the burn point, grows ash
 * from the burned length and drops a flake past a random limit. Rebuild regenerates meshes only
 * when the burn point or ash length has moved enough. Textures and paper materials are generated
 * once and cached in static fields shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ValviRo.Economy;

namespace ValviRo.Avatar
{
    public class JointModel : MonoBehaviour
    {
        /// <summary>
        /// Barrel length in local units along Z; paper UVs use z / Length, so v = 1 is the lighting
        /// end.
        /// </summary>
        public const float Length = 0.088f;
        public const float CrutchLength = 0.019f;
        public const float MouthRadius = 0.0037f;
        public const float EndRadius = 0.0062f;

        /// <summary>
        /// Burn point when nothing is left: SetState and Update map the fraction left through
        /// Lerp(MinBurnZ, Length, left), so left = 0 keeps a 0.025 stub past the 0.019 crutch, and
        /// left = 0.5 puts the burn point at about 0.0565.
        /// </summary>
        private const float MinBurnZ = 0.024999999f;
        /// <summary>
        /// Vertices per ring minus one: each ring gets Sides + 1 vertices, the last repeating angle
        /// 2π so u runs 0..1 without folding back at the seam.
        /// </summary>
        private const int Sides = 20;

        /// <summary>
        /// Set from outside; Update clamps it to 0..1 and uses it for ember emission and light
        /// intensity, and idle smoke only puffs while the shown glow is below 0.25.
        /// </summary>
        public float Glow { get; set; }

        /// <summary>
        /// Raised by DropAsh after it has spawned a falling flake.
        /// </summary>
        public event System.Action AshFlicked;

        public bool Lit => lit;

        /// <summary>
        /// Blend id from JointId.Blend; part of the paper material cache key and the source of
        /// seed.
        /// </summary>
        private string blend = string.Empty;
        private Color paperColor;
        /// <summary>
        /// Hash masked to 0..1023 plus 17, so 17..1040; offsets the noise on the barrel, char,
        /// ember and ash and the phase of the ember flicker.
        /// </summary>
        private int seed;

        private Mesh paperMesh;
        private Mesh charMesh;
        private Mesh emberMesh;
        private Mesh ashMesh;

        private MeshRenderer paperRenderer;
        private MeshRenderer twistRenderer;
        private Transform twist;
        private Transform charBand;
        private Transform emberRing;
        private Transform ash;
        private Transform crutchCap;
        private Material ashMaterial;
        private Material emberMaterial;

        private ParticleSystem smoke;
        private Light glowLight;

        private bool lit;
        /// <summary>
        /// Fractions of the joint left, 0..1: targetLeft is the latest SetState value and shownLeft
        /// eases toward it in Update.
        /// </summary>
        private float targetLeft = 1f;
        private float shownLeft = 1f;
        /// <summary>
        /// Current burn point in local Z; stays at Length while unlit.
        /// </summary>
        private float burnZ = Length;
        /// <summary>
        /// Values the meshes were last built with; starting at -1 they match no real burn point or
        /// ash length.
        /// </summary>
        private float builtBurnZ = -1f;
        private float builtAsh = -1f;
        /// <summary>
        /// Length of the ash column beyond burnZ; it grows as the burn point moves down and is cut
        /// back when it passes ashLimit.
        /// </summary>
        private float ashLen;
        private float ashLimit = 0.012f;
        private float smokeTimer;
        private float shownGlow;
        public bool IdleSmoke { get; set; } = true;
        /// <summary>
        /// Set once by Create; turns on the travel-based puffs in Update.
        /// </summary>
        private bool sweep;
        private Vector3 lastSweepTip;
        /// <summary>
        /// True after OnEnable, so the next Update only records the tip position instead of
        /// measuring travel from a stale one.
        /// </summary>
        private bool sweepFresh;
        private float sweepTravel;

        /// <summary>
        /// Remembered so Part applies the same shadow mode to renderers it creates later.
        /// </summary>
        private bool hasShadowOverride;
        private ShadowCastingMode shadowOverride;

        /// <summary>sweep: the joint is carried through the air by an arm, so a lit one trails smoke from its tip as it moves.</summary>
        public static JointModel Create(Transform parent, string jointId, Color paperColor, bool withSmoke = true, bool withLight = false,
            bool sweep = false)
        {
            // sweep is assigned before Build, and Build ends with a forced Rebuild, so the
            // returned joint already has its meshes.
            var jointModel = new GameObject("JointModel");
            jointModel.transform.SetParent(parent, false);
            var joint = jointModel.AddComponent<JointModel>();
            joint.sweep = sweep;
            joint.Build(jointId, paperColor, withSmoke, withLight);
            return joint;
        }

        private void Build(string jointId, Color paper, bool withSmoke, bool withLight)
        {
            // seed depends only on the blend, so joints of the same blend get the same lumps and
            // char edge.
            blend = JointId.Blend(jointId);
            paperColor = paper;
            seed = (blend.GetHashCode() & 1023) + 17;
            paperMesh = NewDynamic("JointPaper");
            charMesh = NewDynamic("JointChar");
            emberMesh = NewDynamic("JointEmber");
            ashMesh = NewDynamic("JointAsh");
            // Barrel and twisted tip share one paper material so SetLook can swap both together.
            paperRenderer = Part("Paper", paperMesh, PaperMaterial(paperColor, blend)).GetComponent<MeshRenderer>();
            // The cap sits 0.0006 inside the mouth end so it does not overlap the barrel's first
            // ring at z = 0.
            crutchCap = Part("CrutchEnd", CapMesh(), AvatarMaterials.Textured(CrutchTexture(), Color.white, 0.1f));
            crutchCap.localPosition = new Vector3(0f, 0f, 0.0006f);
            twist = Part("TwistedTip", TwistMesh(), paperRenderer.sharedMaterial);
            twistRenderer = twist.GetComponent<MeshRenderer>();
            charBand = Part("Char", charMesh, AvatarMaterials.Textured(CharTexture(), Color.white, 0.05f));
            // The ember emits at twice the ash's strength; Update rescales both emission colours
            // every frame from the glow.
            emberMaterial = AvatarMaterials.Emissive(EmberColor, 2f);
            emberRing = Part("Ember", emberMesh, emberMaterial);
            ashMaterial = AvatarMaterials.Emissive(EmberColor, 1f);
            ashMaterial.color = Color.white;
            // Texture slots are looked up by property name, so they are only set when the active
            // shader exposes them; mainTexture is set regardless.
            if (ashMaterial.HasProperty("_BaseMap"))
            {
                ashMaterial.SetTexture("_BaseMap", AshAlbedo());
            }
            ashMaterial.mainTexture = AshAlbedo();
            if (ashMaterial.HasProperty("_EmissionMap"))
            {
                ashMaterial.SetTexture("_EmissionMap", AshCracks());
            }
            if (ashMaterial.HasProperty("_Smoothness"))
            {
                ashMaterial.SetFloat("_Smoothness", 0.05f);
            }
            ash = Part("Ash", ashMesh, ashMaterial);
            if (withSmoke)
            {
                // Smoke starts at the unlit tip; Update moves it to the ash end every frame.
                smoke = SmokeEffect.Create(transform, new Vector3(0f, 0.004f, Length), 0.26f);
            }
            if (withLight)
            {
                var lightObject = new GameObject("EmberLight");
                lightObject.transform.SetParent(transform, false);
                glowLight = lightObject.AddComponent<Light>();
                glowLight.type = LightType.Point;
                glowLight.color = new Color(1f, 0.5f, 0.2f);
                glowLight.range = 0.8f;
                // Starts dark; Update sets intensity and enables the light only once it is above
                // 0.01.
                glowLight.intensity = 0f;
                glowLight.shadows = LightShadows.None;
            }
            // Order matters: ashLimit, meshes and part visibility are all settled before the first
            // Update.
            ashLimit = NextAshLimit();
            Rebuild(true);
            ApplyVisibility();
        }

        private static Mesh NewDynamic(string name)
        {
            var mesh = new Mesh { name = name };
            // Marked dynamic because the paper, char, ember and ash meshes are rewritten whenever
            // the burn point moves.
            mesh.MarkDynamic();
            return mesh;
        }

        private Transform Part(string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            if (hasShadowOverride)
            {
                renderer.shadowCastingMode = shadowOverride;
            }
            return part.transform;
        }

        /// <summary>Overrides shadow casting on every mesh part; particle renderers are left alone.</summary>
        public void SetShadowMode(ShadowCastingMode mode)
        {
            // Includes inactive children, so parts hidden by ApplyVisibility get the mode as well.
            hasShadowOverride = true;
            shadowOverride = mode;
            var renderers = GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is ParticleSystemRenderer) continue;
                renderers[i].shadowCastingMode = mode;
            }
        }

        /// <summary>
        /// Only the paper material on barrel and twist changes; char, ember and ash keep their
        /// shared textures.
        /// </summary>
        public void SetLook(string jointId, Color paper)
        {
            var id = JointId.Blend(jointId);
            // Same blend and colour means the cached material is already in use, so nothing is
            // replaced.
            if (id == blend && paper == paperColor) return;
            blend = id;
            paperColor = paper;
            var material = PaperMaterial(paperColor, blend);
            paperRenderer.sharedMaterial = material;
            twistRenderer.sharedMaterial = material;
        }

        public void SetState(bool isLit, float left)
        {
            left = Mathf.Clamp01(left);
            // On lighting, the display and the burn point start from the given amount with a small
            // stub of ash rather than animating down from the previous value.
            if (isLit && !lit)
            {
                ashLen = 0.0006f;
                shownLeft = left;
                burnZ = Mathf.Lerp(MinBurnZ, Length, left);
            }
            // A rise of more than 0.05 (say shown 0.40, new 0.50) snaps at once; a smaller rise,
            // or any fall, is eased by Update at 0.09 per second. Going out also snaps and clears
            // the ash.
            if (left > shownLeft + 0.05f || !isLit)
            {
                shownLeft = left;
                ashLen = isLit ? 0.0006f : 0f;
            }
            lit = isLit;
            targetLeft = left;
            ApplyVisibility();
        }

        /// <summary>
        /// While lit the tip is the end of the ash; unlit it is a fixed z of 0.094, which falls
        /// inside the twist's span of 0.0865..0.097.
        /// </summary>
        public Vector3 TipWorld => transform.TransformPoint(new Vector3(0f, 0f, lit ? burnZ + ashLen : 0.094f));
        public float BurnZ => burnZ;

        public static Material PaperMaterial(Color paper, string blend)
        {
            // Key is the hex RGB plus blend, so alpha plays no part; a cached material that has
            // been destroyed compares null and is built again.
            var key = ColorUtility.ToHtmlStringRGB(paper) + "|" + blend;
            if (paperMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            var material = AvatarMaterials.Textured(PaperTexture(paper, blend), Color.white, 0.22f);
            paperMaterials[key] = material;
            return material;
        }

        /// <summary>2D noise that wraps around in u, because the paper texture runs around the barrel.</summary>
        private static float Around(float u, float scaleU, float v, float scaleV, int s)
        {
            // Blends noise at u and at u − 1 with weights 1 − u and u: at u = 0 only the first
            // term counts and at u = 1 only the second, and both then sample the same point, so
            // the two edges match.
            return WeedModels.Fbm(u * scaleU, v * scaleV, s) * (1f - u) + WeedModels.Fbm((u - 1f) * scaleU, v * scaleV, s) * u;
        }

        /// <summary>Rolling paper whose packed part, past the crutch, is washed with the strain's colour.
        /// A blend of two strains gets patches of each.</summary>
        private static Texture2D PaperTexture(Color paper, string blend)
        {
            // 128 pixels around the barrel by 256 along it; v follows the barrel UV z / Length, so
            // row 0 is the mouth end.
            var tex = new Texture2D(128, 256, TextureFormat.RGBA32, true) { name = "JointPaper" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Only U repeats; V stays clamped so the mouth and the tip rows do not bleed into each
            // other when filtered.
            tex.wrapModeU = TextureWrapMode.Repeat;           // wraps around the barrel, so the seam must match
            var pixels = new Color32[128 * 256];
            ValviRo.Economy.JointId.Strains(blend, out var first, out var second);
            var calyxA = ValviRo.Economy.StrainDatabase.LookOf(first).calyx * 0.55f;
            var calyxB = second != null ? ValviRo.Economy.StrainDatabase.LookOf(second).calyx * 0.55f : calyxA;
            // Weighted grey of the paper decides the stain strength: grey ≤ 0.2 gives 0.02, ≥ 0.95
            // gives 0.24, and grey 0.575 lands halfway, 0.13.
            var paperGrey = paper.r * 0.30f + paper.g * 0.55f + paper.b * 0.15f;
            var stainStrength = Mathf.Lerp(0.02f, 0.24f, Mathf.InverseLerp(0.2f, 0.95f, paperGrey));
            // 0.019 / 0.088 ≈ 0.216; the strain wash starts 0.015 further along, from about v =
            // 0.231.
            const float MouthV = CrutchLength / Length;   // where the crutch ends along the barrel
            var variety = blend.GetHashCode() & 1023;
            for (var y = 0; y < 256; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    var u = (x + 0.5f) / 128f;
                    var v = (y + 0.5f) / 256f;
                    var weather = Around(u, 60f, v, 5f, 31);
                    var grain = WeedModels.Fbm(x * 0.9f, y * 0.9f, 77);
                    var c = paper * (0.93f + 0.08f * weather + 0.05f * (grain - 0.5f));
                    var sheet = v > MouthV + 0.015f;
                    if (sheet)
                    {
                        var lump = Around(u, 7f, v, 16f, variety + 1);
                        // With two strains, a separate low-frequency noise above 0.5 picks the
                        // second colour, giving patches of each.
                        var stain = second != null && Around(u, 3f, v, 9f, variety + 2) > 0.5f ? calyxB : calyxA;
                        c = Color.Lerp(c, stain, stainStrength * Mathf.SmoothStep(0.25f, 0.85f, lump));
                    }
                    else
                    {
                        c *= 1.02f;
                        // A thin darker line within 0.006 of MouthV marks where the crutch ends.
                        if (Mathf.Abs(v - MouthV) < 0.006f) c *= 0.96f;
                    }
                    if (u > 0.88f && u < 0.905f) c *= 0.93f;                 // sealing glue along the seam
                    // Above v = 0.9 a diagonal stripe pattern darkens by up to 8%, fading in to
                    // full strength at v = 1; the twist mesh's UVs (0.94..0.99) sample this band.
                    if (v > 0.90f) c *= 1f - 0.08f * Mathf.Clamp01((v - 0.90f) * 10f) * Mathf.Abs(Mathf.Sin((u * 4f + v * 30f) * Mathf.PI));  // twisted closed end
                    c.a = 1f;
                    pixels[y * 128 + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// Texture for the mouth-end disc; CapMesh maps the disc to the circle inscribed in it.
        /// </summary>
        public static Texture2D CrutchTexture()
        {
            if (crutchTex != null) return crutchTex;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "CrutchEnd" };
            tex.wrapMode = TextureWrapMode.Clamp;
            // Cached before its pixels are filled; the whole method runs at once, so callers only
            // ever get a finished texture.
            crutchTex = tex;
            var pixels = new Color32[64 * 64];
            var paper = new Color(0.86f, 0.78f, 0.6f);
            var edge = new Color(0.42f, 0.34f, 0.24f);
            var coal = new Color(0.2f, 0.17f, 0.13f);
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var px = (x + 0.5f) / 64f * 2f - 1f;
                    var py = (y + 0.5f) / 64f * 2f - 1f;
                    var r = Mathf.Sqrt(px * px + py * py);
                    var turn = Mathf.Atan2(py, px) / (2f * Mathf.PI) + 0.5f;
                    var c = coal;
                    // r · 3.2 − turn is constant along a spiral, so bands of paper with a dark
                    // edge wind outward over a dark ground, one radial step of 1/3.2 per turn.
                    var band = Mathf.Repeat(r * 3.2f - turn, 1f);
                    if (band < 0.22f) c = paper;
                    if (band < 0.05f) c = edge;
                    // A zigzag strip across the middle (|px| < 0.45, |py| < 0.32) is painted over
                    // the spiral in slightly darker paper.
                    if (Mathf.Abs(py) < 0.32f && Mathf.Abs(px) < 0.45f && Mathf.Abs(Mathf.Abs(Mathf.Repeat(px * 4.5f, 2f) - 1f) * 0.5f - 0.25f - py * 0.6f) < 0.08f) c = paper * 0.95f;
                    // Outside r = 0.9 the rim is plain, slightly brighter paper.
                    if (r > 0.9f) c = paper * 1.04f;
                    c.a = 1f;
                    pixels[y * 64 + x] = c;
                }
            }
            crutchTex.SetPixels32(pixels);
            crutchTex.Apply(true);
            return crutchTex;
        }

        /// <summary>
        /// Rows fade from brown at v = 0 to near black by v = 0.7; BuildChar gives its lowest ring
        /// v = 0 and the ring at the burn point v = 1, so it darkens toward the burn.
        /// </summary>
        private static Texture2D CharTexture()
        {
            if (charTex != null) return charTex;
            var tex = new Texture2D(16, 32, TextureFormat.RGBA32, false) { name = "JointChar" };
            tex.wrapMode = TextureWrapMode.Clamp;
            charTex = tex;
            var pixels = new Color32[16 * 32];
            for (var y = 0; y < 32; y++)
            {
                var fade = y / 31f;
                for (var x = 0; x < 16; x++)
                {
                    var c = Color.Lerp(new Color(0.46f, 0.32f, 0.18f), new Color(0.07f, 0.05f, 0.04f), Mathf.SmoothStep(0f, 0.7f, fade));
                    c *= 0.9f + 0.2f * WeedModels.Fbm(x * 0.7f, y * 0.4f, 5);
                    c.a = 1f;
                    pixels[y * 16 + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Grey ash between 0.36 and 0.70 with bright and dark flakes from a second finer noise;
        /// the lowest 20% of rows fade down to 0.55 brightness at the root.
        /// </summary>
        private static Texture2D AshAlbedo()
        {
            if (ashAlbedo != null) return ashAlbedo;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "JointAsh" };
            tex.wrapMode = TextureWrapMode.Repeat;
            ashAlbedo = tex;
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var grain = WeedModels.Fbm(x * 0.35f, y * 0.35f, 91);
                    var v = 0.36f + 0.34f * grain;
                    var flake = WeedModels.Fbm(x * 1.7f, y * 1.7f, 93);
                    if (flake > 0.72f) v += 0.25f;
                    else if (flake < 0.25f) v -= 0.15f;
                    var c = new Color(v, v * 0.98f, v * 0.95f, 1f);
                    c *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(y / (64f * 0.2f)));
                    c.a = 1f;
                    pixels[y * 64 + x] = c;
                }
            }
            ashAlbedo.SetPixels32(pixels);
            ashAlbedo.Apply(true);
            return ashAlbedo;
        }

        /// <summary>Where fire has fed into the ash: strongest down at the hot root, fading up into the white tip.</summary>
        private static Texture2D AshCracks()
        {
            if (ashCracks != null) return ashCracks;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "JointAshCracks" };
            tex.wrapMode = TextureWrapMode.Repeat;
            ashCracks = tex;
            // V clamps after the Repeat above, so the hot bottom rows do not wrap into the cool
            // top of the ash.
            tex.wrapModeV = TextureWrapMode.Clamp;
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
            {
                var heat = y / 63f;
                // heat runs 0 at the root to 1 at the tip; heatCurve falls from 1 to 0 along it,
                // so cracks glow most near the root.
                var heatCurve = Mathf.Pow(1f - heat, 2.2f);
                for (var x = 0; x < 64; x++)
                {
                    var cracks = WeedModels.Fbm(x * 0.28f, y * 0.28f, 97);
                    // Cracks are where the noise lies within 1/9 of 0.5; the second term adds a
                    // solid glowing band over the first seventh of the rows (heat < 1/7).
                    var mask = Mathf.Clamp01((1f - Mathf.Clamp01(Mathf.Abs(cracks - 0.5f) * 9f)) * heatCurve * 1.4f + Mathf.Clamp01(1f - heat * 7f) * 0.9f);
                    pixels[y * 64 + x] = new Color(mask, mask, mask, 1f);
                }
            }
            ashCracks.SetPixels32(pixels);
            ashCracks.Apply(true);
            return ashCracks;
        }

        private void ApplyVisibility()
        {
            // The twisted end exists only unlit; the lit parts only lit. The forced rebuild makes
            // the paper length match the new state at once.
            twist.gameObject.SetActive(!lit);
            charBand.gameObject.SetActive(lit);
            emberRing.gameObject.SetActive(lit);
            ash.gameObject.SetActive(lit);
            Rebuild(true);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            // Zero delta time (paused) changes nothing; a null paper mesh means Build has not run
            // yet.
            if (dt <= 0f || paperMesh == null) return;

            if (lit)
            {
                // At 0.09 per second, easing from full to empty takes at least about 11 seconds.
                shownLeft = Mathf.MoveTowards(shownLeft, targetLeft, dt * 0.09f);
                var newBurnZ = Mathf.Lerp(MinBurnZ, Length, shownLeft);
                // Burned length turns into ash at 92%: the burn point dropping 0.001 adds 0.00092
                // of ash. A rising burn point adds nothing.
                if (newBurnZ < burnZ) ashLen += (burnZ - newBurnZ) * 0.92f;
                burnZ = newBurnZ;
                if (ashLen > ashLimit)
                {
                    DropAsh();
                    // A short stub stays behind, and the next limit is drawn afresh so flakes
                    // break off at varying lengths.
                    ashLen = 0.0012f;
                    ashLimit = NextAshLimit();
                }
            }
            else
            {
                burnZ = Length;
            }
            Rebuild(false);

            // Glow rises toward its target at 5 per second and dies down at 1.6, so a draw flares
            // fast and fades slowly.
            shownGlow = Mathf.MoveTowards(shownGlow, lit ? Mathf.Clamp01(Glow) : 0f, dt * (Glow > shownGlow ? 5f : 1.6f));
            // Two sines keep the multiplier between 0.8 and 1.2; seed offsets the phase so joints
            // do not flicker in step.
            var flicker = 1f + 0.12f * Mathf.Sin(Time.time * 23f + seed) + 0.08f * Mathf.Sin(Time.time * 37f);
            if (lit)
            {
                emberMaterial.SetColor("_EmissionColor", EmberColor * ((1.6f + shownGlow * 7f) * flicker));
                ashMaterial.SetColor("_EmissionColor", EmberColor * ((0.5f + shownGlow * 5f) * flicker));
            }
            if (glowLight != null)
            {
                glowLight.transform.localPosition = new Vector3(0f, 0f, burnZ + ashLen * 0.5f);
                // At flicker 1, intensity passes 0.01 only when the shown glow is above 0.3, so an
                // idle ember casts no light.
                var intensity = lit ? (0.004f + shownGlow * 0.02f) * flicker : 0f;
                glowLight.intensity = intensity;
                glowLight.enabled = intensity > 0.01f;
            }
            if (smoke != null)
            {
                // Follows the ash end, raised a little above the axis.
                smoke.transform.localPosition = new Vector3(0f, 0.00248f, burnZ + ashLen);
                if (lit && IdleSmoke && shownGlow < 0.25f)
                {
                    smokeTimer += dt;
                    // One idle puff every 0.42 seconds while lit, smoke allowed and not being
                    // drawn on.
                    if (smokeTimer > 0.42f)
                    {
                        smokeTimer = 0f;
                        smoke.Emit(1);
                    }
                }
                if (sweep)
                {
                    // Measured against the body, so only the arm's sweep trails smoke, not walking;
                    // a lit tip leaves a puff every 3 cm it travels.
                    Vector3 tip = transform.root.InverseTransformPoint(smoke.transform.position);
                    if (lit && IdleSmoke && !sweepFresh) sweepTravel += Vector3.Distance(tip, lastSweepTip);
                    // The last position is recorded even while unlit, so movement before lighting
                    // never counts toward a puff.
                    lastSweepTip = tip;
                    sweepFresh = false;
                    if (sweepTravel > 0.03f)
                    {
                        sweepTravel = 0f;
                        smoke.Emit(1);
                    }
                }
            }
        }

        // Shown again (or for the first time): the tip has no last position to travel from.
        private void OnEnable() => sweepFresh = true;

        private float NextAshLimit()
        {
            // Each ash column breaks off at a new length between 0.007 and 0.014.
            return Random.Range(0.007f, 0.014f);
        }

        private void DropAsh()
        {
            // Very short ash spawns no flake, though Update still resets ashLen afterwards.
            if (ashLen < 0.002f) return;
            var flake = new GameObject("AshFlake");
            flake.transform.SetPositionAndRotation(
                transform.TransformPoint(new Vector3(0f, 0f, burnZ + ashLen * 0.5f)),
                transform.rotation);
            // Placed at the middle of the ash with the joint's world rotation and scale, so it
            // starts where the column was and matches its size.
            flake.transform.localScale = transform.lossyScale;
            flake.AddComponent<MeshFilter>().sharedMesh = AshChunk(ashLen);
            flake.AddComponent<MeshRenderer>().sharedMaterial = AvatarMaterials.Textured(AshAlbedo(), Color.white, 0.05f);
            // Launched upward along the flake's own up axis plus a random push of up to 0.04 in
            // any direction.
            flake.AddComponent<FallingBit>().Launch(flake.transform.up * 0.05f + Random.insideUnitSphere * 0.04f);
            AshFlicked?.Invoke();
        }

        private static Mesh AshChunk(float length)
        {
            // Ash length in millimetres clamped to 2..16, so at most 15 chunk meshes are ever
            // cached: 0.0093 gives key 9 and a Y extent of 0.0045, which the 90° X turn lays along
            // Z.
            var key = Mathf.Clamp(Mathf.RoundToInt(length * 1000f), 2, 16);
            return PartBuilder.Cached("ash_chunk_" + key, () =>
                Loft.Transform(Loft.Ellipsoid(0.00558f, key * 0.0005f, 0.00558f, 8, 5, "AshChunk"), Matrix4x4.Rotate(Quaternion.Euler(90f, 0f, 0f))));
        }

        private float Radius(float z)
        {
            // t is 0..1 along the barrel; radius swells from 0.0037 at the mouth to 0.0062 at the
            // end with a 5% bulge in the middle, e.g. z = 0.044 gives about 0.0053.
            var t = Mathf.Clamp01(z / Length);
            return Mathf.Lerp(MouthRadius, EndRadius, Mathf.Pow(t, 0.9f)) * (1f + 0.05f * Mathf.Sin(Mathf.PI * t));
        }

        private float Lump(float z, float angle)
        {
            // The crutch stays round; past it the lumps ramp in over 6 mm and scale the radius by
            // 1 + 0.09 · (noise − 0.5).
            if (z < CrutchLength) return 1f;
            var close = Mathf.Clamp01((z - CrutchLength) / 0.006f);
            return 1f + 0.045f * close * (WeedModels.Fbm(z * 90f, angle * 1.3f, seed) - 0.5f) * 2f;
        }

        private void Rebuild(bool force)
        {
            // Unforced calls skip unless burnZ or ashLen has moved 0.00015 since the last build,
            // so a slow burn does not rebuild every frame.
            if (!force && Mathf.Abs(burnZ - builtBurnZ) < 0.00015f && Mathf.Abs(ashLen - builtAsh) < 0.00015f) return;
            builtBurnZ = burnZ;
            builtAsh = ashLen;
            // Lit paper stops at the burn point; unlit paper runs to Length where the twist
            // begins. Lit-only meshes are left untouched while unlit, as their parts are hidden.
            BuildPaper(lit ? burnZ : Length);
            if (lit)
            {
                BuildChar();
                BuildEmber();
                BuildAsh();
            }
        }

        /// <summary>
        /// Indexes a grid of rings × (Sides + 1) vertices with two triangles per quad; it appends
        /// to tri, so callers clear tri first.
        /// </summary>
        private void Grid(int rings)
        {
            for (var i = 0; i < rings - 1; i++)
            {
                for (var j = 0; j < Sides; j++)
                {
                    var a = i * (Sides + 1) + j;
                    var b = a + Sides + 1;
                    tri.Add(a); tri.Add(a + 1); tri.Add(b);
                    tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                }
            }
        }

        private static void Apply(Mesh m, List<Vector3> verts, List<Vector2> uvs, List<int> tris)
        {
            // Clearing first drops the old triangles, so a new vertex count smaller than the old
            // one never leaves indices out of range.
            m.Clear();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
        }

        private void BuildPaper(float endZ)
        {
            v.Clear(); uv.Clear(); tri.Clear();
            // One ring every 2.5 mm: a full barrel of 0.088 gives ceil(35.2) + 1 = 37 rings; at
            // least 2 even for a tiny length.
            var rings = Mathf.Max(2, Mathf.CeilToInt(endZ / 0.0025f) + 1);
            for (var i = 0; i < rings; i++)
            {
                var z = endZ * i / (rings - 1);
                var r = Radius(z);
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j / (float)Sides * Mathf.PI * 2f;
                    var rr = r * Lump(z, angle);
                    v.Add(new Vector3(Mathf.Cos(angle) * rr, Mathf.Sin(angle) * rr, z));
                    uv.Add(new Vector2(j / (float)Sides, z / Length));
                }
            }
            Grid(rings);
            Apply(paperMesh, v, uv, tri);
        }

        /// <summary>
        /// Three rings: depth 0 sits 0.0012 + 0.0022 · noise below the burn point, depth 1 at the
        /// burn point; burnZ feeds the noise so the charred edge shifts as it burns.
        /// </summary>
        private void BuildChar()
        {
            v.Clear(); uv.Clear(); tri.Clear();
            for (var i = 0; i < 3; i++)
            {
                var depth = i / 2f;
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j / (float)Sides * Mathf.PI * 2f;
                    var eaten = 0.0012f + 0.0022f * WeedModels.Fbm(angle * 2.2f, seed * 0.1f + burnZ * 300f, seed + 3);
                    var z = burnZ - eaten * (1f - depth);
                    // 3.5% wider than the paper so the band covers the barrel underneath.
                    var r = Radius(z) * Lump(z, angle) * 1.035f;
                    v.Add(new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z));
                    uv.Add(new Vector2(j / (float)Sides, depth));
                }
            }
            Grid(3);
            Apply(charMesh, v, uv, tri);
        }

        /// <summary>
        /// Ring at outer = 0 is 4.5% wider and sits at burnZ − 0.0012 − ragged; at outer = 1 the
        /// ragged terms cancel, so the outer ring is always burnZ + 0.0004 at barrel radius.
        /// </summary>
        private void BuildEmber()
        {
            v.Clear(); uv.Clear(); tri.Clear();
            for (var i = 0; i < 3; i++)
            {
                var outer = i / 2f;
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j / (float)Sides * Mathf.PI * 2f;
                    var r = Radius(burnZ) * Lump(burnZ, angle) * Mathf.Lerp(1.045f, 1f, outer);
                    var ragged = 0.0007f * WeedModels.Fbm(angle * 3f, 7f, seed + 5);
                    var z = burnZ - 0.0012f - ragged + outer * (0.0016f + ragged);
                    v.Add(new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z));
                    uv.Add(new Vector2(j / (float)Sides, outer));
                }
            }
            Grid(3);
            Apply(emberMesh, v, uv, tri);
        }

        private void BuildAsh()
        {
            v.Clear(); uv.Clear(); tri.Clear();
            // A floor of 0.0005 keeps the division in along from hitting zero right after
            // lighting.
            var length = Mathf.Max(0.0005f, ashLen);
            // Just inside the barrel at the burn point, narrowing to 90% at the far end of the
            // column.
            var radius = Radius(burnZ) * 0.99f;
            var rings = 7;
            for (var i = 0; i < rings; i++)
            {
                float z, taper;
                switch (i)
                {
                    case 0: z = burnZ; taper = 1f; break;
                    case 1: z = burnZ + length * 0.25f; taper = 1f; break;
                    case 2: z = burnZ + length * 0.5f; taper = 1f; break;
                    case 3: z = burnZ + length * 0.75f; taper = 1f; break;
                    case 4: z = burnZ + length; taper = 1f; break;
                    // Rings 5 and 6 round the end off beyond the column and shrink to a near
                    // point; along clamps to 1 there.
                    case 5: z = burnZ + length + radius * 0.16f; taper = 0.72f; break;
                    default: z = burnZ + length + radius * 0.26f; taper = 0.02f; break;
                }
                var along = Mathf.Clamp01((z - burnZ) / length);
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j / (float)Sides * Mathf.PI * 2f;
                    var wobble = 1f + 0.1f * (WeedModels.Fbm(angle * 1.8f + along * 3f, seed + i, seed + 11) - 0.5f) * 2f;
                    var r = radius * Mathf.Lerp(1f, 0.9f, along) * wobble * taper;
                    v.Add(new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z));
                    // V advances by ash length over 0.012, so the texture keeps one scale: a short
                    // column shows only the hot root of AshAlbedo and AshCracks.
                    uv.Add(new Vector2(j / (float)Sides, Mathf.Lerp(0.02f, 0.98f, Mathf.Clamp01(along * length / 0.012f))));
                }
            }
            Grid(rings);
            Apply(ashMesh, v, uv, tri);
        }

        /// <summary>A flat disc closing the mouth end of the joint.</summary>
        public static Mesh CapMesh()
        {
            // Shared by key, so every joint uses the same cap mesh; radius 0.003589 sits just
            // inside MouthRadius.
            return PartBuilder.Cached("joint_cap", () =>
            {
                var cv = new List<Vector3> { Vector3.zero };
                var cu = new List<Vector2> { new Vector2(0.5f, 0.5f) };
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j / (float)Sides * Mathf.PI * 2f;
                    cv.Add(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.003589f);
                    cu.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(angle), 0.5f + 0.5f * Mathf.Sin(angle)));
                }
                var ct = new List<int>();
                // Fan from the centre vertex to each rim pair; rim vertex j + 1 is at angle j, and
                // Sides + 1 rim vertices close the circle.
                for (var j = 0; j < Sides; j++) { ct.Add(0); ct.Add(j + 2); ct.Add(j + 1); }
                var mesh = new Mesh();
                mesh.SetVertices(cv);
                mesh.SetUVs(0, cu);
                mesh.SetTriangles(ct, 0);
                mesh.RecalculateNormals();
                return mesh;
            });
        }

        /// <summary>The twisted paper closing the unlit end, narrowing to a point.</summary>
        public static Mesh TwistMesh()
        {
            // Nine rings run from 1.5 mm inside the barrel end to 0.097; the radius starts near
            // the end radius, narrows, and the last ring is 0.0002 wide, closing the point.
            return PartBuilder.Cached("joint_twist", () =>
            {
                var tv = new List<Vector3>();
                var tu = new List<Vector2>();
                var tt = new List<int>();
                const int Rings = 9;
                const float TipCurve = 0.0018f;
                for (var i = 0; i < Rings; i++)
                {
                    var t = i / (float)(Rings - 1);
                    var z = (Length - 0.0015f) + t * 0.0105f;
                    var rr = i == Rings - 1 ? 0.0002f : (Mathf.Lerp(0.006014f, 0.0011f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.8f)))) * (1f - 0.35f * Mathf.Clamp01(t * 2f - 1f));
                    for (var j = 0; j <= Sides; j++)
                    {
                        var angle = j / (float)Sides * Mathf.PI * 2f;
                        // Five lobes of buckling grow in over the first 40% of the twist and shift
                        // with t, so the folds turn.
                        var buckle = 1f + 0.25f * Mathf.Sin(angle * 5f + t * 11f) * Mathf.Clamp01(t * 2.5f);
                        var tip = t * t * TipCurve;                          // relaxing paper curves its end out of the axis
                        tv.Add(new Vector3(Mathf.Cos(angle) * rr * buckle + tip, Mathf.Sin(angle) * rr * buckle, z));
                        // V of 0.94..0.99 samples the twisted-end band at the top of the paper
                        // texture.
                        tu.Add(new Vector2(j / (float)Sides, 0.94f + t * 0.05f));
                    }
                }
                // Same quad indexing as Grid, on its own lists because this builder is static.
                for (var i = 0; i < Rings - 1; i++)
                {
                    for (var j = 0; j < Sides; j++)
                    {
                        var v0 = i * (Sides + 1) + j;
                        var v1 = v0 + Sides + 1;
                        tt.Add(v0); tt.Add(v0 + 1); tt.Add(v1);
                        tt.Add(v0 + 1); tt.Add(v1 + 1); tt.Add(v1);
                    }
                }
                var tm = new Mesh();
                tm.SetVertices(tv);
                tm.SetUVs(0, tu);
                tm.SetTriangles(tt, 0);
                tm.RecalculateNormals();
                return tm;
            });
        }

        private static readonly Color EmberColor = new Color(1f, 0.36f, 0.08f);
        /// <summary>
        /// Keyed by paper colour and blend; shared by every instance and never emptied.
        /// </summary>
        private static readonly Dictionary<string, Material> paperMaterials = new Dictionary<string, Material>();
        private static Texture2D crutchTex;
        private static Texture2D charTex;
        private static Texture2D ashAlbedo;
        private static Texture2D ashCracks;

        /// <summary>
        /// Scratch lists reused by every Build* call on this instance; each call clears them before
        /// filling.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>(512);
        private readonly List<Vector2> uv = new List<Vector2>(512);
        private readonly List<int> tri = new List<int>(1536);
    }
}
