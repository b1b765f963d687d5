/*
 * A fixed, in-memory catalog of shop gear, built once into the All array through the G and H
 * helpers and then only read. Every lookup scans All from the start and compares ids with string
 * equality, so the order of entries decides what Get falls back to and the order in which the sale
 * lists come out. The six default ids are kept apart from the sale lists by IsDefault, and
 * DefaultFor maps each slot to one of them. Nothing here holds per-player state; ownership and
 * equipping happen elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Economy
{
    /// <summary>
    /// Every piece of gear the shop sells, grouped by slot. Each slot starts with a free default item.
    /// What "value" means depends on the slot: grams a joint for papers, rolling speed for mats,
    /// weed saved for trays, burn slowdown for lighters, hit size for bongs.
    /// </summary>
    public static class GearDatabase
    {
        /// <summary>
        /// Each default id is also an entry in All with price 0; if one of these strings stopped
        /// matching an entry, Get would return the first catalog item for it instead.
        /// </summary>
        public const string DefaultGrinder = "grinder_tin";
        public const string DefaultPapers = "papers_classic";
        public const string DefaultMat = "mat_none";
        public const string DefaultPiece = "piece_none";
        public const string DefaultTray = "tray_none";
        public const string DefaultLighter = "lighter_bic";

        /// <summary>
        /// A flat shop fee held here as a constant; no code in this class reads it.
        /// </summary>
        public const int DeliveryFee = 5;

        /// <summary>
        /// Tray style codes for the style argument of G; 0 is also G's default, so a tray given no
        /// style is TrayPlain.
        /// </summary>
        public const int TrayPlain = 0;
        public const int TrayMarble = 1;
        public const int TrayWood = 2;
        public const int TrayStripes = 3;
        public const int TrayGalaxy = 4;
        public const int TrayMetal = 5;
        public const int TrayChecker = 6;

        /// <summary>
        /// Grinder style codes share the same int style field as trays and lighters, so the same
        /// number means different shapes depending on the item's slot.
        /// </summary>
        public const int GrinderRound = 0;
        public const int GrinderHex = 1;
        public const int GrinderChunky = 2;

        /// <summary>
        /// Lighter style codes; lighter entries with no style argument get 0, LighterPlastic.
        /// </summary>
        public const int LighterPlastic = 0;
        public const int LighterZippo = 1;
        public const int LighterTorch = 2;

        /// <summary>
        /// Unpacks a 24-bit 0xRRGGBB integer into a Color, one byte per channel divided by 255,
        /// with alpha left at 1; for example 16711680 is 0xFF0000 and gives (1, 0, 0).
        /// </summary>
        private static Color H(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>
        /// Builds one catalog entry. When no second colour is given it uses the main colour times
        /// 0.6, which darkens it and also scales alpha to 0.6, because Unity multiplies all four
        /// channels. Style defaults to 0 and glow to false.
        /// </summary>
        private static GearItem G(string id, string name, GearSlot slot, int price, float value, Color color, string blurb, int style = 0, Color? color2 = null, bool glow = false)
            => new GearItem { id = id, name = name, slot = slot, price = price, value = value, color = color, color2 = color2 ?? color * 0.6f, style = style, glow = glow, blurb = blurb };

        /// <summary>
        /// Linear scan over the whole table; a null or unknown id gives false.
        /// </summary>
        public static bool Exists(string id)
        {
            for (int i = 0; i < All.Length; i++) if (All[i].id == id) return true;
            return false;
        }

        /// <summary>
        /// Unknown ids do not throw. They return All[0], the tin grinder, whatever slot the caller
        /// expected, so callers that care about the slot should check Exists first.
        /// </summary>
        public static GearItem Get(string id)
        {
            for (int i = 0; i < All.Length; i++) if (All[i].id == id) return All[i];
            return All[0];
        }

        /// <summary>
        /// Any slot not listed here, including Mat, falls through to the bare-tray mat id.
        /// </summary>
        public static string DefaultFor(GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Grinder: return DefaultGrinder;
                case GearSlot.Papers:  return DefaultPapers;
                case GearSlot.Piece:   return DefaultPiece;
                case GearSlot.Tray:    return DefaultTray;
                case GearSlot.Lighter: return DefaultLighter;
                default:               return DefaultMat;
            }
        }

        /// <summary>
        /// Only matches the id against the six default constants and never checks the slot, so it
        /// holds for a default id whatever slot it is asked about.
        /// </summary>
        public static bool IsDefault(string id)
            => id == DefaultGrinder || id == DefaultPapers || id == DefaultMat || id == DefaultPiece || id == DefaultTray || id == DefaultLighter;

        /// <summary>
        /// Returns a new list on each call, in table order and across all slots. The prices in the
        /// result are not sorted; for example the 90-priced Diner Tray comes after the 150-priced
        /// Rasta Tray.
        /// </summary>
        public static List<GearItem> ForSale()
        {
            var list = new List<GearItem>();
            // Only the free default items are filtered out, so every other entry counts as for
            // sale.
            for (int i = 0; i < All.Length; i++) if (!IsDefault(All[i].id)) list.Add(All[i]);
            return list;
        }

        /// <summary>
        /// The same filter as the overload above, restricted to one slot; a slot with only its
        /// default item gives an empty list.
        /// </summary>
        public static List<GearItem> ForSale(GearSlot slot)
        {
            var list = new List<GearItem>();
            for (int i = 0; i < All.Length; i++)
                if (All[i].slot == slot && !IsDefault(All[i].id)) list.Add(All[i]);
            return list;
        }

        /// <summary>
        /// Lighter and any slot not listed here both get "Lighters"; the Piece slot is shown to
        /// players as "Bongs".
        /// </summary>
        public static string SlotLabel(GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Grinder: return "Grinders";
                case GearSlot.Papers:  return "Papers";
                case GearSlot.Mat:     return "Rolling mats";
                case GearSlot.Piece:   return "Bongs";
                case GearSlot.Tray:    return "Trays";
                default:               return "Lighters";
            }
        }

        /// <summary>
        /// The first entry must stay the tin grinder, since Get returns All[0] for unknown ids.
        /// Each slot's group sits together here, and ForSale keeps this order. Value scales differ
        /// by slot: papers are grams per joint (lower uses less), mats and lighters are multipliers
        /// where 1 is the baseline, trays are a fraction saved, and pieces have 0 for none.
        /// </summary>
        public static readonly GearItem[] All = new[]
        {
            G("grinder_tin",    "Tin Grinder",         GearSlot.Grinder, 0,   0.14f, new Color(0.58f, 0.6f, 0.65f),  "Dented, dependable. Seven twists."),
            G("grinder_wood",   "Wooden Grinder",      GearSlot.Grinder, 45,  0.19f, new Color(0.58f, 0.38f, 0.2f),  "Hand-turned, smooth. Five twists."),
            G("grinder_steel",  "Steel Hex Grinder",   GearSlot.Grinder, 70,  0.22f, H(12041412),                    "Six-sided, brushed steel. Five twists.", GrinderHex),
            G("grinder_rasta",  "Rasta Hex Grinder",   GearSlot.Grinder, 95,  0.24f, H(4173642),                     "Green, gold and grippy. Four twists.",   GrinderHex,    H(15254595)),
            G("grinder_brass",  "Brass Grinder",       GearSlot.Grinder, 110, 0.26f, new Color(0.86f, 0.66f, 0.24f), "Heavy and sharp. Four twists.",         GrinderChunky),
            G("grinder_neon",   "Neon Grinder",        GearSlot.Grinder, 180, 0.34f, new Color(0.72f, 0.3f, 0.95f),  "Glows a little. Three twists.",         GrinderRound,  H(3862783),  true),
            G("grinder_frost",  "Frost Grinder",       GearSlot.Grinder, 210, 0.36f, H(10475775),                    "Icy blue, glows softly. Three twists.",  GrinderHex,    H(15267583), true),
            G("grinder_gold",   "Gold-Plated Grinder", GearSlot.Grinder, 320, 0.42f, H(15778378),                    "Ridiculously fancy. Two twists.",       GrinderChunky, H(16770970)),

            G("papers_classic", "Classic Papers",      GearSlot.Papers, 0,  1f,    new Color(0.96f, 0.94f, 0.86f), "One gram a joint."),
            G("papers_hemp",    "Hemp Papers",         GearSlot.Papers, 12, 0.85f, new Color(0.86f, 0.75f, 0.55f), "Thin and natural. 0.85 g a joint."),
            G("papers_blue",    "Blue Ocean Papers",   GearSlot.Papers, 18, 0.85f, H(9356784),                     "Cool blue tint. 0.85 g a joint."),
            G("papers_rainbow", "Rainbow Papers",      GearSlot.Papers, 25, 0.8f,  new Color(0.98f, 0.6f, 0.78f),  "Pink and fun. 0.8 g a joint."),
            G("papers_black",   "Midnight Papers",     GearSlot.Papers, 40, 0.75f, H(2763315),                     "Slow-burning black. 0.75 g a joint."),
            G("papers_gold",    "Gold Leaf Papers",    GearSlot.Papers, 60, 0.6f,  new Color(0.98f, 0.84f, 0.42f), "Fancy. 0.6 g a joint."),
            G("papers_galaxy",  "Galaxy Papers",       GearSlot.Papers, 95, 0.5f,  H(9064416),                     "Sparkly purple. Half a gram a joint."),

            G("mat_none",       "Bare Tray",           GearSlot.Mat, 0,   1f,    new Color(0.5f, 0.4f, 0.3f),   "Just you and the tray."),
            G("mat_felt",       "Felt Rolling Mat",    GearSlot.Mat, 20,  1.15f, H(5995102),                    "Grippy. Rolls 15% faster."),
            G("mat_bamboo",     "Bamboo Rolling Mat",  GearSlot.Mat, 30,  1.35f, new Color(0.78f, 0.68f, 0.36f), "Rolls 35% faster."),
            G("mat_silk",       "Silk Rolling Mat",    GearSlot.Mat, 75,  1.7f,  new Color(0.62f, 0.22f, 0.5f), "Rolls 70% faster."),
            G("mat_carbon",     "Carbon Rolling Mat",  GearSlot.Mat, 120, 2f,    H(2303790),                    "Race-spec. Rolls twice as fast."),

            G("tray_none",      "Standard Tray",       GearSlot.Tray, 0,   0f,    H(9136970),  "The board it came with."),
            G("tray_oak",       "Oak Tray",            GearSlot.Tray, 35,  0.03f, H(13081182), "Warm oak. Saves 3% of your weed.",   TrayWood,    H(9133620)),
            G("tray_slate",     "Slate Tray",          GearSlot.Tray, 70,  0.06f, H(3948872),  "Dark and smooth. Saves 6%."),
            G("tray_marble",    "Marble Tray",         GearSlot.Tray, 120, 0.08f, H(15592944), "Cool white marble. Saves 8%.",       TrayMarble,  H(9080736)),
            G("tray_rasta",     "Rasta Tray",          GearSlot.Tray, 150, 0.1f,  H(14234924), "Red, gold and green. Saves 10%.",    TrayStripes, H(3055176)),
            G("tray_checker",   "Diner Tray",          GearSlot.Tray, 90,  0.07f, H(2039588),  "Black and white checks. Saves 7%.",  TrayChecker, H(15921906)),
            G("tray_gold",      "Gold Tray",           GearSlot.Tray, 260, 0.12f, H(15118906), "Solid gold-look. Saves 12%.",        TrayMetal),
            G("tray_galaxy",    "Galaxy Tray",         GearSlot.Tray, 350, 0.15f, H(2759531),  "Deep space, glows. Saves 15%.",      TrayGalaxy,  H(12602329), true),

            G("lighter_bic",    "Plastic Lighter",     GearSlot.Lighter, 0,   1f,    H(14698554), "It lights. Mostly."),
            G("lighter_green",  "Green Bic",           GearSlot.Lighter, 8,   1.05f, H(4173642),  "A good luck charm."),
            G("lighter_zippo",  "Steel Flip Lighter",  GearSlot.Lighter, 55,  1.2f,  H(13225427), "Clink. Joints burn 20% slower.",              LighterZippo),
            G("lighter_rasta",  "Rasta Flip Lighter",  GearSlot.Lighter, 80,  1.25f, H(3055176),  "Joints burn 25% slower.",                     LighterZippo, H(15254595)),
            G("lighter_gold",   "Gold Flip Lighter",   GearSlot.Lighter, 140, 1.4f,  H(15118906), "Joints burn 40% slower.",                     LighterZippo),
            G("lighter_torch",  "Blue Torch",          GearSlot.Lighter, 220, 1.6f,  H(5018600),  "Roaring blue flame. Joints burn 60% slower.", LighterTorch, H(8373503), true),

            G("piece_none",     "No bong",             GearSlot.Piece, 0,   0f,   new Color(0.4f, 0.4f, 0.4f),   "You are rolling joints only."),
            G("bong_glass",     "Glass Bong",          GearSlot.Piece, 90,  1.5f, new Color(0.45f, 0.85f, 0.9f), "Big smooth rips. [B] to hit it."),
            G("bong_amber",     "Amber Bong",          GearSlot.Piece, 130, 1.7f, H(15245882),                   "Warm amber glass."),
            G("bong_rasta",     "Rasta Bong",          GearSlot.Piece, 150, 1.9f, new Color(0.35f, 0.85f, 0.35f), "Tall, green, and legendary."),
            G("bong_ice",       "Ice Bong",            GearSlot.Piece, 240, 2.4f, new Color(0.65f, 0.8f, 1f),    "Freezing cold, huge hits."),
            G("bong_galaxy",    "Galaxy Bong",         GearSlot.Piece, 400, 2.8f, H(10705640),                   "Purple haze in a tube. Enormous hits."),
        };
    }
}
