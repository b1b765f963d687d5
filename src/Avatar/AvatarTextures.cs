/*
 * Generates tileable 128×128 textures pixel by pixel and caches each result in a shared dictionary
 * for the rest of the run. Get fills pixels by calling Sample once per pixel; Marble and Wood run
 * their own loops. All three share the Hash and Noise helpers and the same cache. Because the
 * inputs are fixed, a given key always yields the same image. Each builder uploads its pixels with
 * mip levels before caching, so callers get a texture ready to use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    // Procedural textures for pattern outfits and surfaces. Drawn in-code so no art
    // assets are needed. Cached by pattern + palette (or key) to avoid regenerating.
    public static class AvatarTextures
    {
        /// <summary>
        /// Outfit keys start with the pattern name, and surface keys start with "marble" or "wood",
        /// so the three kinds share one cache without colliding unless a pattern name matches one
        /// of those prefixes.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        private const int Size = 128;

        public static Texture2D Get(OutfitPattern pattern, Color a, Color b)
        {
            // ToHtmlStringRGB drops alpha, so colours that differ only in alpha share a key and a
            // texture.
            string key = pattern.ToString() + ColorUtility.ToHtmlStringRGB(a) + ColorUtility.ToHtmlStringRGB(b);
            // The null test also catches a cached texture that Unity has destroyed, because
            // destroyed objects compare equal to null; that entry is rebuilt and overwritten.
            if (cache.TryGetValue(key, out Texture2D existing) && existing != null) return existing;

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "Pattern_" + key,
            };
            // Repeat wrapping matters because the patterns are built to meet seamlessly at
            // opposite edges, so the texture can tile.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[Size * Size];
            var rng = new System.Random(key.GetHashCode());
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // u and v run from 0 up to 127/128 and never reach 1, so index 0 and the wrap
                    // point line up when tiled.
                    float u = x / (float)Size;
                    float v = y / (float)Size;
                    pixels[y * Size + x] = Sample(pattern, u, v, a, b, rng);
                }
            }
            tex.SetPixels32(pixels);
            // Passing true rebuilds the mip chain requested in the constructor from the new top
            // level.
            tex.Apply(true);
            cache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Integer hash of a grid point, mapped to the range 0..1: the low 16 bits of the mixed
        /// value are divided by 65535, so the result can be exactly 0 or 1. The same inputs always
        /// give the same value.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }

        private static float Noise(float u, float v, int cells, int seed)
        {
            // Cheap value-noise: random points on a grid, smoothly blended.
            float gx = u * cells;
            // Every caller passes u and v in [0,1), so gx ranges over [0, cells) and x0 over
            // 0..cells-1.
            float gy = v * cells;
            int x0 = Mathf.FloorToInt(gx);
            int y0 = Mathf.FloorToInt(gy);
            float fx = gx - x0;
            float fy = gy - y0;
            // Smoothstep weight 3f²−2f³ removes creases at cell borders; for example, fx = 0.25
            // gives 0.0625 × 2.5 = 0.15625.
            float sx = fx * fx * (3f - 2f * fx);
            float sy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0 % cells, y0 % cells, seed);
            // The modulo wraps the right-hand neighbour of the last cell back to column 0, so the
            // noise repeats exactly once across the texture when u spans [0,1).
            float b = Hash((x0 + 1) % cells, y0 % cells, seed);
            float c = Hash(x0 % cells, (y0 + 1) % cells, seed);
            float d = Hash((x0 + 1) % cells, (y0 + 1) % cells, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
        }

        /// <summary>
        /// Returns one pixel's colour for a pattern; a is the base colour and b is the accent.
        /// Unknown pattern values fall through to the plain grain branch.
        /// </summary>
        private static Color32 Sample(OutfitPattern p, float u, float v, Color a, Color b, System.Random rng)
        {
            Color c = a;
            switch (p)
            {
                case OutfitPattern.Stripes:
                {
                    // Surf stripes: three bold bands.
                    float band = Mathf.Repeat(v * 6f, 3f);
                    // v*6 spans two cycles of three bands, so there are six horizontal bands of
                    // 1/6 height each. For example, v = 0.2 gives 1.2, which falls in the middle
                    // blended band.
                    c = band < 1f ? a : (band < 2f ? Color.Lerp(a, b, 0.5f) : b);
                    break;
                }
                case OutfitPattern.TieDye:
                {
                    // Swirly concentric bands warped by noise.
                    float n = Noise(u, v, 4, 3) * 0.6f + Noise(u, v, 8, 7) * 0.4f;
                    float cx = u - 0.5f, cy = v - 0.5f;
                    float ang = Mathf.Sqrt(cx * cx + cy * cy) * 5f + n * 1.6f;
                    float band = Mathf.Repeat(ang, 1f);
                    // Adding noise to the radial distance wobbles the concentric rings. The
                    // fractional part is then split into thirds: a, a half blend, and b.
                    c = band < 0.33f ? a : (band < 0.66f ? Color.Lerp(a, b, 0.5f) : b);
                    // Brighten toward the crest of the noise.
                    c = Color.Lerp(c, Color.white, Mathf.Clamp01((n - 0.7f) * 2f) * 0.5f);
                    break;
                }
                case OutfitPattern.Hawaiian:
                {
                    // Bright blossoms on a darker ground.
                    c = a;
                    for (int i = 0; i < 6; i++)
                    {
                        // Blossom centres come only from fixed Hash calls, so every Hawaiian
                        // texture has the same layout whatever its colours.
                        float bx = Hash(i, 1, 5);
                        float by = Hash(i, 2, 5);
                        // Wrapped distance in the range 0 to 0.5, so a blossom that crosses an
                        // edge reappears on the opposite side.
                        float dx = Mathf.Abs(Mathf.Repeat(u - bx + 0.5f, 1f) - 0.5f);
                        float dy = Mathf.Abs(Mathf.Repeat(v - by + 0.5f, 1f) - 0.5f);
                        // Both offsets are non-negative, so the angle stays within 0..π/2 and the
                        // petal outline is mirrored into all four quadrants.
                        float ang = Mathf.Atan2(dy, dx);
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // The petal radius swings between 0.035 and 0.095 around each centre.
                        float petal = 0.065f + 0.03f * Mathf.Cos(ang * 10f);
                        if (r < petal)
                        {
                            // Later blossoms overwrite earlier ones where they overlap.
                            // Even-numbered blossoms use b, and odd ones use b mixed 60% toward
                            // white.
                            c = (i % 2 == 0) ? b : Color.Lerp(b, Color.white, 0.6f);
                        }
                        if (r < 0.02f) c = new Color(1f, 0.85f, 0.2f); // yellow heart
                    }
                    break;
                }
                case OutfitPattern.Camo:
                {
                    // Blotchy camouflage.
                    float n = Noise(u, v, 4, 11);
                    float n2 = Noise(u, v, 6, 23);
                    float n3 = Noise(u, v, 8, 41);
                    Color dark = a * 0.55f;
                    Color mid = b;
                    // The tests run in priority order, so the largest layer (4 cells) sits on top.
                    // The a*1.3 highlight can exceed 1 and is clamped when converted to Color32.
                    c = n > 0.58f ? dark : (n2 > 0.55f ? mid : (n3 > 0.6f ? a * 1.3f : a));
                    // Scaling a Color also scales its alpha, hence the reset.
                    c.a = 1f;
                    break;
                }
                case OutfitPattern.Plaid:
                {
                    // Tartan: wide panels with contrasting and blended bands.
                    float lx = Mathf.Abs(Mathf.Repeat(u * 4f, 1f) - 0.5f) < 0.16f ? 1f : 0f;
                    float ly = Mathf.Abs(Mathf.Repeat(v * 4f, 1f) - 0.5f) < 0.16f ? 1f : 0f;
                    // One stripe blends 55% toward b. Where two cross, the weight clamps to 1, but
                    // the next line replaces that with a darkened b.
                    c = Color.Lerp(a, b, Mathf.Clamp01(lx * 0.55f + ly * 0.55f));
                    if (lx > 0f && ly > 0f) c = b * 0.7f;
                    // Subtle vertical weave, opaque so the fabric reads solid.
                    float weave = Mathf.Repeat(u * 64f, 1f) < 0.5f ? 1f : 0.93f;
                    c *= weave;
                    c.a = 1f;
                    break;
                }
                case OutfitPattern.Galaxy:
                {
                    // Dark fabric woven with faint nebula and stars.
                    float neb = Noise(u, v, 4, 51) * 0.6f + Noise(u, v, 8, 61) * 0.4f;
                    // The blend is pure dark when neb ≤ about 0.14 and pure b when neb ≥ about
                    // 0.86.
                    c = Color.Lerp(a * 0.4f, b, Mathf.Clamp01(neb * 1.4f - 0.2f));
                    // Hashing the integer pixel position makes each star a single pixel and fixes
                    // star positions for every Galaxy texture.
                    float star = Hash((int)(u * 128f), (int)(v * 128f), 9);
                    if (star > 0.988f) c = Color.white;
                    c.a = 1f;
                    break;
                }
                case OutfitPattern.Gradient:
                    // A vertical blend from a at the bottom row to nearly b at the top. Unlike the
                    // other patterns, it does not wrap, so a seam shows where it tiles vertically.
                    c = Color.Lerp(a, b, Mathf.SmoothStep(0f, 1f, v));
                    break;
                case OutfitPattern.Checker:
                {
                    int checks = 8;
                    int cx = Mathf.FloorToInt(u * checks);
                    int cy = Mathf.FloorToInt(v * checks);
                    // 8×8 squares of 16 pixels each; the sum parity alternates a and b.
                    c = ((cx + cy) % 2 == 0) ? a : b;
                    break;
                }
                default:
                {
                    // Plain: faint fabric grain only.
                    float grain = 0.94f + 0.06f * Hash((int)(u * 128f), (int)(v * 128f), 2);
                    c = a * grain;
                    c.a = 1f;
                    break;
                }
            }
            // Forces full opacity for every branch, including blends that would mix the alphas of
            // a and b.
            c.a = 1f;
            return c;
        }

        // Veined stone: a base colour crossed by thin noisy streaks.
        public static Texture2D Marble(Color baseColor, Color vein, string key)
        {
            // Only key identifies the texture, and the colours are not part of it, so callers must
            // pass distinct keys for distinct colour pairs or they get the first texture cached.
            string id = "marble" + key;
            if (cache.TryGetValue(id, out Texture2D existing) && existing != null) return existing;

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = id;

            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = x / (float)Size;
                    float v = y / (float)Size;
                    // Three noise layers weighted 0.6/0.3/0.1 keep n in 0..1.
                    float n = Noise(u, v, 4, 71) * 0.6f + Noise(u, v, 8, 73) * 0.3f + Noise(u, v, 16, 79) * 0.1f;
                    // 1−|sin(πt)| peaks at integer t, giving diagonal lines along u*3+v*2 that
                    // noise bends; the tenth power makes them thin. For example, |sin| = 0.5 gives
                    // about 0.001.
                    float streak = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin((u * 3f + v * 2f + n * 2.4f) * Mathf.PI)), 10f);
                    // The vein weight tops out at 0.9, and the whole pixel is dimmed by up to 5%
                    // where noise is low.
                    Color c = Color.Lerp(baseColor, vein, Mathf.Clamp01(streak * 0.9f)) * (0.95f + 0.05f * n);
                    c.a = 1f;
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true);
            cache[id] = tex;
            return tex;
        }

        // Wood grain: wavy rings between a light and a dark tone.
        public static Texture2D Wood(Color light, Color dark, string key)
        {
            // As with Marble, the colours are not part of the cache id.
            string id = "wood" + key;
            if (cache.TryGetValue(id, out Texture2D existing) && existing != null) return existing;

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = id;

            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = x / (float)Size;
                    float v = y / (float)Size;
                    // Halving u stretches the noise horizontally into grain-like streaks.
                    float n = Noise(u * 0.5f, v, 8, 81);
                    // Fourteen light-to-dark cycles run down the height, each shifted by noise to
                    // make the rings wavy.
                    float ring = 0.5f + 0.5f * Mathf.Sin((v * 14f + n * 3.2f) * Mathf.PI * 2f);
                    // The weight is at most 0.6 + 0.25 = 0.85, so the pure dark colour is never
                    // reached.
                    Color c = Color.Lerp(light, dark, ring * 0.6f + n * 0.25f);
                    c.a = 1f;
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true);
            cache[id] = tex;
            return tex;
        }
    }
}
