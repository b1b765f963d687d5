/*
 * Holds two fixed weighted catch tables, one for sea water and one for fresh water. Roll chooses a
 * table and draws one species from it with the caller's Random, so the caller controls seeding and
 * repeatability.
 */
using System;

namespace ValviRo.Interaction
{
    /// <summary>What bites in each water: weighted catch tables for the sea and the freshwater tarn.</summary>
    public static class FishDatabase
    {
        /// <summary>
        /// Roulette selection: pick is uniform in [0, total), and the weights are subtracted in
        /// table order until pick drops to 0 or below. The Sea total is 96.8, so a pick of 50 minus
        /// Sardine's 34 leaves 16, and minus Mackerel's 24 gives -8, which returns Mackerel.
        /// Sardine's chance is 34/96.8, about 35%.
        /// </summary>
        public static FishSpecies Roll(bool freshwater, System.Random rng)
        {
            var table = freshwater ? Tarn : Sea;
            float total = 0f;
            foreach (var f in table) total += f.weight;
            float pick = (float)rng.NextDouble() * total;
            foreach (var f in table)
            {
                pick -= f.weight;
                if (pick <= 0f) return f;
            }
            // Reached only if float rounding leaves pick just above zero after every weight. In
            // that case the first entry is returned.
            return table[0];
        }

        /// <summary>
        /// Weights are relative and need not sum to 100. Junk entries have price 0, and entries
        /// where minKg equals maxKg always weigh the same.
        /// </summary>
        public static readonly FishSpecies[] Sea = new FishSpecies[]
        {
            new FishSpecies { name = "Sardine",           price = 3,  weight = 34f, minKg = 0.1f,  maxKg = 0.3f },
            new FishSpecies { name = "Mackerel",          price = 6,  weight = 24f, minKg = 0.4f,  maxKg = 1.2f },
            new FishSpecies { name = "Red Snapper",       price = 11, weight = 15f, minKg = 0.8f,  maxKg = 3f },
            new FishSpecies { name = "Yellowfin Tuna",    price = 22, weight = 8f,  minKg = 5f,    maxKg = 30f },
            new FishSpecies { name = "Swordfish",         price = 40, weight = 3f,  minKg = 20f,   maxKg = 90f },
            new FishSpecies { name = "Message In A Bottle", price = 60, weight = 0.8f, minKg = 0.3f, maxKg = 0.3f },
            new FishSpecies { name = "Old Boot",          price = 0,  weight = 7f,  minKg = 0.4f,  maxKg = 0.9f,  junk = true },
            new FishSpecies { name = "Soggy Flip-Flop",   price = 0,  weight = 5f,  minKg = 0.1f,  maxKg = 0.2f,  junk = true },
        };

        /// <summary>
        /// The Tarn weights total 93.1, so Golden Trout (2.5) comes up about 2.7% of the time.
        /// </summary>
        public static readonly FishSpecies[] Tarn = new FishSpecies[]
        {
            new FishSpecies { name = "Carp",             price = 5,  weight = 30f, minKg = 0.5f, maxKg = 3f },
            new FishSpecies { name = "Rainbow Trout",    price = 9,  weight = 28f, minKg = 0.3f, maxKg = 1.5f },
            new FishSpecies { name = "Largemouth Bass",  price = 14, weight = 18f, minKg = 0.8f, maxKg = 4f },
            new FishSpecies { name = "Golden Trout",     price = 55, weight = 2.5f, minKg = 0.5f, maxKg = 1.4f },
            new FishSpecies { name = "Lost Wedding Ring", price = 80, weight = 0.6f, minKg = 0.01f, maxKg = 0.01f },
            new FishSpecies { name = "Tin Can",          price = 0,  weight = 8f,  minKg = 0.1f, maxKg = 0.2f, junk = true },
            new FishSpecies { name = "Wet Sock",         price = 0,  weight = 6f,  minKg = 0.1f, maxKg = 0.15f, junk = true },
        };
    }
}
