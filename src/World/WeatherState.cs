using UnityEngine;

namespace ValviRo.World
{
    // Shared weather intensity values.
    public static class WeatherState
    {
        /// <summary>
        /// Static fields hold one set of values for every reader in the process, and each starts at
        /// zero.
        /// </summary>
        public static float Overcast;
        public static float Rain;
        public static float Flash;
    }
}
