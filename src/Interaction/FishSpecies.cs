/*
 * Describes one catchable fish kind: sale price, a weight, a kg range and whether the catch is
 * junk.
 */
using UnityEngine;

namespace ValviRo.Interaction
{
    public struct FishSpecies
    {
        public string name;
        public int price;
        public float weight;
        public float minKg;
        public float maxKg;
        public bool junk;
    }
}
