/*
 * Host-only admin tools for a Mirror multiplayer game. Each public method runs on the client and
 * sends the selected Target to a [Command]. On the server, Allowed() first checks that the caller
 * is the host on the owner machine. Who() then turns the target id into player objects, and the
 * command calls server methods on their economy, inventory, stoned, grants or world components.
 * Effects that only the affected client can apply, such as munchies and teleports, go back to that
 * client through a TargetRpc.
 */
using Mirror;
using UnityEngine;
using ValviRo.Dealer;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Player;
using ValviRo.World;

namespace ValviRo.Admin
{
    /// <summary>
    /// The admin control point, owned by every player.
    ///
    /// Every command is refused unless it comes from the host's own connection on the machine
    /// that owns the save (<see cref="AdminAccess.IsOwnerMachine"/>).
    ///
    /// <para>The tools act on the currently selected <see cref="Target"/>: 0 is oneself,
    /// <see cref="Everyone"/> is every player, anything else is one player's netId.</para>
    /// </summary>
    public class PlayerAdmin : NetworkBehaviour
    {
        /// <summary>
        /// "Everyone on the server" rather than one player — what lets the host throw a party
        /// without pointing at every body in turn.
        /// </summary>
        public const uint Everyone = 0xFFFFFFFFu;

        /// <summary>
        /// Set only on this machine's own player when it starts as the local player, so it stays
        /// null until that player spawns.
        /// </summary>
        public static PlayerAdmin Local { get; private set; }

        /// <summary>netId of the player this machine is aiming at; 0 = nobody.</summary>
        public uint Target { get; set; }

        /// <summary>True on the host's own player when this machine owns the save.</summary>
        public bool IsHostPlayer => isServer && isLocalPlayer && AdminAccess.IsOwnerMachine;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
        }

        private void OnDestroy()
        {
            // Clears the static only when it still points here, so a newer local player that has
            // already registered is left alone.
            if (Local == this) Local = null;
        }

        [Server]
        private bool Allowed()
        {
            // connectionToClient matches NetworkServer.localConnection only for the host's own
            // player object, so a remote client's command fails here even when sent from a player
            // object it owns.
            if (connectionToClient != null
                && connectionToClient == NetworkServer.localConnection
                && AdminAccess.IsOwnerMachine)
                return true;

            // With no connection argument, the TargetRpc goes to the client that owns this object,
            // so the refusal reaches the player who sent the command.
            TargetMessage("Admin tools are not available.");
            return false;
        }

        [Server]
        private System.Collections.Generic.List<GameObject> Who(uint target)
        {
            // The result is always a fresh list: target 0 gives the caller's own object, Everyone
            // gives every spawned identity that carries a PlayerAdmin (host included), and any
            // other id gives that one player or an empty list if the id is unknown or not a
            // player, so the caller's loop does nothing.
            var list = new System.Collections.Generic.List<GameObject>();
            if (target == 0) { list.Add(gameObject); return list; }
            if (target == Everyone)
            {
                foreach (var id in NetworkServer.spawned.Values)
                    if (id != null && id.GetComponent<PlayerAdmin>() != null)
                        list.Add(id.gameObject);
                return list;
            }
            if (NetworkServer.spawned.TryGetValue(target, out NetworkIdentity ident) && ident != null
                && ident.GetComponent<PlayerAdmin>() != null)
                list.Add(ident.gameObject);
            return list;
        }

        [TargetRpc]
        private void TargetMessage(string message)
        {
            HudNotice.Show(message);
        }

        // --- Economy ---------------------------------------------------------------------------
        public void AddMoney(int amount) => CmdAddMoney(Target, amount);
        public void SetMoney(int amount) => CmdSetMoney(Target, amount);
        public void SetEarned(int amount) => CmdSetEarned(Target, amount);

        [Command]
        private void CmdAddMoney(uint target, int amount)
        {
            if (!Allowed()) return;
            // Players without a PlayerEconomy are skipped by the null-conditional call rather than
            // failing.
            foreach (var o in Who(target)) o.GetComponent<PlayerEconomy>()?.ServerAddMoney(amount, false);
        }

