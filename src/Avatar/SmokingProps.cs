using UnityEngine;
using ValviRo.Economy;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Exhaled smoke as a real particle stream (soft round texture, fade, rise, swirl and
    /// spreading growth).
    /// </summary>
    public static class SmokeEffect
    {
        private static Texture2D softCircle;
        private static Material material;

        /// <summary>Soft-edged round sprite so the smoke reads as actual wisps.</summary>
        private static Texture2D SoftCircle()
        {
            // The texture and material are built once and shared by every smoke emitter. A
            // destroyed Unity object compares equal to null, so it is rebuilt on the next call.
            if (softCircle != null) return softCircle;
            softCircle = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            softCircle.wrapMode = TextureWrapMode.Clamp;
            softCircle.name = "SmokeSoftCircle";
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps the pixel centre into -1..1 across the texture, so r is 0 at the middle
                    // and 1 at the edge midpoints. Corners go past 1 and clamp to fully
                    // transparent; a centre pixel gives alpha 255.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Smoothstep (3a² - 2a³) softens both ends of the falloff, so a plain linear
                    // cone would show a hard rim and a sharp peak. For example, a = 0.5 stays 0.5,
                    // while a = 0.1 drops to 0.028.
                    a = a * a * (3f - 2f * a);                        // smooth falloff
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            softCircle.SetPixels32(px);
            softCircle.Apply();
            return softCircle;
        }

        private static Material SmokeMaterial()
        {
            if (material != null) return material;
            // A project material under Resources wins. Otherwise an unlit URP particle shader is
            // used, with the sprite shader as the fallback when URP's is absent.
            var src = Resources.Load<Material>("Materials/SmokeParticle");
            if (src == null)
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
                src = new Material(sh);
            }
            // Copies even the loaded asset, so setting the soft texture never edits the shared
            // Resources material.
            material = new Material(src);
            material.mainTexture = SoftCircle();
            return material;
        }

        /// <summary>Soft smoke stream ejecting from the mouth along the local +Z axis.</summary>
        public static ParticleSystem Create(Transform parent, Vector3 localPosition, float scale = 1f)
        {
            var go = new GameObject("Smoke");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;

            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent can start playback before the settings below are applied. Stopping and
            // clearing first means the first emission already uses them.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.30f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.100f * scale, 0.20f * scale);
            // 0 to 2π is a full random turn, so the identical round sprites do not repeat visibly.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.92f, 0.92f, 0.92f, 0.5f);
            main.gravityModifier = -0.02f;                           // drifts up, like smoke
            // World space leaves puffs behind where they were emitted when the head or hand moves,
            // instead of dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;

            // With a zero rate nothing is emitted on its own. Smoke only appears when a caller
            // triggers bursts or Emit on the returned system.
            var emission = ps.emission; emission.rateOverTime = 0f;   // burst-driven
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 16f;
            shape.radius = 0.01f;

            // Fade in fast, dissipate to nothing.
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.75f, 0.75f, 0.75f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.15f),
                        new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var size = ps.sizeOverLifetime; size.enabled = true;     // spreads as it rises
            // The multiplier runs from 0.5 to 3.2 over each particle's life. A 0.2 start size
            // therefore shows as 0.1 at birth and 0.64 at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 3.2f));

            var rot = ps.rotationOverLifetime; rot.enabled = true;   // slow lazy spin
            // These values are radians per second, about ±34 degrees per second.
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SmokeMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }

    /// <summary>
    /// The smoking instrument shown in the character's hands: a bong, built from primitives
    /// in the same style as the avatar (silhouette + tinted materials).
    /// The GLASS BONG's material and colour are derived from the actual gear piece's colour,
    /// so a new glass item is enough for the bong to appear correctly in-game with no code.
    /// </summary>
    public static class SmokingProps
    {
        /// <summary>One generic part. Colliders stripped — these follow the hand bone and must
        /// never get stuck on level geometry.</summary>
        private static Transform Part(PrimitiveType type, Transform parent, string name,
                                      Vector3 pos, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                // Destroy is deferred and only valid in play mode. Outside play mode
                // DestroyImmediate is needed, or the collider would stay.
                if (Application.isPlaying) Object.Destroy(col); else Object.DestroyImmediate(col);
            }
            go.GetComponent<Renderer>().sharedMaterial = mat;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            return go.transform;
        }

        /// <summary>Gear-catalogue id whose GLASS colour matches a bong's colour, so a piece
        /// shows up as its proper named item (or the plain glass fallback). It compares RGB only.</summary>
        public static string BongIdFor(Color glass)
        {
            // The first Piece entry in catalogue order within 0.01 per RGB channel wins. Alpha is
            // ignored, so two pieces with equal RGB cannot be told apart.
            foreach (var i in GearDatabase.All)
            {
                if (i.slot != GearSlot.Piece) continue;
                if (Mathf.Abs(i.color.r - glass.r) < 0.01f &&
                    Mathf.Abs(i.color.g - glass.g) < 0.01f &&
                    Mathf.Abs(i.color.b - glass.b) < 0.01f) return i.id;
            }
            // This is returned when no piece matches, and also for an empty catalogue.
            return "bong_glass";
        }

        public class Bong
        {
            public GameObject root;
            /// <summary>
            /// Stays disabled until the caller shows it, for example while the bowl is lit.
            /// </summary>
            public Renderer ember;     // warm bowl ember, hidden when built
            public Transform water;
        }

        /// <summary>
        /// A bong: round glass chamber with water inside, a neck tube topped by a darker mouth
        /// ring, a base ring, and a downstem into a bowl with a glowing ember.
        /// <paramref name="glass"/> is the actual gear colour; the whole instrument is
        /// built to match that piece's colour scheme.
        /// </summary>
        public static Bong BuildBong(Transform parent, Color glass, float scale = 1f)
        {
            var b = new Bong();
            b.root = new GameObject("Bong");
            b.root.transform.SetParent(parent, false);
            // All part offsets below are in bong-local units, so this one scale resizes the whole
            // assembly uniformly.
            b.root.transform.localScale = Vector3.one * scale;

            // Glass is tinted from the SAME colour as the gear piece, so what shows in the hand
            // is what the player equipped — and a brand-new glass colour needs no code change.
            var clear = AvatarMaterials.Glass(glass);
            // Multiplying scales alpha too, which dims translucency along with brightness. For
            // example, (0.4, 0.8, 1.0, 1.0) becomes (0.22, 0.44, 0.55, 0.55).
            var rim = AvatarMaterials.Get(glass * 0.55f, 0.6f);          // darker ring, same hue
            var accent = AvatarMaterials.Get(new Color(0.12f, 0.12f, 0.14f), 0.3f);

            Transform root = b.root.transform;

            // Chamber: a round glass bulb with water inside it.
            Part(PrimitiveType.Sphere, root, "Bulb", new Vector3(0, 0.055f, 0), new Vector3(0.105f, 0.095f, 0.105f), clear);
            b.water = Part(PrimitiveType.Sphere, root, "Water", new Vector3(0, 0.042f, 0),
                                    new Vector3(0.082f, 0.058f, 0.082f),
                                    AvatarMaterials.Get(new Color(0.3f, 0.62f, 0.9f), 0.8f));

            // Neck rising to the mouth, with a mouthpiece ring at the top.
            Part(PrimitiveType.Cylinder, root, "Tube", new Vector3(0, 0.225f, 0), new Vector3(0.038f, 0.15f, 0.038f), clear);
            Part(PrimitiveType.Cylinder, root, "MouthRing", new Vector3(0, 0.372f, 0), new Vector3(0.050f, 0.012f, 0.050f), rim);

            // Wide base ring.
            Part(PrimitiveType.Cylinder, root, "BaseRing", new Vector3(0, 0.012f, 0), new Vector3(0.075f, 0.012f, 0.075f), rim);

            // Downstem angling into the bowl.
            var stem = Part(PrimitiveType.Cylinder, root, "Downstem", new Vector3(0.036f, 0.13f, 0), new Vector3(0.016f, 0.05f, 0.016f), clear);
            // Tilts the stem toward +X so its top end reaches the bowl sitting at x = 0.062.
            stem.localRotation = Quaternion.Euler(0, 0, -42f);

            // Bowl disc with the ember on top.
            Part(PrimitiveType.Cylinder, root, "Bowl", new Vector3(0.062f, 0.168f, 0), new Vector3(0.036f, 0.016f, 0.036f), rim);
            var ember = Part(PrimitiveType.Sphere, root, "Ember", new Vector3(0.062f, 0.182f, 0), new Vector3(0.026f, 0.014f, 0.026f),
                                      AvatarMaterials.Emissive(new Color(1f, 0.40f, 0.10f), 2.6f));
            b.ember = ember.GetComponent<Renderer>();
            b.ember.enabled = false;

            // A small label on the neck.
            Part(PrimitiveType.Cube, root, "Label", new Vector3(0, 0.20f, 0.02f), new Vector3(0.022f, 0.05f, 0.004f), accent);

            // Per-piece touches for the specialty bongs.
            string id = BongIdFor(glass);
            if (id == "bong_rasta")
            {
                var bands = new[] { new Color(0.85f, 0.2f, 0.18f), new Color(0.95f, 0.8f, 0.2f), new Color(0.2f, 0.7f, 0.3f) };
                // The bands are stacked 0.05 apart at y = 0.16, 0.21 and 0.26 along the neck.
                for (int i = 0; i < 3; i++)
                    Part(PrimitiveType.Cylinder, root, "Band", new Vector3(0, 0.16f + i * 0.05f, 0), new Vector3(0.042f, 0.011f, 0.042f), AvatarMaterials.Get(bands[i], 0.4f));
            }
            else if (id == "bong_ice")
            {
                for (int i = 0; i < 4; i++)
                    Part(PrimitiveType.Cube, root, "Ice", new Vector3(-0.012f + i * 0.008f, 0.29f + (i % 2) * 0.02f, (i - 1.5f) * 0.004f),
                         Vector3.one * 0.016f, AvatarMaterials.Glass(new Color(0.9f, 0.97f, 1f))).localRotation = Quaternion.Euler(20 * i, 35 * i, 12);
            }
            else if (id == "bong_galaxy")
            {
                var star = AvatarMaterials.Emissive(new Color(0.75f, 0.45f, 1f), 1.4f);
                for (int i = 0; i < 9; i++)
                {
                    // A 2.4 radian step is close to the golden angle, which scatters the stars
                    // around the tube without lining up. Alternating radii of 0.028 and 0.011 adds
                    // depth.
                    float a = i * 2.4f;
                    Part(PrimitiveType.Sphere, root, "Star", new Vector3(Mathf.Cos(a) * 0.028f * (i % 2 == 0 ? 1f : 0.4f), 0.06f + i * 0.03f, Mathf.Sin(a) * 0.022f),
                         Vector3.one * 0.006f, star);
                }
                // The aura sits at the bulb's centre and is slightly smaller, so it tints the
                // chamber from inside.
                Part(PrimitiveType.Sphere, root, "Aura", new Vector3(0, 0.055f, 0), new Vector3(0.09f, 0.08f, 0.09f), AvatarMaterials.Glass(new Color(0.6f, 0.3f, 1f)));
            }
            else if (id == "bong_amber")
            {
                Part(PrimitiveType.Sphere, root, "Foot", new Vector3(0, 0.02f, 0), new Vector3(0.09f, 0.02f, 0.09f), rim);
            }
            return b;
        }

    }
}
