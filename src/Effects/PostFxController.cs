using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ValviRo.World;

namespace ValviRo.Effects
{
    /// <summary>One warm look for the whole world, shifting from day into night.</summary>
    [RequireComponent(typeof(Volume))]
    public class PostFxController : MonoBehaviour
    {
        private Volume volume;
        private Bloom bloom;
        private ColorAdjustments color;
        private WhiteBalance balance;
        private Vignette vignette;

        private void Awake()
        {
            volume = GetComponent<Volume>();
            // Without a profile asset the overrides stay null and Update does nothing.
            if (volume.sharedProfile == null) return;
            // Copy so every client gets their own and it never scribbles on the shared asset.
            volume.profile = Instantiate(volume.sharedProfile);
            volume.profile.TryGet(out bloom);
            volume.profile.TryGet(out color);
            volume.profile.TryGet(out balance);
            volume.profile.TryGet(out vignette);
        }

        private void Update()
        {
            float elevation = DayNightCycle.SunElevation;
            // 0 in full sun, 1 deep night; soft both ways so it ebbs and flows instead of clicking.
            float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elevation + 6f) / 22f));
            // Peaks at elevation 6 and fades out 14 degrees either side; it is scaled by daylight
            // so it stays near zero at night.
            float dawn = Mathf.Clamp01(1f - Mathf.Abs(elevation - 6f) / 14f) * (1f - night);

            if (bloom != null)
            {
                bloom.intensity.value = Mathf.Lerp(0.42f, 0.95f, night);
                bloom.threshold.value = Mathf.Lerp(0.95f, 0.7f, night);
            }
            if (balance != null)
            {
                // The dawn warmth and the night cooling add together, so twilight can land
                // anywhere between -3 and 24.
                balance.temperature.value = Mathf.Lerp(9f, 24f, dawn) + Mathf.Lerp(0f, -12f, night);
            }
            if (color != null)
            {
                color.postExposure.value = Mathf.Lerp(0.15f, 0.55f, night);
                color.saturation.value = Mathf.Lerp(12f, 22f, dawn);
            }
            if (vignette != null)
            {
                vignette.intensity.value = Mathf.Lerp(0.22f, 0.34f, night);
            }
        }
    }
}
