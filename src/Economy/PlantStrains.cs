/*
 * Serializable records for a held strain amount and a strain's visual traits, plus an achievement
 * definition that pairs a tracked StatKey with a goal count and a reward.
 */
using System;
using UnityEngine;

namespace ValviRo.Economy
{
    [Serializable]
    public struct WeedStack
    {
        public string strainId;
        public float grams;
    }

    [Serializable]
    public struct StrainLook
    {
        public Color calyx, calyxTip;
        public Color leaf;
        public Color pistil;
        public float frost;
        public float density;
        public float length;
    }

    public struct Achievement
    {
        public string id;
        public string name;
        public string description;
        /// <summary>
        /// StatKey is declared in StatKey.cs in this namespace.
        /// </summary>
        public StatKey stat;
        public int goal;
        public int reward;
    }
}
