/*
 * Defines a fixed set of avatar presets and a separate Dealer preset, each built from packed
 * 0xRRGGBB colour literals. Get chooses a preset by a wrapping index, and ToLook expands any
 * preset, including Dealer, into a full AvatarLook. Fields that a preset does not carry get fixed
 * defaults.
 */
using UnityEngine;

namespace ValviRo.Avatar
{
    /// <summary>
    /// Curated look presets, plus the Dealer's fixed look.
    /// </summary>
    public static class AvatarPresets
    {
        /// <summary>
        /// Unpacks a packed 24-bit RGB integer into a Unity Color by shifting out each byte and
        /// dividing by 255. For example, 0xFF8000 gives (1, about 0.502, 0); the three-argument
        /// constructor leaves alpha at 1.
        /// </summary>
        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so the extra add-and-modulo maps negative indexes
        /// into range. With six presets, -1 gives -1 % 6 = -1, then (-1 + 6) % 6 = 5, and 7 gives
        /// 1.
        /// </summary>
        public static AvatarPreset Get(int index) => All[((index % All.Length) + All.Length) % All.Length];

        /// <summary>
        /// Copies the preset's colours and flags directly. Headwear takes the accent colour, and
        /// top2 is the top colour with every component scaled by 0.7. Patterns, glasses colour and
        /// neck are fixed defaults that no preset can change.
        /// </summary>
        public static AvatarLook ToLook(AvatarPreset p) => new AvatarLook
        {
            skin = p.skin,
            hairColor = p.hairColor,
            hair = p.hair,
            top = p.top,
            top2 = p.top * 0.7f,
            bottom = p.bottom,
            shoes = p.shoes,
            topPattern = OutfitPattern.Solid,
            bottomPattern = OutfitPattern.Solid,
            longSleeves = p.longSleeves,
            shorts = p.shorts,
            hood = p.hood,
            headwear = p.headwear,
            headwearColor = p.accent,
            // Derived from p.shades.
            glasses = p.shades ? GlassesStyle.Shades : GlassesStyle.None,
            glassesColor = new Color(0.05f, 0.05f, 0.06f),
            neck = NeckStyle.None,
            neckColor = Color.white
        };

        /// <summary>Distinct colourways; picked by a wrapping index.</summary>
        public static readonly AvatarPreset[] All = new[]
        {
            new AvatarPreset { name = "Sage",   skin = Hex(0xF1C7A0), top = Hex(0x4E8B5A), bottom = Hex(0x3D5A80), accent = Hex(0xE9C46A), shoes = Hex(0xEDEDED), hairColor = Hex(0x5A3A22), hair = HairStyle.Short, headwear = HeadwearStyle.Beanie, longSleeves = true },
            new AvatarPreset { name = "Ruby",   skin = Hex(0x8D5524), top = Hex(0xC0392B), bottom = Hex(0x22262B), accent = Hex(0x1B1B1B), shoes = Hex(0x2A2A2A), hairColor = Hex(0x15110F), hair = HairStyle.Long },
            new AvatarPreset { name = "Sky",    skin = Hex(0xFFDBAC), top = Hex(0x4A90D9), bottom = Hex(0xB59B6B), accent = Hex(0x3B2F2F), shoes = Hex(0x6B4E3D), hairColor = Hex(0x7A4B2A), hair = HairStyle.Bun, longSleeves = true },
            new AvatarPreset { name = "Sunny",  skin = Hex(0xC68642), top = Hex(0xF4C430), bottom = Hex(0x2F4F6F), accent = Hex(0xD64545), shoes = Hex(0xFAFAFA), hairColor = Hex(0x1C1410), hair = HairStyle.Short, headwear = HeadwearStyle.Cap, shorts = true },
            new AvatarPreset { name = "Violet", skin = Hex(0xE8B48C), top = Hex(0x7B4FA6), bottom = Hex(0x2A2A35), accent = Hex(0x2B1B12), shoes = Hex(0x1E1E1E), hairColor = Hex(0x2B1B12), hair = HairStyle.Afro, longSleeves = true },
            new AvatarPreset { name = "Ash",     skin = Hex(0x6F4A34), top = Hex(0x8A8F98), bottom = Hex(0x333842), accent = Hex(0x000000), shoes = Hex(0x444444), hairColor = Hex(0x0E0C0B), hair = HairStyle.Buzz, shades = true, longSleeves = true, hood = true },
        };

        /// <summary>The Dealer's fixed look.</summary>
        public static readonly AvatarPreset Dealer = new AvatarPreset
        {
            name = "Dealer", skin = Hex(0xC68642), top = Hex(0x3A4150), bottom = Hex(0x2B2B33), accent = Hex(0xD9822B),
            shoes = Hex(0x1A1A1A), hairColor = Hex(0x1A130E), hair = HairStyle.Short, headwear = HeadwearStyle.Beanie, shades = true, longSleeves = true
        };
    }
}
