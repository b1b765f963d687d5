using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Economy
{
    /// <summary>
    /// The player's counters, one per StatKey, synced to everyone. The server fills them with
    /// zeros when the player starts, then loads them from the player's claimed save key
    /// (PlayerStats/&lt;key&gt;.json) and saves them on every change. An empty list means "not
    /// loaded yet" (GoalHud waits for them).
    /// </summary>
    public class PlayerStats : NetworkBehaviour
    {
        public readonly SyncList<int> counts = new SyncList<int>();

        /// <summary>The blends and strains this player has smoked, for StrainsTried (server only).</summary>
        private readonly HashSet<string> strainsTried = new HashSet<string>();

        /// <summary>The claimed save key; empty until claimed, and nothing is saved under an empty key.</summary>
        private string saveKey = string.Empty;

        /// <summary>Field names are the JSON keys.</summary>
        [Serializable]
        private class StatsData
        {
            public List<int> counts = new List<int>();
            public List<string> strainsTried = new List<string>();
        }

        private static string PathFor(string key) => Path.Combine(Application.persistentDataPath, "PlayerStats", key + ".json");

        public override void OnStartServer()
        {
            base.OnStartServer();
            counts.Clear();
            for (int i = 0; i < (int)StatKey.Count; i++) counts.Add(0);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        /// <summary>J opens the journal, on the local player only and not while another panel has focus.</summary>
        private void Update()
        {
            if (!isLocalPlayer || UiFocus.IsOpen) return;
            if (Keyboard.current != null && Keyboard.current.jKey.wasPressedThisFrame) ShowJournal();
        }

        /// <summary>A row per counter, named from its key, then a Map row that opens the map.</summary>
        private void ShowJournal()
        {
            var rows = new List<ListMenuUI.Row>();
            for (StatKey key = 0; key < StatKey.Count; key++)
                rows.Add(new ListMenuUI.Row { label = Label(key), right = Get(key).ToString(), enabled = true });
            rows.Add(new ListMenuUI.Row { label = "Map", hint = "the whole island", enabled = true });
            ListMenuUI.Show("Journal", "Your counters", rows.ToArray(), pick =>
            {
                ListMenuUI.Close();
                if (pick == (int)StatKey.Count) MapUI.OpenMap();
            });
        }

        /// <summary>The key's name as words: JointsRolled reads "Joints rolled".</summary>
        private static string Label(StatKey key)
        {
            string name = key.ToString();
            return name[0] + Regex.Replace(name.Substring(1), "[A-Z]", m => " " + m.Value.ToLowerInvariant());
        }

        /// <summary>Loads under the connection's save key, the one the wallet and the stash use.</summary>
        [Command]
        private void CmdIdentify(string clientDeviceId, NetworkConnectionToClient sender = null)
        {
            saveKey = SaveKeys.Claim(sender ?? connectionToClient, clientDeviceId);
            string path = PathFor(saveKey);
            if (saveKey.Length == 0 || !File.Exists(path)) return;
            try
            {
                StatsData d = JsonUtility.FromJson<StatsData>(File.ReadAllText(path));
                // A save from before a key was added is shorter; the new counters stay at zero.
                for (int i = 0; d?.counts != null && i < d.counts.Count && i < counts.Count; i++) counts[i] = d.counts[i];
                if (d?.strainsTried != null) strainsTried.UnionWith(d.strainsTried);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerStats: failed to load for '{saveKey}': {e.Message}");
                saveKey = string.Empty;   // no saves, so zeros never overwrite the unreadable file
            }
        }

        [Server]
        private void Save()
        {
            if (saveKey.Length == 0) return;
            string path = PathFor(saveKey);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(new StatsData { counts = new List<int>(counts), strainsTried = new List<string>(strainsTried) }));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerStats: failed to save for '{saveKey}': {e.Message}");
            }
        }

        public int Get(StatKey key)
        {
            int i = (int)key;
            return i >= 0 && i < counts.Count ? counts[i] : 0;
        }

        [Server]
        public void ServerAdd(StatKey key, int amount = 1)
        {
            int i = (int)key;
            if (i < 0 || i >= counts.Count || amount == 0) return;
            counts[i] += amount;
            Save();
        }

        [Server]
        public void ServerSet(StatKey key, int value)
        {
            int i = (int)key;
            if (i < 0 || i >= counts.Count) return;
            counts[i] = value;
            Save();
        }

        /// <summary>Records a strain or blend smoked; StrainsTried counts the distinct ones.</summary>
        [Server]
        public void ServerStrainTried(string strainId)
        {
            if (string.IsNullOrEmpty(strainId) || !strainsTried.Add(JointId.Blend(strainId))) return;
            ServerSet(StatKey.StrainsTried, strainsTried.Count);
        }

        /// <summary>Photo mode asks the server to count a photo.</summary>
        public void RequestPhotoCredit() => CmdPhotoCredit();

        [Command]
        private void CmdPhotoCredit() => ServerAdd(StatKey.PhotosTaken);

        /// <summary>The local controller hands in the whole meters it walked.</summary>
        public void RequestMetersWalked(int meters) => CmdMetersWalked(meters);

        [Command]
        private void CmdMetersWalked(int meters) => ServerAdd(StatKey.MetersWalked, meters);
    }
}
