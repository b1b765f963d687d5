/*
 * Keeps a player's cash balance and lifetime earnings on the server, syncing both to clients and
 * writing them through WalletSaveSystem after every change. The owning client sends its device
 * identifier once on start. The server turns it into a save key with SaveKeys.Claim and loads the
 * saved values. Server code then credits, spends or overrides the balance, and crossing a strain's
 * earnings threshold sends the owner a notice.
 */
using Mirror;
using UnityEngine;
using ValviRo.Player;

namespace ValviRo.Economy
{
    /// <summary>
    /// Player wallet: money synced to everyone (so overhead labels and the
    /// dealer can show/charge it) and persisted keyed by a per-player device
    /// id.
    /// </summary>
    public class PlayerEconomy : NetworkBehaviour
    {
        /// <summary>
        /// The hook raises MoneyChanged when a new value arrives on a client.
        /// </summary>
        [SyncVar(hook = nameof(OnMoneyChanged))]
        private int money;

        [SyncVar]
        private int lifetimeEarned;

        /// <summary>
        /// Server-side save key; it stays null until CmdIdentify runs, and Save passes it through
        /// unchanged.
        /// </summary>
        private string deviceId;

        public int Money => money;
        public int LifetimeEarned => lifetimeEarned;

        public event System.Action<int> MoneyChanged;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            CmdIdentify(SystemInfo.deviceUniqueIdentifier);
        }

        [Command]
        private void CmdIdentify(string clientDeviceId, NetworkConnectionToClient sender = null)
        {
            // The key comes from SaveKeys.Claim rather than straight from the client's string.
            deviceId = SaveKeys.Claim(sender ?? connectionToClient, clientDeviceId);

            WalletSaveSystem.Load(deviceId, out int loadedMoney, out int loadedEarned);
            money = loadedMoney;
            lifetimeEarned = loadedEarned;
        }

        [Server]
        public void ServerAddMoney(int amount, bool countsAsEarned = true)
        {
            int earnedBefore = lifetimeEarned;
            // Negative amounts act as charges and the balance floors at 0, e.g. 30 plus -50 gives
            // 0.
            money = Mathf.Max(0, money + amount);
            // Only positive credits flagged as earned raise lifetime earnings and can trigger
            // unlock notices.
            if (countsAsEarned && amount > 0)
            {
                lifetimeEarned += amount;
                AnnounceUnlocks(earnedBefore, lifetimeEarned);
                GetComponent<PlayerStats>()?.ServerSet(StatKey.MoneyEarned, lifetimeEarned);
            }

            Save();
        }

        [Server]
        public void ServerAdminSet(int? money = null, int? earned = null)
        {
            if (money.HasValue) this.money = Mathf.Max(0, money.Value);
            if (earned.HasValue) lifetimeEarned = Mathf.Max(0, earned.Value);
            Save();
        }

        /// <summary>Returns false if the player can't afford it.</summary>
        [Server]
        public bool ServerTrySpend(int amount)
        {
            // Non-positive amounts and shortfalls change nothing and are not saved.
            if (amount <= 0 || money < amount)
            {
                return false;
            }

            money -= amount;
            Save();
            return true;
        }

        [Server]
        private void Save()
        {
            WalletSaveSystem.Save(deviceId, money, lifetimeEarned);
        }

        [Server]
        private void AnnounceUnlocks(int before, int after)
        {
            foreach (StrainEffect strain in StrainDatabase.All)
            {
                if (strain.unlockAtEarned <= 0)
                {
                    continue;
                }

                // Announces only strains whose threshold lies between the old and new totals, e.g.
                // a 500 threshold fires when earnings go from 480 to 520, but not again
                // afterwards.
                if (before < strain.unlockAtEarned && after >= strain.unlockAtEarned)
                {
                    // Sent only to this object's owner connection.
                    TargetUnlocked(connectionToClient, $"Your dealer now stocks {strain.strainId}!");
                }
            }
        }

        [TargetRpc]
        private void TargetUnlocked(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }

        private void OnMoneyChanged(int oldValue, int newValue)
        {
            MoneyChanged?.Invoke(newValue);
        }
    }
}
