// Stand-in for Unity's ColorUtility (part of the UnityEngine stand-in, see README).

namespace UnityEngine
{
    /// <summary>Colour to and from HTML hex strings.</summary>
    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, without '#'.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
