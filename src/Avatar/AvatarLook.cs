using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>Everything visible on the avatar, gathered in one value so it can be
    /// applied identically everywhere.</summary>
    public struct AvatarLook
    {
        /// <summary>
        /// A struct, so each copy holds its own values and changing one leaves the others alone.
        /// </summary>
        public Color skin;
        public Color hairColor;
        public HairStyle hair;
        public Color top;
        public Color top2;              // the second colour of whatever pattern the top wears
        public Color bottom;
        public Color shoes;
        public OutfitPattern topPattern;
        public OutfitPattern bottomPattern;
        /// <summary>
        /// When false, SleeveColor returns the skin colour.
        /// </summary>
        public bool longSleeves;        // the top's arms are in sleeves; off leaves them bare
        public bool shorts;             // the bottom is a pair of shorts, stopping at the knee
        public bool hood;               // the top's hood is worn up
        public HeadwearStyle headwear;
        public Color headwearColor;
        public GlassesStyle glasses;
        public Color glassesColor;
        public NeckStyle neck;
        public Color neckColor;

        /// <summary>What the arms are wearing: the sleeve where there is one, the skin where not.</summary>
        public Color SleeveColor => longSleeves ? top : skin;
    }
}
