/*
 * Sells a snack for a fixed price. The client always sends the request, the server checks reach
 * and charges the player's PlayerEconomy, and then only the buyer's client is told to play the
 * eating effect or show a "not enough cash" notice.
 */
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>Fridge: pay to grab a snack, which triggers the local eating effect.</summary>
    public class Fridge : NetworkBehaviour, IInteractable
    {
        [SerializeField] int snackPrice = 5;

        public string InteractPrompt => $"[E] Grab a snack (${snackPrice})";
        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor) => CmdGrabSnack();
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        void CmdGrabSnack(NetworkConnectionToClient sender = null)
        {
            // Every check and the charge happen server-side, so the client's CanInteract of always
            // true does not bypass anything.
            if (!ServerReach.Near(sender, transform.position)) return;
            var econ = sender.identity.GetComponent<PlayerEconomy>();
            if (econ == null) return;
            if (econ.ServerTrySpend(snackPrice)) TargetAte(sender);
            else TargetBroke(sender);
        }

        [TargetRpc]
        void TargetAte(NetworkConnectionToClient target) => PlayerHighEffect.Local?.OnAte();

        [TargetRpc]
        void TargetBroke(NetworkConnectionToClient target) =>
            HudNotice.Show("Not enough cash for snacks.");
    }
}
