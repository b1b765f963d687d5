/*
 * Shop data types: each GearItem fills one GearSlot with a price, a value, colors and a style
 * index; JobMode names two job modes.
 */
using UnityEngine;

namespace ValviRo.Economy
{
    public enum JobMode { Hold, Timing }

    public enum GearSlot { Grinder, Papers, Mat, Piece, Tray, Lighter }

    public struct GearItem
    {
        public string id;
        public string name;
        public GearSlot slot;
        public int price;
        public float value;
        public Color color, color2;
        public int style;
        public bool glow;
        public string blurb;
    }
}
