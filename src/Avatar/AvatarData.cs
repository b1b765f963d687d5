/*
 * Plain data types for avatar looks: style enums for hair, glasses, headwear, neck and outfit
 * pattern, a CosmeticItem entry tagged with a CosmeticSlot, and an AvatarPreset bundling colors
 * and styles. Several enums add alias members that reuse an earlier member's value instead of a
 * new one.
 */
using UnityEngine;

namespace ValviRo.Avatar
{
    public enum HairStyle
    {
        Bald, Buzz, Short, Long, Bun, Afro, Ponytail, Dreads, Mohawk, Bob, Default,
        /// <summary>
        /// Aliases share the underlying value, so LongWavy == Long and Crop == Short, and
        /// converting the value to a string may yield either name.
        /// </summary>
        LongWavy = Long, Crop = Short
    }

    public enum GlassesStyle
    {
        None, Shades, Round, Aviator, Heart, Pixel, ThreeD, Star, Default,
        HeartShades = Heart, PixelShutter = Pixel, Cinema = ThreeD, StarShades = Star, DarkShades = Shades
    }

    public enum HeadwearStyle
    {
        None, Beanie, Cap, Bucket, Cowboy, Sombrero, TopHat, Crown, Wizard, Headband, Headphones,
        LeafCrown, Tam, Default, Leaf = LeafCrown
    }

    public enum NeckStyle
    {
        None, Chain, Bandana, Scarf, Lei, Bowtie, Pendant, GoldChain = Chain
    }

    public enum CosmeticSlot
    {
        Outfit,
        Hair,
        Hat,
        Glasses,
        Neck
    }

    public struct CosmeticItem
    {
        public string id;
        public string name;
        public CosmeticSlot slot;
        public int price;
        public string blurb;
        public Color a, b, c, d;
        public int style;
        public int flags;
        /// <summary>
        /// Bit flags for the flags field: combine with |, test with (flags &amp; Hood) != 0; for
        /// example LongSleeves | Shorts gives 3.
        /// </summary>
        public const int LongSleeves = 1;
        public const int Shorts = 2;
        public const int Hood = 4;
        public const int BottomPattern = 8;
    }

    public enum OutfitPattern
    {
        /// <summary>
        /// Default aliases Solid, value 0, so an unset field reads as Solid.
        /// </summary>
        Solid, Stripes, TieDye, Hawaiian, Camo, Plaid, Galaxy, Gradient, Checker, Plain, Default = Solid
    }

    public enum HandPose
    {
        Relaxed,
        HoldJoint,
        Pinch,
        Grip,
        Flat,
        OpenSmall
    }

    public struct AvatarPreset
    {
        public string name;
        public Color skin, top, bottom, accent, shoes, hairColor;
        public HairStyle hair;
        public HeadwearStyle headwear;
        public bool shades;
        public bool longSleeves, shorts, hood;
    }
}
