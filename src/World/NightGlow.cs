using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Emissive "light bulbs" for house exteriors (the glowing windows etc.). The emission strength ramps
    /// with sun elevation, so the glow eases on as dusk falls and stays fully on through the night; it's 0 by day.
    ///
    /// Materials are cloned at scene start, so the shared project materials are untouched.
    /// </summary>
    public class NightGlow : MonoBehaviour
    {
        [System.Serializable]
        public struct GlowMaterial
        {
            public Material material;                                                    // the dark-window material to clone
            [ColorUsage(false, true)] public Color glowColor;                            // emission target — stays 0 by day, brightens at night
            [Range(0f, 1f)] public float flicker;                                        // 0 = steady glow, 1 = full uneven flicker (an electric bulb)
        }

        [SerializeField] GlowMaterial[] materials = new GlowMaterial[0];

        readonly List<Material> clones = new List<Material>();
        readonly List<Color> colors = new List<Color>();
        readonly List<float> flickers = new List<float>();

        void Start()
        {
            // Clone each source once, then repoint every Renderer in the scene that references it.
            var map = new Dictionary<Material, int>();
            for (int i = 0; i < materials.Length; i++)
            {
                // Null entries are skipped, so the indexes in clones, colors and flickers can
                // differ from the indexes in materials.
                if (materials[i].material == null) continue;
                var m = new Material(materials[i].material);
                m.EnableKeyword("_EMISSION");
                clones.Add(m);
                colors.Add(materials[i].glowColor);
                flickers.Add(materials[i].flicker);
                // If the same source material is listed twice, the later clone wins the mapping
                // and the earlier clone is never assigned to a Renderer.
                map[materials[i].material] = clones.Count - 1;
            }
            // Inactive renderers are included, so objects enabled later still show the clone.
            // Renderers spawned after Start keep the original material.
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int j = 0; j < mats.Length; j++)
                {
                    if (mats[j] != null && map.TryGetValue(mats[j], out int k)) { mats[j] = clones[k]; changed = true; }
                }
                // The array is reassigned only when something changed, since sharedMaterials hands
                // back a copy.
                if (changed) r.sharedMaterials = mats;
            }
        }

        void Update()
        {
            float elev = DayNightCycle.SunElevation;
            // 0 by day, easing up as the sun drops from 12° to -4°, held through the night.
            float nightness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 4f) / 16f));
            for (int i = 0; i < clones.Count; i++)
            {
                // Electric-bulb flicker: a smooth breathing wobble plus the occasional deeper dip, so the
                // brightness still eases on with the night (nightness) rather than popping.
                float flick = 1f;
                if (flickers[i] > 0f)
                {
                    // The phase offset of i*3.1 keeps separate materials from pulsing in sync.
                    float wobble = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f + i * 3.1f);
                    // Above the 0.7 noise threshold the full wobble applies. Otherwise only 15% of
                    // it does. With flicker 1, brightness therefore drops to 0 at worst during a
                    // dip and to 0.85 at worst otherwise.
                    float dip = Mathf.PerlinNoise(Time.time * 2f, i) > 0.7f ? 1f : 0.15f;
                    flick = 1f - flickers[i] * wobble * dip;
                }
                // Both factors are multiplied, so flicker can never brighten the glow beyond
                // glowColor at full night.
                clones[i].SetColor("_EmissionColor", colors[i] * (nightness * flick));
            }
        }
    }
}
