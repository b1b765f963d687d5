/*
 * Lets a player hand one joint to another player they are looking at. The interactor calls
 * CanInteract and OnInteractEnter on the target's PlayerGift, which sends a command through the
 * giving player's own PlayerGift, naming the target. The server rechecks distance and stock, moves
 * one joint between the two inventories and counts the gift. It then sends a sound and a HUD
 * notice to each player's client.
 */
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// Pass a joint to the player your crosshair is on.
    /// </summary>
    public class PlayerGift : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Compared against squared distance, so the server limit is 20.25 in squared metres.
        /// </summary>
        const float MaxGiveDistance = 4.5f;

        PlayerAvatar avatar;

        public string InteractPrompt
        {
            get
            {
                string who = avatar != null && !string.IsNullOrEmpty(avatar.PlayerName)
                    ? avatar.PlayerName
                    : "them";
                return "[E] Pass a joint to " + who;
            }
        }

        void Awake()
        {
            avatar = GetComponent<PlayerAvatar>();
        }

        public bool CanInteract(PlayerInteractor interactor)
        {
            // This component sits on the target, so isLocalPlayer is true only when the target is
            // the local player's own avatar.
            if (isLocalPlayer) return false; // can't give to yourself
            PlayerInventory inv = interactor.GetComponent<PlayerInventory>();
            return inv != null && inv.JointCount > 0;
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Deliberately not a toggle or a hold: one clear tap, one joint.
            PlayerGift giver = interactor.GetComponent<PlayerGift>();
            // The command goes through the interactor's own PlayerGift rather than this one,
            // because a client can send commands only from an object it owns.
            if (giver != null) giver.CmdGiveJoint(this.netIdentity);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command]
        void CmdGiveJoint(NetworkIdentity target)
        {
            // Stops the giver from naming their own avatar as the target.
            if (target == null || target == this.netIdentity) return;

            // The client picks the target, so the server checks the distance.
            if ((target.transform.position - transform.position).sqrMagnitude
                > MaxGiveDistance * MaxGiveDistance) return;

            PlayerInventory mine = GetComponent<PlayerInventory>();
            PlayerInventory theirs = target.GetComponent<PlayerInventory>();
            if (mine == null || theirs == null || mine.JointCount == 0) return;

            string id = mine.PeekJoint(mine.PeekLastJointStrain());
            // The joint is removed from the giver before it is added to the receiver, so a failed
            // removal gives nothing.
            if (id == null || !mine.ServerConsumeJoint(id)) return;

            theirs.ServerAddJoint(id);

            // Relabelled only after the raw id is stored, so the label is used only in the
            // messages.
            id = JointId.Label(id, true);
            GetComponent<PlayerStats>()?.ServerAdd(StatKey.GiftsGiven, 1);

            string giverName = avatar != null ? avatar.PlayerName : "Someone";
            string receiverName = target.GetComponent<PlayerAvatar>()?.PlayerName ?? "them";
            TargetGave(connectionToClient, "You passed a " + id + " joint to " + receiverName + ".");
            if (target.connectionToClient != null)
                target.GetComponent<PlayerGift>()
                    ?.TargetReceived(target.connectionToClient, giverName + " passed you a " + id + " joint.");
        }

        [TargetRpc]
        void TargetGave(NetworkConnectionToClient target, string message)
        {
            GameAudio.Play("pickup", 0.6f, 1f);
            HudNotice.Show(message);
        }

        [TargetRpc]
        void TargetReceived(NetworkConnectionToClient target, string message)
        {
            GameAudio.Play("chime", 0.7f, 1f);
            HudNotice.Show(message);
        }
    }
}
