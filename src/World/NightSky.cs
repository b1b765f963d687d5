using UnityEngine;
using UnityEngine.Rendering;

namespace ValviRo.World
{
    /// <summary>
    /// Stars and a moon that fade in at night. Pure decoration, so it builds itself at runtime
    /// and never has to be saved into a scene file.
    ///
    /// The stars cover the upper half of a large sphere, and this object moves to the camera's
    /// position every frame so the moon always hangs at the same distance from the viewer.
    /// </summary>
    public class NightSky : MonoBehaviour
    {
        // Far enough that nothing solid in the scene sits beyond the stars.
        private const float Radius = 420f;

        private ParticleSystem stars;
        private ParticleSystemRenderer starRenderer;

        private Transform moon;
        private Material moonMaterial;
        private Material starMaterial;

        private Camera cam;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Scenes that already hold a NightSky keep theirs, so a second one never stacks on top
            // after each scene load.
            if (FindAnyObjectByType<NightSky>() != null) return;
            new GameObject("NightSky").AddComponent<NightSky>();
        }

        private void Start()
        {
            BuildStars();
            BuildMoon();
        }

        private void BuildStars()
        {
            GameObject starsGo = new GameObject("Stars");
            starsGo.transform.SetParent(transform, false);
            stars = starsGo.AddComponent<ParticleSystem>();
            // Cleared first so nothing the system starts with mixes with the hand-emitted stars
            // below.
            stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = stars.main;
            main.loop = false;
            main.playOnAwake = false;
            // Effectively forever — they only ever fade in, so a finite life would just ration
            // out the hours you stood outside for and leave the sky blank until you reloaded.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1e7f);
            main.startSpeed = 0f;
            // Local space carries the stars with the transform as it follows the camera each
            // frame, so the dome stays centred on the viewer.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Room for the 900 stars emitted below.
            main.maxParticles = 1200;

            // Stars are only ever emitted by hand below.
            var emission = stars.emission;
            emission.enabled = false;
            var shape = stars.shape;
            shape.enabled = false;

            // Roughly uniform over the upper hemisphere.
            System.Random rng = new System.Random(2024);
            var p = new ParticleSystem.EmitParams();
            for (int i = 0; i < 900; i++)
            {
                // The fixed seed above gives the same sky every session; z in [-1, 1] only sets
                // the height through |z|.
                double z = rng.NextDouble() * 2.0 - 1.0;
                double theta = rng.NextDouble() * Mathf.PI * 2.0;
                // Height runs from 0.02 to 1, never below the horizon; z = 0.5 gives r = 0.51 and
                // a ring radius s of about 0.86, so dir stays unit length.
                double r = 0.02 + 0.98 * Mathf.Abs((float)z);
                double s = Mathf.Sqrt((float)(1.0 - r * r));
                Vector3 dir = new Vector3((float)(s * Mathf.Cos((float)theta)), (float)r, (float)(s * Mathf.Sin((float)theta)));
                p.position = dir * Radius;
                // Mostly faint pinpricks; a few bright enough to read against the sky.
                float mag = (float)rng.NextDouble();
                // Squaring skews toward small: mag 0.5 gives size 1.5, and only mag near 1 reaches
                // the 3.3 maximum.
                p.startSize = 0.9f + mag * mag * 2.4f;
                // Blue-white through to warm, like real starlight.
                float hueRoll = (float)rng.NextDouble();
                // The brightness factor runs 0.55 to 1, so the faintest stars are also the
                // dimmest.
                p.startColor = (Color32)(Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.92f, 0.75f), hueRoll) * (0.55f + mag * 0.45f));
                p.startLifetime = 1e7f;
                stars.Emit(p, 1);
            }

            starRenderer = starsGo.GetComponent<ParticleSystemRenderer>();
            Material mat = Resources.Load<Material>("Materials/SmokeParticle");
            starMaterial = mat != null
                ? new Material(mat)
                : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            starMaterial.mainTexture = MakeStarTexture();
            // These shader properties set additive blending, so overlapping glows brighten instead
            // of hiding each other.
            starMaterial.SetFloat("_Blend", 2f);
            starMaterial.SetFloat("_DstBlend", 1f);
            starRenderer.sharedMaterial = starMaterial;
            starRenderer.shadowCastingMode = ShadowCastingMode.Off;
            starRenderer.receiveShadows = false;

            stars.Play();
        }

        private static Texture2D MakeStarTexture()
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // A disc with a steep core rather than a flat blob: reads as a point at focused
            // size and as glow when smeared across the screen.
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres mapped to -1..1; d reaches 1 at the edge midpoints, so the
                    // corners come out fully transparent.
                    float dx = (x + 0.5f) / 32f * 2f - 1f, dy = (y + 0.5f) / 32f * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    // Cubing the falloff: halfway out, a = 0.5 becomes 0.125.
                    a = a * a * a;
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private void BuildMoon()
        {
            var disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            disc.name = "Moon";
            // The collider is removed so the moon never blocks raycasts or physics.
            Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(transform, false);
            disc.transform.localScale = Vector3.one * 34f;
            moon = disc.transform;

            var mr = disc.GetComponent<Renderer>();
            // Flat unlit colour; falls back to an emissive material if the URP shader is missing.
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            var moonColour = new Color(0.96f, 0.95f, 0.85f);
            moonMaterial = sh != null ? new Material(sh) : new Material(Avatar.AvatarMaterials.Emissive(moonColour, 1.3f));
            moonMaterial.SetColor("_BaseColor", moonColour);
            mr.sharedMaterial = moonMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            // Re-fetched whenever the cached camera is gone or disabled, such as after a camera
            // switch.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            if (cam == null) return;

            // Fully visible with the sun 6 degrees or more below the horizon, gone once it reaches
            // 8 above; at 1 degree the clamp input is 0.5 and alpha 0.5.
            float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((DayNightCycle.SunElevation + 6f) / 14f));

            transform.position = cam.transform.position;

            if (starMaterial != null) starMaterial.SetColor("_BaseColor", new Color(1f, 1f, 1f, alpha));

            if (moon != null)
            {
                float night = -DayNightCycle.SunElevation;
                // The moon rises as the sun sets: sun elevation -30 puts the moon 30 degrees up,
                // on a fixed bearing rotated 150 degrees about the vertical.
                Vector3 dir = Quaternion.Euler(0f, 150f, 0f) * new Vector3(0f, Mathf.Sin(night * Mathf.Deg2Rad), Mathf.Cos(night * Mathf.Deg2Rad));
                // Kept inside the 420 star radius so the moon draws in front of the stars.
                moon.position = cam.transform.position + dir.normalized * 386.4f;
                // Hidden once it has set below the horizon.
                moon.gameObject.SetActive(dir.y > -0.05f);

                // Both tint and brightness rise with alpha; at alpha 0 the moon is a dim grey at
                // 15 percent.
                moonMaterial.SetColor("_BaseColor", Color.Lerp(new Color(0.55f, 0.55f, 0.6f), new Color(0.98f, 0.96f, 0.86f), alpha) * Mathf.Lerp(0.15f, 1f, alpha));
            }
        }
    }
}
