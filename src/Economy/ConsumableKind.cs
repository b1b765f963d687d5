/*
 * Names the four kinds of consumable item.
 */
using UnityEngine;

namespace ValviRo.Economy
{
    public enum ConsumableKind { Food, Treat, Drink, Coffee }
}
