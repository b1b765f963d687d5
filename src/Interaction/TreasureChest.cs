/*
 * Runs a chest that pays a random amount once and then stays empty until a server-side timer
 * refills it. A client's interaction sends CmdOpen to the server, which checks reach, credits the
 * sender's PlayerEconomy, sets the synced isOpen flag and tells only that sender the amount.
 * Update runs on every instance: its ServerTick part acts only on the server, clearing isOpen once
 * refillAt passes, while every copy eases the lid toward the isOpen state it sees.
 */
using System;
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// The small old world's chest. Open it for a random $40-$90, then it sits empty
    /// for <see cref="refillSeconds"/> before another one is waiting. Server picks the
    /// amount and decides when the next one refills.
    /// </summary>
    public class TreasureChest : NetworkBehaviour, IInteractable
    {
        [SerializeField] private int minReward = 40, maxReward = 90;
        [SerializeField] private float refillSeconds = 240f;
        [SerializeField] private Transform lidPivot;
        [SyncVar(hook = nameof(OnOpenChanged))] private bool isOpen;

        /// <summary>
        /// Not synced; only the server's copy is set and checked.
        /// </summary>
        private float refillAt;
        private float lidAngle;

        public string InteractPrompt => isOpen ? "The chest is empty (it refills after a while)" : "[E] Open the old chest";

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Checked against this client's synced copy, so an empty chest shows a local notice
            // without contacting the server.
            if (isOpen)
            {
                HudNotice.Show("Just dust and cobwebs. Try again later.");
                return;
            }
            CmdOpen();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdOpen(NetworkConnectionToClient sender = null)
        {
            // The server re-checks isOpen, so two clients racing to open the same chest get only
            // one payout.
            if (isOpen || !ServerReach.Near(sender, transform.position, ServerReach.Default)) return;
            var econ = sender.identity.GetComponent<PlayerEconomy>();
            if (econ == null) return;

            // Integer Random.Range excludes its upper bound, so the +1 makes maxReward reachable:
            // 40 to 90 inclusive.
            int amount = UnityEngine.Random.Range(minReward, maxReward + 1);
            econ.ServerAddMoney(amount);
            isOpen = true;
            refillAt = Time.time + refillSeconds;
            TargetFound(sender, $"You found ${amount} in an old chest!");
        }

        [TargetRpc]
        private void TargetFound(NetworkConnectionToClient target, string message)
        {
            GameAudio.Play("cash", 0.9f);
            HudNotice.Show(message);
        }

        // ------------------------------------------------------------------- shared

        [ServerCallback]
        private void ServerTick()
        {
            if (!NetworkServer.active) return;
            if (isOpen && Time.time >= refillAt) isOpen = false;
        }

        private void OnOpenChanged(bool oldValue, bool newValue)
        {
            GameAudio.PlayAt(newValue ? "pickup" : "pop", transform.position, 0.6f);
        }

        private void Update()
        {
            ServerTick();
            if (lidPivot == null) return;
            float targetAngle = isOpen ? -105f : 0f;
            // Frame-rate independent smoothing: at 60 fps each frame closes about 11% of the
            // remaining gap to the target angle.
            lidAngle = Mathf.Lerp(lidAngle, targetAngle, 1f - Mathf.Exp(-7f * Time.deltaTime));
            lidPivot.localRotation = Quaternion.Euler(lidAngle, 0f, 0f);
        }
    }
}
