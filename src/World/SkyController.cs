using UnityEngine;

namespace ValviRo.World
{
    // Keeps the sky and lighting glued to the shared day clock: it pours the
    // current DayNightCycle phase into the StylizedSky material and the scene's
    // ambient lighting every frame. DayNightCycle owns the time; this only
    // visualises it.
    //
    // Also exposes Horizon — the colour the ocean fades into, so the sea blends
    // into the sky instead of ending in a hard band at the far plane.
    public class SkyController : MonoBehaviour
    {
        private Material sky;
        private Light sun;
        private float cover = 0.5f;

        // Set only while the sky system is actually running; lets other systems
        // (the ocean) know it's safe to fade into the sky's colour.
        public static Color Horizon { get; private set; } = new Color(0.66f, 0.82f, 0.96f);
        public static bool Active { get; private set; }

        private static readonly int ZenithId = Shader.PropertyToID("_Zenith");
        private static readonly int HorizonId = Shader.PropertyToID("_Horizon");
        private static readonly int GroundId = Shader.PropertyToID("_Ground");
        private static readonly int SunDirId = Shader.PropertyToID("_SunDir");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int CloudLitId = Shader.PropertyToID("_CloudLit");
        private static readonly int CloudShadeId = Shader.PropertyToID("_CloudShade");
        private static readonly int NightId = Shader.PropertyToID("_Night");
        private static readonly int OvercastId = Shader.PropertyToID("_Overcast");
        private static readonly int CoverId = Shader.PropertyToID("_CloudCover");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // A SkyController already placed in the scene suppresses the automatic one, so at most
            // one is created here.
            if (FindAnyObjectByType<SkyController>() != null) return;

            new GameObject("SkyController").AddComponent<SkyController>();
        }

        private void Start()
        {
            sky = RenderSettings.skybox;

            // Without a StylizedSky skybox in the scene, adopt a fresh
            // StylizedSky instance; otherwise work on a copy of the scene's one.
            if (sky == null || sky.shader == null || sky.shader.name != "ValviRo/StylizedSky")
            {
                var shader = Shader.Find("ValviRo/StylizedSky");
                // If the shader is not found, sky is left null, so the scene's own skybox is never
                // written to and Update returns early.
                if (shader != null)
                {
                    sky = new Material(shader);
                    RenderSettings.skybox = sky;
                }
                else sky = null;
            }
            else
            {
                // Copying keeps the per-frame SetColor calls off the shared skybox asset, so its
                // saved values are not overwritten.
                sky = new Material(sky);
                RenderSettings.skybox = sky;
            }

            // Pick the sun by type, not by name: the first directional light
            // found drives the sky's sun disc.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type == LightType.Directional) { sun = l; break; }
            }

