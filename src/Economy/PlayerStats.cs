using Mirror;
using UnityEngine;

namespace ValviRo.Economy
{
    /// <summary>
    /// The player's counters, one per StatKey, synced to everyone. No save is kept for them: the
    /// server fills them with zeros when the player starts, and an empty list means "not loaded
    /// yet" (GoalHud waits for them).
    /// </summary>
    public class PlayerStats : NetworkBehaviour
    {
        public readonly SyncList<int> counts = new SyncList<int>();

        /// <summary>The blends and strains this player has smoked, for StrainsTried (server only).</summary>
        private readonly System.Collections.Generic.HashSet<string> strainsTried = new System.Collections.Generic.HashSet<string>();

        public override void OnStartServer()
        {
            base.OnStartServer();
            counts.Clear();
            for (int i = 0; i < (int)StatKey.Count; i++) counts.Add(0);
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
        }

        [Server]
        public void ServerSet(StatKey key, int value)
        {
            int i = (int)key;
            if (i < 0 || i >= counts.Count) return;
            counts[i] = value;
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
    }
}
