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

        /// <summary>Weather kinds as SleepClock.ServerSetWeather takes them: 0 clear, 1 overcast, 2 rain.</summary>
        public const int Clear = 0;
        public const int Raining = 2;
    }
}
