/*
 * Stores each player's inventory as a JSON file named after a save key, inside a folder under the
 * app's persistent data path. Load reads the file and repairs the record. Missing lists become
 * empty, and any equipped gear or worn cosmetic that the databases no longer know falls back to a
 * default item. Save writes the whole record back. A key whose file threw while loading is blocked
 * from saving until a later Load of that key succeeds, so a broken file is left in place rather
 * than replaced by defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValviRo.Economy
{
    /// <summary>
    /// Persists one small JSON file per player (keyed by a per-device id that
    /// survives quitting and reconnecting) holding the account's inventory:
    /// its own weed, rolled joints, owned gear, cosmetics, seeds and the
    /// equipped loadout.
    /// </summary>
    public static class InventorySaveSystem
    {
        /// <summary>
        /// Field names are the JSON keys that JsonUtility reads and writes, so values saved under
        /// an old field name are not read back after a rename.
        /// </summary>
        [Serializable]
        public class InventoryData
        {
            public string equippedGrinder;
            public string equippedPapers;
            public string equippedMat;
            public string equippedPiece;
            public string equippedTray;
            public string equippedLighter;
            public string wornOutfit;
            public string wornHair;
            public string wornHat;
            public string wornGlasses;
            public string wornNeck;
            public List<WeedStack> stacks = new List<WeedStack>();
            public List<string> joints = new List<string>();
            public List<string> gear = new List<string>();
            public List<string> cosmetics = new List<string>();
            public List<string> seeds = new List<string>();
        }

        private static string DirectoryPath => Path.Combine(Application.persistentDataPath, "PlayerInventories");

        // Keys whose file is there but could not be read: their saves are held back, so an empty
        // inventory never overwrites the real one.
        private static readonly HashSet<string> unreadable = new HashSet<string>();

        /// <summary>
        /// The key is used directly as the file name, e.g. key abc gives
        /// PlayerInventories/abc.json.
        /// </summary>
        private static string PathFor(string deviceId) => Path.Combine(DirectoryPath, deviceId + ".json");

        public static InventoryData Load(string deviceId)
        {
            InventoryData data = new InventoryData();

            // An empty or null key gets a fresh record that skips the repair steps below, so its
            // lists are the initialiser ones and its loadout and cosmetic fields stay null.
            if (string.IsNullOrEmpty(deviceId))
            {
                return data;
            }

            // Clearing the flag first means each Load decides afresh; only a throw inside the try
            // block sets it again.
            unreadable.Remove(deviceId);
            try
            {
                string path = PathFor(deviceId);
                // A missing file is not an error: the player starts from defaults and Save stays
                // allowed.
                if (File.Exists(path))
                {
                    InventoryData loaded = JsonUtility.FromJson<InventoryData>(File.ReadAllText(path));
                    // A null result from the parser keeps the fresh record.
                    if (loaded != null)
                    {
                        data = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"InventorySaveSystem: failed to load for '{deviceId}': {ex.Message}");
                unreadable.Add(deviceId);
            }

            // Null lists are replaced with empty ones, so callers can add to them without checks.
            data.stacks = data.stacks ?? new List<WeedStack>();
            data.joints = data.joints ?? new List<string>();
            data.gear = data.gear ?? new List<string>();

            // Fall back to the basic kit if saved loadout gear no longer exists.
            if (!GearDatabase.Exists(data.equippedGrinder)) data.equippedGrinder = "grinder_tin";
            if (!GearDatabase.Exists(data.equippedPapers)) data.equippedPapers = "papers_classic";
            if (!GearDatabase.Exists(data.equippedMat)) data.equippedMat = "mat_none";
            if (!GearDatabase.Exists(data.equippedPiece)) data.equippedPiece = "piece_none";
            if (!GearDatabase.Exists(data.equippedTray)) data.equippedTray = "tray_none";
            if (!GearDatabase.Exists(data.equippedLighter)) data.equippedLighter = "lighter_bic";

            data.cosmetics = data.cosmetics ?? new List<string>();
            data.seeds = data.seeds ?? new List<string>();

            // Fall back to the everyday look if a saved cosmetic is gone.
            if (!ValviRo.Avatar.CosmeticDatabase.Exists(data.wornOutfit)) data.wornOutfit = "outfit_default";
            if (!ValviRo.Avatar.CosmeticDatabase.Exists(data.wornHair)) data.wornHair = "hair_default";
            if (!ValviRo.Avatar.CosmeticDatabase.Exists(data.wornHat)) data.wornHat = "hat_default";
            if (!ValviRo.Avatar.CosmeticDatabase.Exists(data.wornGlasses)) data.wornGlasses = "glasses_default";
            if (!ValviRo.Avatar.CosmeticDatabase.Exists(data.wornNeck)) data.wornNeck = "neck_default";

            return data;
        }

        /// <summary>
        /// Does nothing for an empty key or a key flagged by its last Load; write errors are only
        /// logged, so callers never see an exception.
        /// </summary>
        public static void Save(string deviceId, InventoryData data)
        {
            if (string.IsNullOrEmpty(deviceId) || unreadable.Contains(deviceId))
            {
                return;
            }

            try
            {
                // Creates the folder on the first save; the file is overwritten in full each time.
                Directory.CreateDirectory(DirectoryPath);
                File.WriteAllText(PathFor(deviceId), JsonUtility.ToJson(data));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"InventorySaveSystem: failed to save for '{deviceId}': {ex.Message}");
            }
        }
    }
}
