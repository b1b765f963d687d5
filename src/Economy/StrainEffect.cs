/*
 * Serializable per-strain effect record matched by strainId, holding high duration, FOV and speed
 * changes, a tint color, a purchase price and an earnings unlock threshold.
 */
using System;
using UnityEngine;

namespace ValviRo.Economy
{
    [Serializable]
    public struct StrainEffect
    {
        public string strainId;

        public string kind;

        public string description;

        public float highDuration;

        public float fovBoost;

        public float speedMultiplier;

        public Color tintColor;

        public int pricePerPurchase;

        public int unlockAtEarned;
    }
}
