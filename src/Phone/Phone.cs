using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Economy;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Phone
{
    /// <summary>
    /// The local player's phone: lets the player text the dealer through a server command. Tab
    /// opens it, P texts the dealer for whatever he has.
    /// </summary>
    public class Phone : NetworkBehaviour
    {
        public static Phone Local { get; private set; }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
        }

        private void OnDestroy()
        {
            // Cleared only if still pointing here, so a newer local phone is not unset.
            if (Local == this) Local = null;
        }

        private void Update()
        {
            // The keys are ignored on other players' copies and while another UI has focus.
            if (!isLocalPlayer || UiFocus.IsOpen) return;
            Keyboard k = Keyboard.current;
            if (k == null) return;
            if (k.tabKey.wasPressedThisFrame) Open();
            else if (k.pKey.wasPressedThisFrame) RequestTextDealer();
        }

        /// <summary>
        /// The phone's list: a row per unlocked strain texts the dealer for it, and a row per
        /// store orders from it for delivery. A pick closes the phone.
        /// </summary>
        private void Open()
        {
            PlayerEconomy wallet = GetComponent<PlayerEconomy>();
            int earned = wallet != null ? wallet.LifetimeEarned : 0;
            var rows = new List<ListMenuUI.Row>();
            var picks = new List<Action>();
            foreach (StrainEffect strain in StrainDatabase.All)
            {
                if (!StrainDatabase.IsUnlocked(strain.strainId, earned)) continue;
                string id = strain.strainId;
                rows.Add(new ListMenuUI.Row { label = id, hint = "text the dealer", right = "$" + strain.pricePerPurchase, enabled = true });
                picks.Add(() => RequestTextDealer(id));
            }
            rows.Add(new ListMenuUI.Row { label = "Smoke Shack", hint = "order gear, delivered", right = "+$" + GearDatabase.DeliveryFee, enabled = true });
            picks.Add(() => GearShopUI.Show(true));
            rows.Add(new ListMenuUI.Row { label = "Surf & Threads", hint = "order clothes, delivered", right = "+$" + ValviRo.Avatar.CosmeticDatabase.DeliveryFee, enabled = true });
            picks.Add(() => StoreUI.Show(StoreUI.Kind.Threads, true));
            ListMenuUI.Show("Phone", "Text the dealer or order a delivery", rows.ToArray(), pick =>
            {
                ListMenuUI.Close();
                picks[pick]();
            });
        }

        /// <summary>
        /// Null is sent as empty and turned back into null on the server.
        /// </summary>
        public void RequestTextDealer(string strainId = null) => CmdTextDealer(strainId ?? string.Empty);

        [Command]
        private void CmdTextDealer(string strainId, NetworkConnectionToClient sender = null)
        {
            ValviRo.Dealer.DealerNpc.ServerRequestMeet(sender, string.IsNullOrEmpty(strainId) ? null : strainId, false);
        }
    }
}
