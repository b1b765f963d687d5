using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Remembers each grow pot's plant by the pot's name, so growth survives a server restart.
    /// Kept in memory and written as JSON to the persistent data folder like HouseDecorSave; pot
    /// names must be unique.
    /// </summary>
    public static class GrowSave
    {
        [Serializable]
        public class Entry
        {
            public string pot;
            public string strain;
            public float growth;
            public float water;
        }

        [Serializable] class Data { public List<Entry> entries = new List<Entry>(); }

        /// <summary>Null until first use, and that is the signal to load.</summary>
        static Dictionary<string, Entry> map;

        static string FilePath => Path.Combine(Application.persistentDataPath, "GrowPots.json");

        /// <summary>The saved plant of a pot, or null if it has none.</summary>
        public static Entry Get(string potKey)
        {
            EnsureLoaded();
            return map.TryGetValue(potKey, out Entry e) ? e : null;
        }

        /// <summary>Records a pot's plant and writes the file.</summary>
        public static void Set(string potKey, string strain, float growth, float water)
        {
            EnsureLoaded();
            map[potKey] = new Entry { pot = potKey, strain = strain, growth = growth, water = water };
            try
            {
                var d = new Data();
                d.entries.AddRange(map.Values);
                File.WriteAllText(FilePath, JsonUtility.ToJson(d));
            }
            catch (Exception ex) { Debug.LogWarning("GrowSave: failed to save: " + ex.Message); }
        }

        static void EnsureLoaded()
        {
            if (map != null) return;
            map = new Dictionary<string, Entry>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (d?.entries != null)
                        foreach (Entry e in d.entries)
                            if (!string.IsNullOrEmpty(e.pot)) map[e.pot] = e;
                }
            }
            catch (Exception ex) { Debug.LogWarning("GrowSave: failed to load: " + ex.Message); }
        }
    }
}
