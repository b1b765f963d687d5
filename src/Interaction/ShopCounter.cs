/*
 * Shows the counter's menu on the interacting client and carries out a purchase on the server. The
 * client builds one row per catalog item and passes the chosen row index to CmdBuy. The server
 * looks the catalog up again by menuId, checks reach and the index, charges the sender's
 * PlayerEconomy, then answers only that client with TargetBought or TargetDenied. Client and
 * server each resolve the index against their own ShopMenus.Get(menuId), so both must list the
 * catalog in the same order.
 */
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Effects;
using ValviRo.Economy;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Interaction
{
    // A shopkeeper's counter. Interact to browse the shop menu and buy from it.
    // The money is taken on the server; the buyer's client then consumes the item.
    public class ShopCounter : NetworkBehaviour, IInteractable
    {
        [SerializeField] private string shopName = "Shop";

        // Which ShopMenus catalog the counter carries, "cafe" by default;
        // one counter type serves every menu.
        [SerializeField] private string menuId = "cafe";

        public string InteractPrompt => "[E] Order at " + shopName;

        public bool CanInteract(PlayerInteractor interactor) => !ListMenuUI.IsOpen;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            ShopItem[] items = ShopMenus.Get(menuId);
            // An empty catalog opens no menu and shows no notice.
            if (items.Length == 0) return;

            var rows = new ListMenuUI.Row[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                rows[i] = new ListMenuUI.Row
                {
                    label = items[i].name,
                    hint = items[i].blurb,
                    right = "$" + items[i].price,
                    enabled = true
                };
            }

            PlayerEconomy wallet = interactor.GetComponent<PlayerEconomy>();

            // The balance is passed as a function rather than a number, so the menu reads it
            // through the wallet; a player without a PlayerEconomy shows 0.
            ListMenuUI.Show(shopName, "What can I get you?", rows,
                index => CmdBuy(index),
                () => wallet != null ? wallet.Money : 0);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdBuy(int index, NetworkConnectionToClient sender = null)
        {
            ShopItem[] items = ShopMenus.Get(menuId);
            if (!ServerReach.Near(sender, transform.position)) return;
            // The index comes from the client, so it is bounds-checked here before indexing the
            // catalog.
            if (index < 0 || index >= items.Length) return;

            PlayerEconomy wallet = sender.identity.GetComponent<PlayerEconomy>();
            if (wallet == null) return;

            // When the spend is refused, the buyer only gets a message and nothing is consumed.
            if (!wallet.ServerTrySpend(items[index].price))
            {
                TargetDenied(sender, "Not enough cash for that.");
                return;
            }

            TargetBought(sender, index);
        }

        [TargetRpc]
        private void TargetBought(NetworkConnectionToClient target, int index)
        {
            ShopItem[] items = ShopMenus.Get(menuId);
            // The index is checked again against the client's own copy of the catalog.
            if (index < 0 || index >= items.Length) return;
            GameAudio.Play("cash", 0.6f, 1f);
            PlayerConsumables.Consume(items[index]);
        }

        [TargetRpc]
        private void TargetDenied(NetworkConnectionToClient target, string message)
        {
            HudNotice.Show(message);
        }
    }
}
