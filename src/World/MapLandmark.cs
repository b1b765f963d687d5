using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Scene-level map landmark data carrier: a label, a colour and whether the player may teleport to it.
    /// </summary>
    public class MapLandmark : MonoBehaviour
    {
        static readonly List<MapLandmark> all = new List<MapLandmark>();

        [SerializeField] string label = "Place";
        [SerializeField] Color color = Color.white;
        [SerializeField] bool teleport = true;

        public string Label => label;
        public Color Color => color;
        public bool Teleport => teleport;

        /// <summary>Every registered scene landmark. When none is registered yet, the scene is searched,
        /// inactive objects included.</summary>
        public static IReadOnlyList<MapLandmark> All
        {
            get
            {
                // The scene search runs only while the list is empty. Once any landmark is
                // enabled, disabled landmarks drop out and are not searched for again.
                if (all.Count == 0)
                    foreach (var lm in FindObjectsByType<MapLandmark>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                        if (!all.Contains(lm)) all.Add(lm);
                // The live list is returned, so it changes as landmarks enable or disable.
                return all;
            }
        }

        /// <summary>
        /// This changes only the local fields. Nothing here syncs the values to other players.
        /// </summary>
        public void Set(string newLabel, Color newColor, bool canTeleport)
        {
            label = newLabel;
            color = newColor;
            teleport = canTeleport;
        }

        /// <summary>
        /// The Contains guard stops a duplicate when the All getter already added this landmark
        /// before its OnEnable.
        /// </summary>
        void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        void OnDisable() => all.Remove(this);
    }
}