        [Command]
        private void CmdSetMoney(uint target, int amount)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target))
                o.GetComponent<PlayerEconomy>()?.ServerAdminSet(money: amount);
        }

        [Command]
        private void CmdSetEarned(uint target, int amount)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target))
                o.GetComponent<PlayerEconomy>()?.ServerAdminSet(earned: amount);
        }

        // --- Stash -----------------------------------------------------------------------------
        public void GiveWeed(string strain, float grams) => CmdGiveWeed(Target, strain, grams);
        public void GiveJoints(string strain, int count) => CmdGiveJoints(Target, strain, count);
        public void ClearItems() => CmdClearItems(Target);
        public void SetGear(bool unlockAll) => CmdGear(Target, unlockAll);

        [Command]
        private void CmdGiveWeed(uint target, string strain, float grams)
        {
            // An unknown strain rejects the whole command before any player is touched. Grams are
            // clamped to 0–500, so 750 gives 500 and −5 gives 0.
            if (!Allowed() || !StrainDatabase.Exists(strain)) return;
            foreach (var o in Who(target))
                o.GetComponent<PlayerInventory>()?.ServerAddWeed(strain, Mathf.Clamp(grams, 0f, 500f));
        }

        [Command]
        private void CmdGiveJoints(uint target, string strain, int count)
        {
            if (!Allowed() || !StrainDatabase.Exists(strain)) return;
            foreach (var o in Who(target))
            {
                var inv = o.GetComponent<PlayerInventory>();
                if (inv == null) continue;
                // The count is clamped each time through the loop: 250 adds 100 joints and a
                // negative count adds none.
                for (int i = 0; i < Mathf.Clamp(count, 0, 100); i++) inv.ServerAddJoint(strain);
            }
        }

        [Command]
        private void CmdClearItems(uint target)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target)) o.GetComponent<PlayerInventory>()?.ServerAdminClearItems();
        }

        [Command]
        private void CmdGear(uint target, bool unlockAll)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target)) o.GetComponent<PlayerInventory>()?.ServerAdminGear(unlockAll);
        }

        // --- Stoned ----------------------------------------------------------------------------
        public void SetStoned(float level, string strain) => CmdSetStoned(Target, level, strain);
        public void GiveMunchies() => CmdMunchies(Target, true);
        public void FeedPlayer() => CmdMunchies(Target, false);

        [Command]
        private void CmdSetStoned(uint target, float level, string strain)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target)) o.GetComponent<PlayerStoned>()?.ServerAdminSet(level, strain);
        }

        [Command]
        private void CmdMunchies(uint target, bool give)
        {
            if (!Allowed()) return;
            // Who only returns objects carrying PlayerAdmin, so this GetComponent finds one. The
            // RPC goes to each target's own client, where PlayerHighEffect.Local is that machine's
            // player.
            foreach (var o in Who(target)) o.GetComponent<PlayerAdmin>().TargetMunchies(give);
        }

        [TargetRpc]
        private void TargetMunchies(bool give)
        {
            // true starts the munchies through AdminMunchies; false reads as having eaten through
            // OnAte.
            if (give) PlayerHighEffect.Local?.AdminMunchies();
            else PlayerHighEffect.Local?.OnAte();
        }

        // --- Capabilities ----------------------------------------------------------------------
        public void SetFly(bool value) => CmdGrant(Target, 0, value ? 1f : 0f);
        /// <summary>
        /// CmdGrant takes a numeric code: 0 fly, 1 speed, 2 jump, 3 frozen, and any other value
        /// resets. Booleans travel as 1f or 0f and are read back against 0.5.
        /// </summary>
        public void SetSpeed(float scale) => CmdGrant(Target, 1, scale);
        public void SetJump(float scale) => CmdGrant(Target, 2, scale);
        public void SetFrozen(bool value) => CmdGrant(Target, 3, value ? 1f : 0f);
        public void ResetPowers() => CmdGrant(Target, 4, 0f);
        public void BringToMe() => CmdMove(Target, true);
        public void GoToThem() => CmdMove(Target, false);
        public void Kick() => CmdKick(Target);

        [Command]
        private void CmdGrant(uint target, int what, float value)
        {
            if (!Allowed()) return;
            foreach (var o in Who(target))
            {
                var g = o.GetComponent<PlayerGrants>();
                if (g == null) continue;
                switch (what)
                {
                    // The 0.5 threshold turns the float back into the bool that SetFly or
                    // SetFrozen encoded.
                    case 0: g.ServerSetFly(value > 0.5f); break;
                    case 1: g.ServerSetSpeed(value); break;
                    case 2: g.ServerSetJump(value); break;
                    case 3: g.ServerSetFrozen(value > 0.5f); break;
                    default: g.ServerReset(); break;
                }
            }
        }

        /// <summary>One to several players, honouring "everyone".</summary>
        [Command]
        private void CmdMove(uint target, bool bring)
        {
            // Target 0 is the caller itself, so there is nothing to move.
            if (!Allowed() || target == 0) return;
            if (bring)
            {
                // n counts only moved players, so the admin's own object does not use up a slot.
                int n = 0;
                foreach (var o in Who(target))
                {
                    if (o == gameObject) continue;
                    // Each player lands 1.8 units ahead of the admin, with a sideways offset of (n
                    // % 3 − 1) × 1.1. For n = 0, 1, 2 that gives −1.1, 0 and 1.1; n = 3 goes back
                    // to −1.1.
                    var pose = transform.position + transform.forward * 1.8f
                             + transform.right * ((n % 3 - 1) * 1.1f) + Vector3.up * 0.1f;
                    n++;
                    // Called on the moved player's own PlayerAdmin so the RPC reaches that
                    // player's client. Adding 180° turns them to face the admin.
                    o.GetComponent<PlayerAdmin>().TargetTeleport(pose, transform.eulerAngles.y + 180f);
                }
            }
            else
            {
                foreach (var o in Who(target))
                {
                    if (o == gameObject) continue;
                    // Called on this object, so the admin's own client moves, to 1.8 units behind
                    // the target with the same heading.
                    TargetTeleport(o.transform.position - o.transform.forward * 1.8f + Vector3.up * 0.1f,
                                   o.transform.eulerAngles.y);
                    // With Everyone, the admin goes only to the first non-self player in
                    // NetworkServer.spawned enumeration order.
                    return; // first of possibly several
                }
            }
        }

        /// <summary>Runs on the player being moved; only they hold their own controller.</summary>
        [TargetRpc]
        private void TargetTeleport(Vector3 position, float yaw)
        {
            // A target without a PlayerController is simply not moved.
            GetComponent<PlayerController>()?.Teleport(position, yaw);
        }

        [Command]
        private void CmdKick(uint target)
        {
            if (!Allowed() || target == 0 || target == Everyone) return; // never kick yourself or all
            foreach (var o in Who(target))
            {
                // Skips the host's own object when its netId is given explicitly.
                if (o == gameObject) continue;
                var id = o.GetComponent<NetworkIdentity>();
                // Disconnects the target's server-side connection; objects without a client
                // connection are skipped.
                if (id != null && id.connectionToClient != null) id.connectionToClient.Disconnect();
            }
        }

        // --- World -----------------------------------------------------------------------------
        public void SetTime(float t) => CmdSetTime(t);
        public void SetWeather(int kind) => CmdSetWeather(kind);

        [Command]
        private void CmdSetWeather(int kind)
        {
            if (!Allowed()) return;
            // When SleepClock.Instance is null, the command does nothing.
            SleepClock.Instance?.ServerSetWeather(kind);
        }

        // --- Dealer ----------------------------------------------------------------------------
        public void SummonDealer(string strain, bool dismiss) => CmdDealer(strain, dismiss);

        [Command]
        private void CmdSetTime(float t)
        {
            if (!Allowed()) return;
            // Mathf.Repeat wraps the value into [0, 1): 1.25 becomes 0.25 and −0.25 becomes 0.75.
            SleepClock.Instance?.ServerSetTimeOfDay(Mathf.Repeat(t, 1f));
        }

        [Command]
        private void CmdDealer(string strain, bool dismiss)
        {
            if (!Allowed()) return;
            // Dismiss takes precedence and ignores the strain.
            if (dismiss) { DealerNpc.ServerDismiss(); return; }
            // An empty or null strain is sent as null, and the meeting is requested for the
            // caller's own connection.
            DealerNpc.ServerRequestMeet(connectionToClient,
                                        string.IsNullOrEmpty(strain) ? null : strain, true);
        }
    }
}
