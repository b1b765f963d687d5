/*
 * Builds and caches Unity materials for avatar parts, each copied from a template material. Base()
 * loads a template from Resources once, and falls back to the material of a throwaway cube. Get,
 * Textured and Metal copy that template and set colour, smoothness, metallic and double-sided
 * culling wherever the shader has those properties. Glass and Emissive copy their own templates,
 * which fall back to a matte white from Get when the asset is absent. Every builder except
 * Emissive stores its result in a static dictionary keyed by its inputs, so equal requests get
 * back the same shared material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Lit materials for the avatar, shared and cached so a look that doesn't change
    /// costs nothing to re-apply.
    /// </summary>
    public static class AvatarMaterials
    {
        /// <summary>
        /// Shared by Get and Metal. The int half of the key is Get's smoothness as a percentage, or
        /// Metal's code of 5000 plus its finish.
        /// </summary>
        private static readonly Dictionary<(Color, int), Material> cache = new();
        /// <summary>
        /// Template that all matte, textured and metal materials are copied from. It is loaded
        /// lazily by Base() and kept for the rest of the session.
        /// </summary>
        private static Material baseMaterial;
        private static Material glassBase;
        private static Material emissiveBase;

        private static Material Base()
        {
            if (baseMaterial == null)
            {
                baseMaterial = Resources.Load<Material>("Materials/AvatarBase");
                // With no asset in Resources, a primitive cube is created only to borrow whatever
                // default material the render pipeline gives it.
                if (baseMaterial == null)
                {
                    // borrow the default lit material
                    var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    baseMaterial = temp.GetComponent<Renderer>().sharedMaterial;
                    // Destroy is deferred and allowed only in play mode, so edit-mode builds need
                    // DestroyImmediate. The borrowed material is not destroyed along with the
                    // cube.
                    if (Application.isPlaying) Object.Destroy(temp);
                    else Object.DestroyImmediate(temp);
                }
            }
            return baseMaterial;
        }

        private static Material EmissiveBase()
        {
            if (emissiveBase == null) emissiveBase = Resources.Load<Material>("Materials/AvatarEmissive");
            // fall back to the plain lit material when the emissive asset is missing
            return emissiveBase != null ? emissiveBase : Get(Color.white, 0.15f);
        }

        private static Material GlassBase()
        {
            if (glassBase == null) glassBase = Resources.Load<Material>("Materials/AvatarGlass");
            return glassBase != null ? glassBase : Get(Color.white, 0.15f);
        }

        /// <summary>A lit matte material of the given colour, shared per distinct colour.</summary>
        public static Material Get(Color color, float smoothness = 0.15f)
        {
            // Smoothness is rounded to hundredths for the key, so 0.15 and 0.151 both map to 15
            // and share one material.
            var key = (color, Mathf.RoundToInt(smoothness * 100f));
            // The null check also catches a cached material that Unity has destroyed. That
            // material is rebuilt and overwrites the stale entry.
            if (cache.TryGetValue(key, out Material shared) && shared != null)
            {
                return shared;
            }
            var mat = new Material(Base()) { color = color };
            // Each property is set only when the template's shader has it, so the borrowed
            // fallback shader still works without these names.
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", smoothness);
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }
            if (mat.HasProperty("_Cull"))
            {
                mat.SetFloat("_Cull", 0f); // double-sided
            }
            cache[key] = mat;
            return mat;
        }

        private static readonly Dictionary<(Texture2D, Color, int), Material> texCache = new();

        /// <summary>A lit matte material wearing a texture, cached by the full recipe.</summary>
        public static Material Textured(Texture2D texture, Color tint, float smoothness = 0.2f, float metallic = 0f)
        {
            // Smoothness and metallic are packed into one int. The defaults 0.2 and 0 give 20*1000
            // + 0 = 20000, while 0.5 and 0.3 give 50300.
            var key = (texture, tint, Mathf.RoundToInt(smoothness * 100f) * 1000 + Mathf.RoundToInt(metallic * 100f));
            if (texCache.TryGetValue(key, out Material shared) && shared != null)
            {
                return shared;
            }
            var mat = new Material(Base()) { color = tint };
            // _BaseMap covers shaders that read that name, and mainTexture is set as well for
            // shaders using the main texture slot.
            if (mat.HasProperty("_BaseMap"))
            {
                mat.SetTexture("_BaseMap", texture);
            }
            mat.mainTexture = texture;
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", smoothness);
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", metallic);
            }
            if (mat.HasProperty("_Cull"))
            {
                mat.SetFloat("_Cull", 0f);
            }
            texCache[key] = mat;
            return mat;
        }

        private static readonly Dictionary<Color, Material> glassCache = new();

        /// <summary>
        /// A lit metallic material, cached by colour and finish alongside the matte ones.
        /// </summary>
        public static Material Metal(Color color, float smoothness = 0.75f, float metallic = 0.9f)
        {
            // The default finish of 0.75 and 0.9 gives 5000 + 75*10 + 9 = 5759. Metallic is
            // rounded to tenths here, so 0.9 and 0.94 share a material.
            var key = (color, 5000 + Mathf.RoundToInt(smoothness * 100f) * 10 + Mathf.RoundToInt(metallic * 10f));
            if (cache.TryGetValue(key, out Material shared) && shared != null)
            {
                return shared;
            }
            var mat = new Material(Base()) { color = color };
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            cache[key] = mat;
            return mat;
        }

        /// <summary>Transparent lit glass for lenses, cached per colour.</summary>
        public static Material Glass(Color color)
        {
            // Keyed by the colour as passed, alpha included, even though the material always gets
            // alpha 0.42.
            if (glassCache.TryGetValue(color, out Material shared) && shared != null)
            {
                return shared;
            }
            var mat = new Material(GlassBase()) { color = new Color(color.r, color.g, color.b, 0.42f) };
            mat.name = "Glass";
            // These settings turn the copied template into alpha-blended transparency: transparent
            // surface, source-alpha blending, no depth writes, and the transparent keyword, tag
            // and render queue.
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
            if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.92f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            glassCache[color] = mat;
            return mat;
        }

        public static Material Emissive(Color color, float intensity)
        {
            // Not cached, so each call returns a new material. Emission is applied only when the
            // shader has _EmissionColor, and the colour is scaled by intensity, so an intensity of
            // 2 doubles each channel.
            var mat = new Material(EmissiveBase()) { color = color };
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f); // double-sided, like the rest of the rig
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", color * intensity);
            }
            return mat;
        }
    }
}
