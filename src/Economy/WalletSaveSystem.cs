using UnityEngine;

namespace ValviRo.Economy
{
    // Saves each player's money, keyed by their device ID, so it carries over between sessions.
    public static class WalletSaveSystem
    {
        /// <summary>
        /// Field names are the JSON keys; renaming them makes existing save files load as zero.
        /// </summary>
        [System.Serializable]
        private class WalletData
        {
            public int money;
            public int lifetimeEarned;
        }

        private static string DirectoryPath => System.IO.Path.Combine(Application.persistentDataPath, "PlayerWallets");

        // Ids whose file is there but could not be read: their saves are held back, so a fresh
        // wallet never overwrites the real one.
        private static readonly System.Collections.Generic.HashSet<string> unreadable = new System.Collections.Generic.HashSet<string>();

        private static string PathFor(string deviceId)
        {
            return System.IO.Path.Combine(DirectoryPath, $"{deviceId}.json");
        }

        public static void Load(string deviceId, out int money, out int lifetimeEarned)
        {
            // Outputs start at zero so a missing ID, missing file, unparsable JSON or read failure
            // all load as a fresh wallet.
            money = 0;
            lifetimeEarned = 0;
            if (string.IsNullOrEmpty(deviceId)) return;

            unreadable.Remove(deviceId);
            try
            {
                string path = PathFor(deviceId);
                if (System.IO.File.Exists(path))
                {
                    var data = JsonUtility.FromJson<WalletData>(System.IO.File.ReadAllText(path));
                    if (data != null)
                    {
                        money = data.money;
                        // Older or hand-edited files may hold a lifetime total below the balance;
                        // lifting it to at least the current money keeps lifetime earned from ever
                        // reading lower than what the player holds.
                        lifetimeEarned = Mathf.Max(data.lifetimeEarned, data.money);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Load failures only warn, never throw, so a bad file doesn't block the session;
                // the file is kept, as this id's saves are held back.
                Debug.LogWarning($"WalletSaveSystem: failed to load wallet for '{deviceId}': {e.Message}");
                unreadable.Add(deviceId);
            }
        }

        public static void Save(string deviceId, int money, int lifetimeEarned)
        {
            if (string.IsNullOrEmpty(deviceId) || unreadable.Contains(deviceId)) return;

            try
            {
                // Creates the folder on every save, since it may not exist yet on a first run.
                System.IO.Directory.CreateDirectory(DirectoryPath);
                System.IO.File.WriteAllText(PathFor(deviceId),
                    JsonUtility.ToJson(new WalletData { money = money, lifetimeEarned = lifetimeEarned }));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"WalletSaveSystem: failed to save wallet for '{deviceId}': {e.Message}");
            }
        }
    }
}
