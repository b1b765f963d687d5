/*
 * Answers strain questions by id from the fixed All table. Get supplies effects and prices, LookOf
 * supplies appearance through the parallel Looks array, and seed price and unlock status are
 * derived from those entries. Unknown, null or empty ids resolve to the first entry. Ids holding
 * '+' or '@' are treated as blends: Blend splits them with JointId.Strains, looks up each part
 * through Get, averages the two with Mix and caches the result for the life of the process. Blends
 * have stats and prices, but they never count as existing or unlocked and always take the first
 * strain's look.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Economy
{
    // The strain catalogue: what consuming each strain does, what one unit costs, when it unlocks,
    // and how its bud looks.
    public static class StrainDatabase
    {
        // 60% of a buy, to the nearest 5, floor 5. Priced from the strain table rather than a second table.
        public static int SeedPrice(string strainId)
        {
            // Goes through Get, so a blend id is priced from its averaged buy price and an unknown
            // id from Default OG's price.
            int buy = Get(strainId).pricePerPurchase;
            // Takes 60% of the buy, divides by 5, rounds to an int, multiplies back by 5 and
            // clamps the result to at least 5. Default OG: 20 × 0.6 = 12, 12 / 5 = 2.4 → 2 → 10.
            // Sour Diesel: 40 × 0.6 = 24 → 4.8 → 5 → 25. A buy of 4 gives 2.4 → 0.48 → 0, which is
            // lifted to 5.
            return Mathf.Max(5, Mathf.RoundToInt(buy * 0.6f / 5f) * 5);
        }

        // How a strain's bud looks. Unknown ids get the first strain's look.
        public static StrainLook LookOf(string strainId)
        {
            // Linear search by exact id. The matching index is reused in Looks, so Looks must keep
            // at least as many entries as All, in the same order, or a match past its end throws.
            for (int i = 0; i < All.Length; i++)
                if (All[i].strainId == strainId) return Looks[i];
            // Blend ids never match a table id, so every blend also gets this look.
            return Looks[0];
        }

        // Default OG is the fallback on purpose. Ids containing '+' or '@' name a blend and are mixed
        // from their parts.
        public static StrainEffect Get(string strainId)
        {
            // An exact, case-sensitive match against the table is tried before any blend handling.
            for (int i = 0; i < All.Length; i++)
                if (All[i].strainId == strainId) return All[i];
            // A miss with no '+' or '@', including a null or empty id, falls back to All[0], so a
            // misspelled id silently behaves as Default OG rather than failing.
            return string.IsNullOrEmpty(strainId) || strainId.IndexOfAny(new char[] { '+', '@' }) < 0 ? All[0] : Blend(strainId);
        }

        /// <summary>
        /// Cache of mixed effects, keyed by the full blend id exactly as given. Entries are added
        /// and never removed.
        /// </summary>
        static readonly Dictionary<string, StrainEffect> blends = new Dictionary<string, StrainEffect>();

        // A blend's id is split into its strains and mixed. Computed once and held.
        static StrainEffect Blend(string id)
        {
            // Repeat lookups return the cached effect without splitting or mixing again.
            if (blends.TryGetValue(id, out var hit)) return hit;
            // Splits the id into part ids. b may come back null, and the next line handles that
            // case.
            JointId.Strains(id, out var a, out var b);
            // With one part, the result is that part's own table effect, whose strainId is the
            // part's id rather than the blend id. Each part goes through Get, so an unknown part
            // falls back to Default OG instead of failing.
            var mixed = b == null ? Get(a) : Mix(Get(a), Get(b));
            // The result is stored even when it came from a single part, so later calls skip the
            // split as well.
            blends[id] = mixed;
            return mixed;
        }

        /// <summary>
        /// Combines two effects evenly. Argument order matters only for the id that is built and
        /// the description text.
        /// </summary>
        static StrainEffect Mix(StrainEffect x, StrainEffect y)
        {
            // Null kinds become empty strings and matching is case-insensitive, so
            // "Sativa-leaning" counts as sativa.
            string kx = (x.kind ?? "").ToLowerInvariant(), ky = (y.kind ?? "").ToLowerInvariant();
            // Indica mix only if both kinds mention indica; Sativa mix only if neither mentions
            // indica and both mention sativa; anything else is Hybrid mix. Blue Dream + Sour
            // Diesel gives Sativa mix, while Default OG + Northern Lights gives Hybrid mix because
            // "Hybrid" mentions neither.
            string kind = kx.Contains("indica") && ky.Contains("indica") ? "Indica mix"
                : !kx.Contains("indica") && !ky.Contains("indica") && kx.Contains("sativa") && ky.Contains("sativa") ? "Sativa mix"
                : "Hybrid mix";
            // The float stats are plain means, the price is an integer mean that drops any half,
            // and the unlock threshold is the higher of the two. Default OG + Northern Lights:
            // duration (20 + 34) / 2 = 27, speed (0.75 + 0.5) / 2 = 0.625, price (20 + 36) / 2 =
            // 28, unlock max(0, 330) = 330.
            return new StrainEffect
            {
                strainId = JointId.Make(x.strainId, y.strainId),
                kind = kind,
                description = "A 50/50 mix of " + x.strainId + " and " + y.strainId + ".",
                highDuration = (x.highDuration + y.highDuration) * 0.5f,
                fovBoost = (x.fovBoost + y.fovBoost) * 0.5f,
                speedMultiplier = (x.speedMultiplier + y.speedMultiplier) * 0.5f,
                tintColor = Color.Lerp(x.tintColor, y.tintColor, 0.5f),
                pricePerPurchase = (x.pricePerPurchase + y.pricePerPurchase) / 2,
                unlockAtEarned = Mathf.Max(x.unlockAtEarned, y.unlockAtEarned),
            };
        }

        // True only for strains in the table; blends don't count.
        public static bool Exists(string strainId) { for (int i = 0; i < All.Length; i++) if (All[i].strainId == strainId) return true; return false; }
        /// <summary>
        /// Requires a table strain, so a blend is never unlocked however much was earned. Blue
        /// Dream turns true once lifetimeEarned reaches 150.
        /// </summary>
        public static bool IsUnlocked(string strainId, int lifetimeEarned) { return Exists(strainId) && Get(strainId).unlockAtEarned <= lifetimeEarned; }
        /// <summary>
        /// Picks uniformly among table strains whose threshold is at or below lifetimeEarned, so
        /// blends are never chosen.
        /// </summary>
        public static string RandomStrainId(int lifetimeEarned)
        {
            // The pool is rebuilt on every call, so it always reflects the current table and the
            // earnings passed in.
            var pool = new List<string>();
            // With 300 earned, the pool is Default OG, Blue Dream and Pineapple Express.
            for (int i = 0; i < All.Length; i++)
                if (All[i].unlockAtEarned <= lifetimeEarned) pool.Add(All[i].strainId);
            // UnityEngine.Random.Range with int bounds excludes the max, so every pool index can
            // be drawn. With a negative lifetimeEarned the pool is empty, Range returns 0 and the
            // indexing throws.
            return pool[Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Order carries meaning here: index 0 is the fallback for unknown ids, and each index
        /// pairs with the same index in Looks. The prices and unlock thresholds in this table feed
        /// SeedPrice, IsUnlocked, RandomStrainId and every blend.
        /// </summary>
        public static readonly StrainEffect[] All = new StrainEffect[]
        {
            new StrainEffect { strainId = "Default OG", kind = "Hybrid",
                description = "Classic, mellow, reliable. Where everyone starts.",
                highDuration = 20f, fovBoost = 10f, speedMultiplier = 0.75f, tintColor = new Color(0.6f, 1f, 0.4f),
                pricePerPurchase = 20, unlockAtEarned = 0 },
            new StrainEffect { strainId = "Blue Dream", kind = "Sativa-leaning",
                description = "Dreamy and drifty. A long, gentle high.",
                highDuration = 26f, fovBoost = 16f, speedMultiplier = 0.85f, tintColor = new Color(0.4f, 0.65f, 1f),
                pricePerPurchase = 30, unlockAtEarned = 150 },
            new StrainEffect { strainId = "Pineapple Express", kind = "Sativa",
                description = "Bright and giggly. Your legs still work.",
                highDuration = 24f, fovBoost = 14f, speedMultiplier = 0.92f, tintColor = new Color(1f, 0.62f, 0.2f),
                pricePerPurchase = 34, unlockAtEarned = 260 },
            new StrainEffect { strainId = "Northern Lights", kind = "Indica",
                description = "Heavy and sleepy. Slow legs, very long.",
                highDuration = 34f, fovBoost = 12f, speedMultiplier = 0.5f, tintColor = new Color(0.65f, 0.45f, 1f),
                pricePerPurchase = 36, unlockAtEarned = 330 },
            new StrainEffect { strainId = "Sour Diesel", kind = "Sativa",
                description = "Short and intense. The world stretches.",
                highDuration = 14f, fovBoost = 24f, speedMultiplier = 0.6f, tintColor = new Color(1f, 0.85f, 0.3f),
                pricePerPurchase = 40, unlockAtEarned = 400 },
            new StrainEffect { strainId = "Purple Haze", kind = "Sativa",
                description = "Wild. Everything gets wobbly and wide.",
                highDuration = 18f, fovBoost = 32f, speedMultiplier = 0.8f, tintColor = new Color(0.9f, 0.35f, 0.85f),
                pricePerPurchase = 48, unlockAtEarned = 650 },
        };

        // Index-matched to All.
        static readonly StrainLook[] Looks = new StrainLook[]
        {
            new StrainLook { calyx = new Color(0.34f, 0.5f, 0.2f), calyxTip = new Color(0.5f, 0.6f, 0.3f), leaf = new Color(0.24f, 0.37f, 0.14f), pistil = new Color(0.86f, 0.46f, 0.16f), frost = 0.45f, density = 0.8f, length = 1.0f },  // Default OG
            new StrainLook { calyx = new Color(0.3f, 0.48f, 0.23f), calyxTip = new Color(0.38f, 0.52f, 0.47f), leaf = new Color(0.2f, 0.34f, 0.24f), pistil = new Color(0.9f, 0.58f, 0.3f), frost = 0.8f, density = 0.6f, length = 1.3f },   // Blue Dream
            new StrainLook { calyx = new Color(0.42f, 0.57f, 0.17f), calyxTip = new Color(0.6f, 0.62f, 0.24f), leaf = new Color(0.3f, 0.44f, 0.14f), pistil = new Color(1f, 0.5f, 0.1f), frost = 0.5f, density = 0.55f, length = 1.2f },  // Pineapple Express
            new StrainLook { calyx = new Color(0.19f, 0.36f, 0.13f), calyxTip = new Color(0.34f, 0.23f, 0.38f), leaf = new Color(0.2f, 0.25f, 0.2f), pistil = new Color(0.74f, 0.38f, 0.2f), frost = 0.88f, density = 0.95f, length = 0.85f },   // Northern Lights
            new StrainLook { calyx = new Color(0.44f, 0.57f, 0.23f), calyxTip = new Color(0.6f, 0.62f, 0.32f), leaf = new Color(0.28f, 0.4f, 0.17f), pistil = new Color(0.86f, 0.52f, 0.22f), frost = 0.55f, density = 0.38f, length = 1.45f },  // Sour Diesel
            new StrainLook { calyx = new Color(0.28f, 0.42f, 0.17f), calyxTip = new Color(0.46f, 0.21f, 0.48f), leaf = new Color(0.32f, 0.18f, 0.36f), pistil = new Color(0.96f, 0.46f, 0.2f), frost = 0.62f, density = 0.7f, length = 1.1f },    // Purple Haze
        };
    }
}
