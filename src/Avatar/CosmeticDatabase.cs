/*
 * Holds the fixed list of shop items built once at type initialisation, with lookup helpers and
 * the step that merges chosen item ids onto a preset. Build fills All with one entry per item, in
 * slot order. Each entry keeps its colours in a..d and its style as an int that Apply casts back
 * to the slot's enum. Apply turns a preset into an AvatarLook, then lets each selected id replace
 * that slot's fields. Get and Exists scan All linearly by id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.Avatar
{
    // The shop catalogue. Each entry is everything needed to draw the item on any
    // avatar plus what it costs.
    public static class CosmeticDatabase
    {
        public const string DefaultOutfit = "outfit_default";
        public const string DefaultHair = "hair_default";
        public const string DefaultHat = "hat_default";
        public const string DefaultGlasses = "glasses_default";
        public const string DefaultNeck = "neck_default";

        private static Color H(int rgb)
        {
            // Unpacks a 0xRRGGBB integer into a Color; the three-argument constructor sets alpha
            // to 1.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        // Building an outfit item: top colour, style, optional second
        // colour / accents for multi-tone designs, plus shape flags.
        private static CosmeticItem Item(string id, string name, CosmeticSlot slot, int price, string blurb,
            Color a, int style = 0, Color? b = null, Color? c = null, Color? d = null, int flags = 0)
        {
            // Unset b, c and d fall back to a, so single-colour items still carry valid values in
            // every colour field.
            return new CosmeticItem
            {
                id = id, name = name, slot = slot, price = price, blurb = blurb, a = a,
                b = b ?? a, c = c ?? a, d = d ?? a, style = style, flags = flags,
            };
        }

        private static CosmeticItem[] Build()
        {
            var list = new List<CosmeticItem>();

            // Outfits (top + bottom combos).
            list.Add(Item(DefaultOutfit, "Your own clothes", CosmeticSlot.Outfit, 0, "What you arrived in.", Color.white, (int)OutfitPattern.Default));
            // For outfits, Apply reads a as the top, b as the second top colour, c as the bottom
            // and d as the shoes. The final argument is the flag bitmask, which Apply tests
            // against CosmeticItem's LongSleeves, Shorts, Hood and BottomPattern bits.
            list.Add(Item("outfit_tiedye", "Tie-Dye Tee", CosmeticSlot.Outfit, 40, "Swirly, groovy, short sleeves.", H(0xE0409A), (int)OutfitPattern.TieDye, H(0x3AA0F0), H(0x2E4A78), H(0xF2F2F2), 2));
            list.Add(Item("outfit_hawaiian", "Hawaiian Shirt", CosmeticSlot.Outfit, 55, "Vacation mode, permanently.", H(0x1E88A8), (int)OutfitPattern.Hawaiian, H(0xF25F5C), H(0xD8C79A), H(0x8B5A2B), 2));
            list.Add(Item("outfit_rasta", "Rasta Hoodie", CosmeticSlot.Outfit, 80, "Red, gold and green, one love.", H(0xD9352C), (int)OutfitPattern.Stripes, H(0x2E9E48), H(0x2B2B2B), H(0x222222), 5));
            list.Add(Item("outfit_camo", "Camo Set", CosmeticSlot.Outfit, 70, "Blends in with the bushes.", H(0x6B7A3A), (int)OutfitPattern.Camo, H(0x3B4A22), H(0x6B7A3A), H(0x2B2B2B), 9));
            list.Add(Item("outfit_flannel", "Cozy Flannel", CosmeticSlot.Outfit, 45, "Warm, soft and a bit lumberjack.", H(0xB33A3A), (int)OutfitPattern.Plaid, H(0x22252B), H(0x3D5A80), H(0x6B4E3D), 1));
            list.Add(Item("outfit_cloud", "Cloud Hoodie", CosmeticSlot.Outfit, 60, "Soft white hoodie + grey joggers.", H(0xF3F3F1), (int)OutfitPattern.Plain, H(0xF3F3F1), H(0x8C919B), H(0xFFFFFF), 5));
            list.Add(Item("outfit_sunset", "Sunset Fit", CosmeticSlot.Outfit, 90, "Orange to pink, like the sky at 7pm.", H(0xFF8A3D), (int)OutfitPattern.Gradient, H(0xE0407A), H(0x2A2438), H(0xF5EBDD), 0));
            list.Add(Item("outfit_checker", "Skater Checkers", CosmeticSlot.Outfit, 65, "Black and white, kickflip optional.", H(0x1B1B1F), (int)OutfitPattern.Checker, H(0xF2F2F2), H(0x222630), H(0xDD3B3B), 2));
            list.Add(Item("outfit_suit", "Fancy Suit", CosmeticSlot.Outfit, 150, "For business you do not do.", H(0x23262E), (int)OutfitPattern.Plain, H(0x23262E), H(0x23262E), H(0x0F0F12), 1));
            list.Add(Item("outfit_galaxy", "Galaxy Fit", CosmeticSlot.Outfit, 220, "Stars all the way down.", H(0x2A1B6B), (int)OutfitPattern.Galaxy, H(0xC04BD9), H(0x2A1B6B), H(0xEDEDED), 9));
            list.Add(Item("outfit_gold", "Gold Tracksuit", CosmeticSlot.Outfit, 320, "Very shiny. Very confident.", H(0xE0B23A), (int)OutfitPattern.Plain, H(0xE0B23A), H(0xE0B23A), H(0xFFFFFF), 5));

            // Hairstyles.
            list.Add(Item(DefaultHair, "Your own hair", CosmeticSlot.Hair, 0, "Free.", Color.white, (int)HairStyle.Default));
            list.Add(Item("hair_bald", "Bald & Beautiful", CosmeticSlot.Hair, 0, "Free.", H(0x3A2A20), (int)HairStyle.Bald));
            list.Add(Item("hair_pink_bob", "Pink Bob", CosmeticSlot.Hair, 30, "Jaw-length and bubblegum.", H(0xF06AA8), (int)HairStyle.Bob));
            list.Add(Item("hair_blue_mohawk", "Blue Mohawk", CosmeticSlot.Hair, 40, "Loud and proud.", H(0x2F7BE0), (int)HairStyle.Mohawk));
            list.Add(Item("hair_green_dreads", "Green Dreads", CosmeticSlot.Hair, 55, "Long, loose and leafy.", H(0x3FAF4A), (int)HairStyle.Dreads));
            list.Add(Item("hair_blonde_ponytail", "Blonde Ponytail", CosmeticSlot.Hair, 35, "Sun-bleached from the beach.", H(0xE8C468), (int)HairStyle.Ponytail));
            list.Add(Item("hair_silver_buzz", "Silver Buzz", CosmeticSlot.Hair, 25, "Clean and cool.", H(0xB9BEC7), (int)HairStyle.Short));
            list.Add(Item("hair_ginger_long", "Ginger Waves", CosmeticSlot.Hair, 45, "Long and flowing.", H(0xC5581F), (int)HairStyle.LongWavy));
            list.Add(Item("hair_purple_afro", "Purple Afro", CosmeticSlot.Hair, 50, "Big, round and glorious.", H(0x8E4FD1), (int)HairStyle.Afro));
            list.Add(Item("hair_black_bun", "Black Top Bun", CosmeticSlot.Hair, 30, "Tidy and tall.", H(0x141212), (int)HairStyle.Bun));
            list.Add(Item("hair_brown_short", "Brown Crop", CosmeticSlot.Hair, 20, "A neat, easy crop.", H(0x5B3A22), (int)HairStyle.Crop));

            // Hats.
            list.Add(Item(DefaultHat, "Your own headwear", CosmeticSlot.Hat, 0, "Free.", Color.white, (int)HeadwearStyle.Default));
            list.Add(Item("hat_none", "Bare head", CosmeticSlot.Hat, 0, "Free.", Color.white, (int)HeadwearStyle.None));
            list.Add(Item("hat_bucket", "Bucket Hat", CosmeticSlot.Hat, 25, "Festival essential.", H(0xE6C86A), (int)HeadwearStyle.Bucket));
            list.Add(Item("hat_cap_red", "Red Cap", CosmeticSlot.Hat, 20, "Classic baseball cap.", H(0xD93B3B), (int)HeadwearStyle.Cap));
            list.Add(Item("hat_beanie_rasta", "Rasta Beanie", CosmeticSlot.Hat, 30, "Slouchy and warm.", H(0x2E9E48), (int)HeadwearStyle.Beanie));
            list.Add(Item("hat_cowboy", "Cowboy Hat", CosmeticSlot.Hat, 50, "Howdy, stranger.", H(0x8B5A2B), (int)HeadwearStyle.Cowboy));
            list.Add(Item("hat_sombrero", "Sombrero", CosmeticSlot.Hat, 60, "Enormous. Legendary.", H(0xE8C468), (int)HeadwearStyle.Sombrero));
            list.Add(Item("hat_tophat", "Top Hat", CosmeticSlot.Hat, 80, "Dapper as anything.", H(0x1B1B1F), (int)HeadwearStyle.TopHat));
            list.Add(Item("hat_wizard", "Wizard Hat", CosmeticSlot.Hat, 120, "You are a wizard, Harry Potter.", H(0x4B2E8F), (int)HeadwearStyle.Wizard));
            list.Add(Item("hat_headband", "Headband", CosmeticSlot.Hat, 15, "Tie-dye sweatband.", H(0xE0409A), (int)HeadwearStyle.Headband));
            list.Add(Item("hat_headphones", "Big Headphones", CosmeticSlot.Hat, 70, "Always got a beat on.", H(0x2B2B33), (int)HeadwearStyle.Headphones));
            list.Add(Item("hat_leaf", "Leaf Crown", CosmeticSlot.Hat, 45, "Nature's own crown.", H(0x39A845), (int)HeadwearStyle.Leaf));
            list.Add(Item("hat_crown", "Golden Crown", CosmeticSlot.Hat, 250, "Long live the island king.", H(0xE9C13A), (int)HeadwearStyle.Crown));

            // Glasses.
            list.Add(Item(DefaultGlasses, "Your own eyewear", CosmeticSlot.Glasses, 0, "Free.", Color.white, (int)GlassesStyle.Default));
            list.Add(Item("glasses_none", "No glasses", CosmeticSlot.Glasses, 0, "Free.", Color.white, (int)GlassesStyle.None));
            list.Add(Item("glasses_round", "Round Specs", CosmeticSlot.Glasses, 20, "Thin gold rims.", H(0xD9B24A), (int)GlassesStyle.Round));
            list.Add(Item("glasses_aviator", "Aviators", CosmeticSlot.Glasses, 35, "Top-gun cool.", H(0x8A6A2A), (int)GlassesStyle.Aviator));
            list.Add(Item("glasses_heart", "Heart Shades", CosmeticSlot.Glasses, 30, "Love is in the air.", H(0xE0407A), (int)GlassesStyle.HeartShades));
            list.Add(Item("glasses_pixel", "Pixel Shades", CosmeticSlot.Glasses, 45, "Deal with it.", H(0x111114), (int)GlassesStyle.PixelShutter));
            list.Add(Item("glasses_3d", "3D Glasses", CosmeticSlot.Glasses, 25, "Red and cyan.", H(0x222222), (int)GlassesStyle.Cinema));
            list.Add(Item("glasses_star", "Star Shades", CosmeticSlot.Glasses, 40, "Party time.", H(0xF2C23A), (int)GlassesStyle.StarShades));
            list.Add(Item("glasses_dark", "Dark Shades", CosmeticSlot.Glasses, 15, "The classic.", H(0x0A0A0C), (int)GlassesStyle.DarkShades));

            // Neckwear.
            list.Add(Item(DefaultNeck, "Nothing", CosmeticSlot.Neck, 0, "Free.", Color.white, (int)NeckStyle.None));
            list.Add(Item("neck_chain", "Gold Chain", CosmeticSlot.Neck, 60, "A little bling.", H(0xE9C13A), (int)NeckStyle.GoldChain));
            list.Add(Item("neck_bandana", "Red Bandana", CosmeticSlot.Neck, 25, "Wild west style.", H(0xC93030), (int)NeckStyle.Bandana));
            list.Add(Item("neck_scarf", "Cosy Scarf", CosmeticSlot.Neck, 30, "Soft and stripy.", H(0x3D8FD9), (int)NeckStyle.Scarf));
            list.Add(Item("neck_lei", "Flower Lei", CosmeticSlot.Neck, 35, "Aloha!", H(0xF06AA8), (int)NeckStyle.Lei));
            list.Add(Item("neck_bowtie", "Bow Tie", CosmeticSlot.Neck, 20, "Bow ties are cool.", H(0xB02F45), (int)NeckStyle.Bowtie));
            list.Add(Item("neck_pendant", "Leaf Pendant", CosmeticSlot.Neck, 45, "A green leaf on a cord.", H(0x39A845), (int)NeckStyle.Pendant));

            return list.ToArray();
        }

        /// <summary>
        /// Static initialisation fills All once, before any member of the class is first used.
        /// </summary>
        public static readonly CosmeticItem[] All = Build();

        public static bool Exists(string id)
        {
            foreach (var it in All) if (it.id == id) return true;
            return false;
        }

        /// <summary>
        /// Returns the first match. An unknown id yields All[0], the default outfit, whatever slot
        /// the caller wanted, so use Exists first when that matters.
        /// </summary>
        public static CosmeticItem Get(string id)
        {
            foreach (var it in All) if (it.id == id) return it;
            return All[0];
        }

        public static string DefaultFor(CosmeticSlot slot)
        {
            // Outfit, and any slot value not listed, maps to the default outfit.
            switch (slot)
            {
                case CosmeticSlot.Hair: return DefaultHair;
                case CosmeticSlot.Hat: return DefaultHat;
                case CosmeticSlot.Glasses: return DefaultGlasses;
                case CosmeticSlot.Neck: return DefaultNeck;
                default: return DefaultOutfit;
            }
        }

        public const int DeliveryFee = 5;

        public static bool IsFree(string id)
        {
            // Checking Exists first matters because Get would otherwise return the default outfit,
            // whose price is 0, for an unknown id.
            return Exists(id) && Get(id).price == 0;
        }

        public static List<CosmeticItem> ForSale(CosmeticSlot slot)
        {
            var list = new List<CosmeticItem>();
            // Free items, including every slot default, are excluded, so the shop lists only
            // priced items in catalogue order.
            foreach (var it in All) if (it.slot == slot && it.price > 0) list.Add(it);
            return list;
        }

        public static string SlotLabel(CosmeticSlot slot)
        {
            switch (slot)
            {
                case CosmeticSlot.Hair: return "Hair";
                case CosmeticSlot.Hat: return "Hats";
                case CosmeticSlot.Glasses: return "Glasses";
                case CosmeticSlot.Neck: return "Neckwear";
                default: return "Outfits";
            }
        }

        // Layer the given cosmetic ids over a preset, returning a full AvatarLook.
        // Ids that are unknown or the slot default keep the preset's look, so the
        // body is always complete.
        public static AvatarLook Apply(AvatarPreset preset, string outfit, string hair, string hat,
            string glasses, string neck)
        {
            // Every field starts from the preset, so a slot with no valid override keeps the
            // preset's look.
            AvatarLook look = AvatarPresets.ToLook(preset);

            // The item's slot is not checked, so each argument must be an id from the matching
            // slot; otherwise another slot's style int is cast into this slot's enum.
            if (Exists(outfit) && outfit != DefaultOutfit)
            {
                CosmeticItem o = Get(outfit);
                look.top = o.a; look.top2 = o.b; look.bottom = o.c; look.shoes = o.d;
                look.topPattern = (OutfitPattern)o.style;
                look.longSleeves = (o.flags & CosmeticItem.LongSleeves) != 0;
                look.shorts = (o.flags & CosmeticItem.Shorts) != 0;
                look.hood = (o.flags & CosmeticItem.Hood) != 0;
                // Trousers reuse the top's pattern only when the BottomPattern bit is set;
                // otherwise they stay plain.
                look.bottomPattern = (o.flags & CosmeticItem.BottomPattern) != 0 ? look.topPattern : OutfitPattern.Default;
            }
            if (Exists(hair) && hair != DefaultHair)
            {
                CosmeticItem h = Get(hair);
                look.hair = (HairStyle)h.style;
                look.hairColor = h.a;
            }
            if (Exists(hat) && hat != DefaultHat)
            {
                CosmeticItem h = Get(hat);
                look.headwear = (HeadwearStyle)h.style;
                look.headwearColor = h.a;
            }
            if (Exists(glasses) && glasses != DefaultGlasses)
            {
                CosmeticItem g = Get(glasses);
                look.glasses = (GlassesStyle)g.style;
                look.glassesColor = g.a;
            }
            // Neck has no default test. Passing DefaultNeck applies its NeckStyle.None entry and
            // clears any neckwear from the preset, while an unknown id leaves the preset's
            // neckwear in place.
            if (Exists(neck))
            {
                CosmeticItem n = Get(neck);
                look.neck = (NeckStyle)n.style;
                look.neckColor = n.a;
            }
            return look;
        }
    }
}
