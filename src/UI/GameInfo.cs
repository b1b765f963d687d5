using UnityEngine;

namespace ValviRo.UI
{
    /// <summary>
    /// Single source of truth for the in-game title shown on the in-world title screen and
    /// the main menu. <see cref="Stage"/> drives the small superscript pill beside the name.
    /// Clear it once we exit Early Access; reskin via <see cref="StageColor"/> if you want
    /// a different look for other labels (alpha, beta, demo...).
    /// </summary>
    public static class GameInfo
    {
        /// <summary>
        /// Used by VersionTag, so the title shown on screen and the version tag always match.
        /// </summary>
        public const string DisplayName = "The Higher Isle";

        /// <summary>Set to null / "" once we leave Early Access.</summary>
        public const string Stage = "Early Access";

        /// <summary>Color of the stage pill. Orange reads as a soft warning.</summary>
        public static readonly Color StageColor = new Color(1f, 0.62f, 0.25f, 1f);

        /// <summary>e.g. "The Higher Isle v0.3.0  -  Early Access". Used in the small grey version tag.</summary>
        public static string VersionTag
        {
            get
            {
                // With the stage set and version 1.0 this gives "The Higher Isle v1.0  -  Early
                // Access". An empty or null stage drops the suffix.
                if (!string.IsNullOrEmpty(Stage)) return DisplayName + " v" + Application.version + "  -  " + Stage;
                return DisplayName + " v" + Application.version;
            }
        }
    }
}
