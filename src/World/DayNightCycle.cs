using Mirror;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Owns the time of day. The shared day clock is NetworkTime.time plus SleepClock.Offset, so
    /// every peer sees the same sun. A day lasts 24 forecast hours of WeatherSystem (4800 s) and
    /// starts at eight in the morning; the sun rises at six, peaks at 60° at noon and sets at six.
    /// The world's first directional light is turned and coloured to match, which SkyController
    /// then reads as the sun.
    /// </summary>
    public class DayNightCycle : MonoBehaviour
    {
        public const float DayLength = WeatherSystem.SlotSeconds * 24f;
        /// <summary>Time of day at clock zero, as a fraction of the day (8:00).</summary>
        public const float StartOfDay = 8f / 24f;
        public const float MaxElevation = 60f;

        /// <summary>Time of day 0..1 from midnight on the shared clock.</summary>
        public static float TimeOfDay => (float)Frac((NetworkTime.time + SleepClock.Offset) / DayLength + StartOfDay);

        /// <summary>Degrees above the horizon; below zero at night.</summary>
        public static float SunElevation => ElevationAt(TimeOfDay);

        /// <summary>The sun's elevation at a time of day: zero at 6:00 and 18:00.</summary>
        public static float ElevationAt(float timeOfDay) => MaxElevation * Mathf.Sin((timeOfDay - 0.25f) * 2f * Mathf.PI);

        static double Frac(double x) => x - System.Math.Floor(x);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<DayNightCycle>() != null) return;
            new GameObject("DayNightCycle").AddComponent<DayNightCycle>();
        }

        private Light sun;

        private void Update()
        {
            if (sun == null || sun.type != LightType.Directional) sun = FindSun();
            if (sun == null) return;
            float t = TimeOfDay;
            float elevation = ElevationAt(t);
            // East at sunrise, south at noon, west at sunset.
            sun.transform.rotation = Quaternion.Euler(elevation, (t - 0.25f) * 360f - 90f, 0f);
            // Warm and dim near the horizon, white by mid-morning, off once it has set.
            sun.color = Color.Lerp(new Color(1f, 0.55f, 0.3f), new Color(1f, 0.97f, 0.9f), Mathf.Clamp01(elevation / 25f));
            sun.intensity = 1.1f * Mathf.Clamp01((elevation + 2f) / 10f);
        }

        private static Light FindSun()
        {
            // The preview stage's key light is its own, not the world's sun.
            foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional && l.GetComponentInParent<ValviRo.UI.PreviewStage>() == null) return l;
            return null;
        }
    }
}
