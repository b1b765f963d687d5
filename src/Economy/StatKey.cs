/*
 * Keys for tracked player statistics.
 */
using UnityEngine;

namespace ValviRo.Economy
{
    public enum StatKey
    {
        JointsRolled,
        Puffs,
        BongHits,
        Harvests,
        JobsDone,
        ItemsBought,
        MetersWalked,
        FishCaught,
        GiftsGiven,
        Emotes,
        PhotosTaken,
        NightsSlept,
        StrainsTried,
        MoneyEarned,
        TimesBaked,
        GreenedOut,
        /// <summary>
        /// Count equals 16, the number of keys above it, so new keys belong before it.
        /// </summary>
        Count
    }
}