            // Cloud cover is rolled anew on each boot.
            cover = Random.Range(0.35f, 0.6f);
        }

        // Linearly mixes the smoothed three-way night/dusk/day band by band.
        private static Color Mix(Color night, Color dusk, Color day,
                                 float toDusk, float toDay)
            => Color.Lerp(Color.Lerp(night, dusk, toDusk), day, toDay);

        private void Update()
        {
            // Active stays false until the first full Update, so the ocean keeps its own colour
            // whenever no sky material exists.
            if (sky == null) return;

            float elev = DayNightCycle.SunElevation;

            // Three smooth bands around the horizon with no fixed hours:
            // deep → dusk → full day.
            float daylight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 14f) / 16f));
            // Sunset runs from 2° to 28° elevation: at 15° it is SmoothStep(0.5) = 0.5, halfway
            // from dusk to day colours.
            float sunset = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev - 2f) / 26f));
            // Night is 1 below -8° and 0 above 4°; at -2° the input is 0.5, so night is 0.5.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 8f) / 12f));

            float overcast = Mathf.Clamp01(WeatherState.Overcast);

            Color zenithCol = Mix(new Color(0.015f, 0.025f, 0.075f),
                                          new Color(0.24f, 0.32f, 0.6f),
                                          new Color(0.15f, 0.4f, 0.85f), daylight, sunset);
            Color horizonCol = Mix(new Color(0.05f, 0.07f, 0.15f),
                                          new Color(1.0f, 0.6f, 0.36f),
                                          new Color(0.66f, 0.82f, 0.96f), daylight, sunset);

            // At high overcast the sky stops being blue: zenith and horizon both
            // head for one flat grey so the weather shapes the whole sky, not
            // just a cloud shader on top of a clear one.
            Color cloudy = Color.Lerp(new Color(0.58f, 0.62f, 0.68f),
                                      new Color(0.05f, 0.06f, 0.10f), night);
            // Overcast is clamped to 0..1, so at most 75% of the zenith and 70% of the horizon
            // turn grey; some of the base colour always remains.
            zenithCol = Color.Lerp(zenithCol, cloudy * 0.85f, overcast * 0.75f);
            horizonCol = Color.Lerp(horizonCol, cloudy * 1.05f, overcast * 0.7f);

            // The ground colour is taken after the overcast blend, but before the lightning flash,
            // so the flash does not brighten it.
            Color groundCol = horizonCol * 0.75f;

            Color cloudLit = Mix(new Color(0.10f, 0.12f, 0.22f),
                                         new Color(1.0f, 0.72f, 0.52f),
                                         new Color(1.0f, 1.0f, 1.0f), daylight, sunset);
            Color cloudShade = Mix(new Color(0.03f, 0.04f, 0.09f),
                                           new Color(0.50f, 0.38f, 0.50f),
                                           new Color(0.62f, 0.69f, 0.82f), daylight, sunset);

            // With no directional light, the sun points straight up and is white, so the shader
            // still gets valid values.
            Vector3 sunDir = sun != null ? -sun.transform.forward : Vector3.up;
            Color sunColor = sun != null ? sun.color : Color.white;

            // A lightning flare whitens the sky for an instant.
            float flash = Mathf.Clamp01(WeatherState.Flash);
            if (flash > 0f)
            {
                zenithCol = Color.Lerp(zenithCol, new Color(0.85f, 0.88f, 1.0f), flash * 0.6f);
                horizonCol = Color.Lerp(horizonCol, new Color(0.90f, 0.92f, 1.0f), flash * 0.6f);
            }

            // Horizon includes the overcast and flash tints, so the ocean fades into exactly the
            // colour drawn at the horizon.
            Horizon = horizonCol;
            Active = true;

            sky.SetColor(ZenithId, zenithCol);
            sky.SetColor(HorizonId, horizonCol);
            sky.SetColor(GroundId, groundCol);
            sky.SetColor(CloudLitId, cloudLit);
            sky.SetColor(CloudShadeId, cloudShade);
            sky.SetVector(SunDirId, new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
            sky.SetColor(SunColorId, sunColor);
            sky.SetFloat(NightId, night);
            sky.SetFloat(OvercastId, overcast);
            sky.SetFloat(CoverId, cover);

            // Ambient light becomes a gradient (sky / equator / ground) rather
            // than one flat colour, so surfaces facing up, sideways and down
            // each catch a different hue.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;

            // Ambient level fades across the dusk> day band, so full day gets
            // a bit more all-round fill than twilight.
            float dayness = Mathf.Lerp(0.55f, 1.0f, sunset);
            // At full overcast the sky ambient is scaled to 85%; the equator and ground ambient
            // are not dimmed by weather.
            RenderSettings.ambientSkyColor = Color.Lerp(new Color(0.06f, 0.08f, 0.17f),
                                                        Color.Lerp(new Color(0.50f, 0.42f, 0.50f),
                                                                   new Color(0.60f, 0.68f, 0.82f), sunset), daylight)
                                            * (overcast > 0f ? Mathf.Lerp(1f, 0.85f, overcast) : 1f);
            RenderSettings.ambientEquatorColor = Color.Lerp(new Color(0.06f, 0.07f, 0.14f),
                                                            Color.Lerp(new Color(0.55f, 0.42f, 0.40f),
                                                                       new Color(0.52f, 0.52f, 0.50f), sunset), daylight);
            // The flash is added after the overcast darkening, so lightning still brightens a
            // fully overcast sky.
            RenderSettings.ambientSkyColor += Color.white * (flash * 0.45f);
            RenderSettings.ambientEquatorColor += Color.white * (flash * 0.3f);
            // Ground colour: what ambient light from below (and every
            // downward-facing surface) collapses to. At full day it bounces
            // back a slightly warm, lighter tone; at night it stays dark.
            RenderSettings.ambientGroundColor = Color.Lerp(new Color(0.03f, 0.035f, 0.07f),
                                                           Color.Lerp(new Color(0.25f, 0.20f, 0.20f),
                                                                      new Color(0.30f, 0.28f, 0.24f), sunset), daylight)
                                               * dayness;
        }
    }
}
