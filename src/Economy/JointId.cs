/*
 * Builds and parses the string ids used for rolled joints, which hold one or two strain ids and an
 * optional fraction of paper left. Make and WithLeft produce ids. Blend strips the fraction and
 * Strains splits the blend. Left, IsMix, Valid and Label read the parts back.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace ValviRo.Economy
{
    /// <summary>
    /// A joint's identity once strains can be mixed: either a single strain id
    /// ("indica") or two joined as "a+b" (sorted alphabetically, so the same
    /// combo always means the same thing). Optionally "@0.85" on the end means
    /// 85 percent of the rolled paper is still there (leftover stub joints).
    /// </summary>
    public static class JointId
    {
        public const char MixSeparator = '+';
        public const char LeftSeparator = '@';

        public static string Make(string strainA, string strainB = null)
        {
            if (string.IsNullOrEmpty(strainB) || strainB == strainA)
            {
                return strainA;
            }

            // Ordinal order makes the result independent of argument order, e.g. Make("sativa",
            // "indica") and Make("indica", "sativa") both give "indica+sativa".
            return string.CompareOrdinal(strainA, strainB) <= 0 ? $"{strainA}{MixSeparator}{strainB}" : $"{strainB}{MixSeparator}{strainA}";
        }

        public static string WithLeft(string blend, float left)
        {
            // Any existing suffix is stripped first, so repeated calls never stack two.
            blend = Blend(blend);
            // Near-full values drop the suffix, so 0.99 and 1 both give the plain blend.
            if (left >= 0.985f) return blend;
            return $"{blend}{LeftSeparator}{Mathf.Clamp(left, 0.05f, 0.98f).ToString("0.00", CultureInfo.InvariantCulture)}";
        }

        public static string Blend(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int at = id.IndexOf(LeftSeparator);
            return at < 0 ? id : id.Substring(0, at);
        }

        /// <summary>How much of the original paper is left, 1 = full.</summary>
        public static float Left(string id)
        {
            if (string.IsNullOrEmpty(id)) return 1f;
            int at = id.IndexOf(LeftSeparator);
            if (at < 0) return 1f;
            // An unparseable suffix counts as full; parsed values are clamped to 0.05–1.
            return float.TryParse(id.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? Mathf.Clamp(v, 0.05f, 1f)
                : 1f;
        }

        public static bool IsMix(string id)
        {
            return !string.IsNullOrEmpty(id) && Blend(id).IndexOf(MixSeparator) >= 0;
        }

        public static void Strains(string id, out string a, out string b)
        {
            string blend = Blend(id);
            // Splits at the first separator; a single-strain id returns b as null.
            int at = blend.IndexOf(MixSeparator);
            if (at < 0)
            {
                a = blend;
                b = null;
            }
            else
            {
                a = blend.Substring(0, at);
                b = blend.Substring(at + 1);
            }
        }

        public static bool Valid(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Strains(id, out string a, out string b);
            // The second strain is only looked up when present.
            return StrainDatabase.Exists(a) && (b == null || StrainDatabase.Exists(b));
        }

        public static string Label(string id, bool withLeft = true)
        {
            Strains(id, out string a, out string b);
            string blend = b == null ? a : $"{a} + {b}";
            if (!withLeft) return blend;
            float left = Left(id);
            if (left >= 0.985f) return blend;
            // E.g. 0.8 reads "most of it left", 0.5 "half left", and 0.3 "a little left".
            string note = left > 0.7f ? "most of it left" : left > 0.4f ? "half left" : "a little left";
            return $"{blend} ({note})";
        }
    }
}
