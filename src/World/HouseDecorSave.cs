using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Persists which décor each owned house has chosen, keyed by the slot id. Keeps every house's own
    /// choice across slot switches. Client-local, stored as JSON in the persistent data folder.
    /// </summary>
    public static class HouseDecorSave
    {
        /// <summary>
        /// Each slot is stored as its own entry because JsonUtility cannot serialize a Dictionary.
        /// </summary>
        [Serializable] class Entry { public string slot; public int decor; }
        [Serializable] class Data { public List<Entry> entries = new List<Entry>(); }

        /// <summary>
        /// Null until first use, and that is the signal to load. Once it is set, the file is never
        /// read again in this session.
        /// </summary>
        static Dictionary<string, int> map;

        static string FilePath => Path.Combine(Application.persistentDataPath, "HouseDecor.json");

        /// <summary>The remembered décor for <paramref name="slot"/>, or -1 if none.</summary>
        public static int Get(string slot)
        {
            EnsureLoaded();
            return map.TryGetValue(slot, out int d) ? d : -1;
        }

        /// <summary>Records the chosen décor for <paramref name="slot"/> and persists.</summary>
        public static void Set(string slot, int decor)
        {
            EnsureLoaded();
            // A duplicate slot overwrites its earlier choice. The whole map is then rewritten to
            // disk on every call.
            map[slot] = decor;
            Save();
        }

        static void EnsureLoaded()
        {
            // If reading fails, the map stays empty rather than null, so every Get returns -1 and
            // no load is tried again.
            if (map != null) return;
            map = new Dictionary<string, int>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
                    if (d?.entries != null)
                        foreach (var e in d.entries) map[e.slot] = e.decor;
                }
            }
            catch (Exception ex) { Debug.LogWarning("HouseDecorSave: failed to load: " + ex.Message); }
        }

        static void Save()
        {
            try
            {
                var d = new Data();
                foreach (var kv in map) d.entries.Add(new Entry { slot = kv.Key, decor = kv.Value });
                // This replaces the file outright. A failed write is only logged, and the
                // in-memory value stays set.
                File.WriteAllText(FilePath, JsonUtility.ToJson(d));
            }
            catch (Exception ex) { Debug.LogWarning("HouseDecorSave: failed to save: " + ex.Message); }
        }
    }
}
