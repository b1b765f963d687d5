using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// A house lamp that follows the day/night cycle: full-bore after dusk, dim by day. Attach it to the
    /// lamp GameObject (the Point Light) and give it the lampshade's Renderer so the bulb can warm up too.
    /// </summary>
    public class NightLamp : MonoBehaviour
    {
        [SerializeField] Light lampLight;                                                         // the warm Point Light itself
        [SerializeField] float dayIntensity;                                                      // 0 — switch the lamp off in daytime
        [SerializeField] float nightIntensity = 2.2f;                                             // how bright the lamp is once the night settles in
        [SerializeField] Renderer bulb;                                                           // the lampshade/bulb — gets the emissive warm-up
        [SerializeField] Color bulbColor = new Color(1f, 0.82f, 0.5f);                            // warm glow
        [SerializeField] float bulbEmission = 3f;                                                 // emission multiplier at full night
        [SerializeField] ParticleSystem particles;                                                // the tiny insect specks around the lamp — at night only
        [SerializeField] float nightEmissionRate = 10f;                                           // specks spawned per second at full night (hidden in the day)
        Material bulbMaterial;                                                                    // private clone so a shared project material isn't recoloured

        void Awake()
        {
            if (bulb != null)
            {
                // Reading .material creates an instance owned by this renderer, so only this
                // lamp's shade is recoloured.
                bulbMaterial = bulb.material;                                                    // per-instance material instance, safe to edit in play mode
                bulbMaterial.EnableKeyword("_EMISSION");
                bulbMaterial.color = Color.Lerp(bulbColor, Color.white, 0.5f);                   // the colour the shade shows in the day
            }
        }

        void Update()
        {
            float elev = DayNightCycle.SunElevation;
            // 0 by day, easing up as the sun drops from 16° to -6°, held through the night.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 6f) / 22f));
            if (lampLight != null)
            {
                lampLight.intensity = Mathf.Lerp(dayIntensity, nightIntensity, night);
                // With the defaults of 0 by day and 2.2 at night, the light turns on once night
                // passes about 0.009.
                lampLight.enabled = lampLight.intensity > 0.02f;                                 // fully off in daylight (saves the extra pass)
            }
            // The property check guards against shaders that have no emission colour.
            if (bulbMaterial != null && bulbMaterial.HasProperty("_EmissionColor"))
                bulbMaterial.SetColor("_EmissionColor", bulbColor * (night * bulbEmission));     // warm up the shade as night falls
            if (particles != null)
            {
                var em = particles.emission;                                                     // faint insects around the bulb at night (rate 0 by day)
                // At night 0 no new specks spawn, but ones already alive fade out over their own
                // lifetime.
                em.rateOverTime = night * nightEmissionRate;
            }
        }
    }
}
