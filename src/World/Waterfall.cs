using UnityEngine;

namespace ValviRo.World
{
    // A waterfall: two back-to-back sheets whose texture scrolls downward,
    // mist rising at the base and a looping rush of water sound.
    public class Waterfall : MonoBehaviour
    {
        [SerializeField] private Material sheetMaterial;
        [SerializeField] private Material mistMaterial;

        [SerializeField] private float width = 2.4f;
        [SerializeField] private float height = 6f;

        private Material runtimeSheet;
        private float scroll;

        private void Start()
        {
            // One instance shared by both sheets, so the texture scroll has a
            // single material to drive.
            runtimeSheet = new Material(sheetMaterial);
            // The sheet texture is always generated here, replacing whatever main texture
            // sheetMaterial carried.
            runtimeSheet.mainTexture = MakeTexture();
            runtimeSheet.mainTexture.wrapMode = TextureWrapMode.Repeat;

            for (int s = 0; s < 2; s++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed, so the sheets are visual only and never block
                // players.
                Destroy(go.GetComponent<Collider>());
                go.name = "Sheet" + s;
                go.transform.SetParent(transform, false);
                // The parent sits at the top of the fall, because the quads are centred half a
                // height below it; the 0.05 offset keeps the back-to-back faces from z-fighting.
                go.transform.localPosition = new Vector3(0f, -height * 0.5f, s * 0.05f);
                // The second sheet is turned 180° so the fall is visible from behind, where the
                // quad's back face would be culled.
                go.transform.localRotation = Quaternion.Euler(0f, s * 180f, 0f);
                go.transform.localScale = new Vector3(width, height, 1f);

                var r = go.GetComponent<Renderer>();
                r.sharedMaterial = runtimeSheet;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            BuildMist();

            var src = gameObject.AddComponent<AudioSource>();
            src.clip = BuildRush();
            src.loop = true;
            src.spatialBlend = 1f;
            src.minDistance = 4f;
            src.maxDistance = 45f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.volume = 0.7f;
            src.Play();
        }

        // Particles rise slowly from the plunge pool at the foot of the fall.
        private void BuildMist()
        {
            var go = new GameObject("Mist");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, -height + 0.3f, 0.6f);

            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before setup, because some main-module settings
            // cannot be changed while it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startColor = new Color(1f, 1f, 1f, 0.35f);
            // World-space simulation leaves particles already emitted in place if the waterfall
            // object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            // The small negative gravity adds the slow upward drift on top of the start speed.
            main.gravityModifier = -0.02f;

            var emission = ps.emission;
            emission.rateOverTime = 14f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(width, 0.3f, 1f);

            // Fades in as it leaves the water and out as it drifts.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.4f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mistMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        // Generated streaky noise texture for the sheets: pale blue-white,
        // stretched vertically, with alpha from layered Perlin noise.
        private static Texture2D MakeTexture()
        {
            const int W = 64, H = 128;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
            var px = new Color32[W * H];

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float a = Mathf.PerlinNoise(x * 0.35f, y * 0.06f);
                    float b = Mathf.PerlinNoise(x * 0.9f + 20f, y * 0.12f);
                    float g = Mathf.Clamp01(0.35f + a * 0.5f + b * 0.3f);

                    // Thin at the edges, so the sheet's sides fade out
                    // instead of ending in a hard line.
                    float side = Mathf.SmoothStep(0f, 1f, Mathf.Min(x, W - 1 - x) / 8f);
                    px[y * W + x] = new Color32(230, 245, 255, (byte)(255f * g * side * 0.8f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        private static AudioClip BuildRush()
        {
            // 5 s at 22.05 kHz of band-passed noise with a slow swell.
            const int sampleRate = 22050, n = sampleRate * 5;
            var data = new float[n];
            // A fixed seed makes the sound the same on every client and every run.
            var rng = new System.Random(4);

            float prev = 0f, smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float w = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Two one-pole low-passes with different coefficients; prev minus smooth removes
                // the lowest frequencies, giving a band-pass.
                prev += (w - prev) * 0.22f;
                smooth += (prev - smooth) * 0.35f;
                // The swell has 0.4 Hz frequency, two full cycles in 5 s, so it ends on the same
                // phase it starts with; gain ranges from 0.5 to 1.0.
                float wob = 0.75f + 0.25f * Mathf.Sin(i / (float)sampleRate * 2f * Mathf.PI * 0.4f);
                data[i] = (prev - smooth) * 2.4f * wob;
            }

            // Seamless may change the length, so the clip is sized from the returned array instead
            // of n.
            data = Audio.AmbientAudio.Seamless(data, 5512);
            var clip = AudioClip.Create("WaterfallRush", data.Length, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void Update()
        {
            if (runtimeSheet == null) return;
            // Scroll decreases and wraps at one whole tile, which the Repeat wrap mode shows
            // seamlessly, so it keeps its precision over a long session.
            scroll = Mathf.Repeat(scroll - Time.deltaTime * 1.6f, 1f);
            runtimeSheet.mainTextureOffset = new Vector2(0f, scroll);
        }
    }
}
