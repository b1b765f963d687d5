using Mirror;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// The networked half of the day clock: how far sleeping has moved the day on, and a weather
    /// override. The server spawns one when a game is hosted; every peer reads the synced values.
    /// </summary>
    public class SleepClock : NetworkBehaviour
    {
        /// <summary>Morning after a night's sleep: 7:00.</summary>
        public const float MorningTime = 7f / 24f;
        /// <summary>Beds let you sleep below this sun elevation (see Bed).</summary>
        public const float SleepBelowElevation = 6f;

        public static SleepClock Instance { get; private set; }

        [SyncVar] private double offset;
        [SyncVar] private int weatherOverride = -1;

        /// <summary>Seconds added to NetworkTime.time by sleeping and time setting, the same on every peer.</summary>
        public static double Offset => Instance != null ? Instance.offset : 0d;

        /// <summary>-1 for the forecast, else 0 clear, 1 overcast, 2 rain.</summary>
        public int WeatherOverride => weatherOverride;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Moves the clock on to the next morning; false when it is already day.</summary>
        [Server]
        public bool ServerSkipToMorning()
        {
            if (DayNightCycle.SunElevation >= SleepBelowElevation) return false;
            MoveTo(MorningTime);
            return true;
        }

        /// <summary>Moves the clock forward to a time of day, 0..1 from midnight.</summary>
        [Server]
        public void ServerSetTimeOfDay(float t01) => MoveTo(Mathf.Repeat(t01, 1f));

        /// <summary>Forces the weather (0 clear, 1 overcast, 2 rain); below zero goes back to the forecast.</summary>
        [Server]
        public void ServerSetWeather(int kind) => weatherOverride = kind < 0 ? -1 : kind;

        private void MoveTo(float timeOfDay)
        {
            float ahead = Mathf.Repeat(timeOfDay - DayNightCycle.TimeOfDay, 1f);
            offset += ahead * DayNightCycle.DayLength;
        }
    }
}
