/*
 * Moves a paying player between shuttle stops. Every enabled stop joins one static list, which is
 * kept sorted by name. Interacting opens a menu of all the other stops, and the row the player
 * picks is turned back into a list index and sent to CmdRide. The server reads that index against
 * its own list, so client and server must hold the same stops in the same order. After checking
 * reach and the index and taking the fare, the server sends the landing pose to that client only,
 * which closes the menu and teleports behind a fade.
 */
using Mirror;
using UnityEngine;
using ValviRo.Audio;
using ValviRo.Economy;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Interaction
{
    /// <summary>
    /// Island shuttle. Every enabled stop registers itself. Pick another stop from the
    /// list, pay the fare, and you're moved to that stop through the screen fade.
    /// </summary>
    public class BusStop : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Used as the sort key, the menu label and the arrival notice.
        /// </summary>
        [SerializeField] private string stopName = "Bus Stop";
        /// <summary>
        /// Optional; when unset, riders land on the stop's own transform.
        /// </summary>
        [SerializeField] private Transform arrival;

        private const int Fare = 2;

        /// <summary>
        /// Shared by all instances and holds only enabled stops: OnEnable adds and OnDisable
        /// removes.
        /// </summary>
        private static readonly System.Collections.Generic.List<BusStop> Stops = new System.Collections.Generic.List<BusStop>();

        public string StopName => stopName;
        public static System.Collections.Generic.IReadOnlyList<BusStop> All => Stops;

        public string InteractPrompt => "[E] Bus stop - " + stopName;

        private void OnEnable()
        {
            if (!Stops.Contains(this)) Stops.Add(this);
            // Ordinal sort orders by character code, so "Zoo" comes before "airport". Stops with
            // the same name have no fixed order relative to each other.
            Stops.Sort((a, b) => string.CompareOrdinal(a.stopName, b.stopName));
        }

        private void OnDisable() => Stops.Remove(this);

        public bool CanInteract(PlayerInteractor interactor) => !ListMenuUI.IsOpen && !ScreenFade.IsRunning;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // every other stop is a destination
            var rows = new System.Collections.Generic.List<ListMenuUI.Row>();
            // Maps each menu row to a registry index. For example, with Stops [A, B, C] and this
            // stop being B, the rows are A and C and the indices are [0, 2], so picking row 1
            // rides to C.
            var indices = new System.Collections.Generic.List<int>();
            for (int i = 0; i < Stops.Count; i++)
            {
                if (Stops[i] == this) continue;
                rows.Add(new ListMenuUI.Row { label = Stops[i].stopName, hint = "Shuttle", right = "$" + Fare, enabled = true });
                indices.Add(i);
            }
            var wallet = interactor.GetComponent<PlayerEconomy>();
            // The last callback gives the menu the current money, or 0 when the player has no
            // PlayerEconomy.
            ListMenuUI.Show("Island Shuttle", "You are at: " + stopName,
                rows.ToArray(),
                pick => CmdRide(indices[pick]),
                () => wallet != null ? wallet.Money : 0);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        // ---- server ----

        [Command(requiresAuthority = false)]
        private void CmdRide(int destination, NetworkConnectionToClient sender = null)
        {
            // Reach here is a fixed radius of 10.
            if (!ServerReach.Near(sender, transform.position, 10f)) return;
            // Rejects indexes outside the list and rides to the current stop.
            if (destination < 0 || destination >= Stops.Count || Stops[destination] == this) return;

            var wallet = sender.identity.GetComponent<PlayerEconomy>();
            // A missing wallet or a failed spend sends the "short" message and stops the ride.
            if (wallet == null || !wallet.ServerTrySpend(Fare))
            {
                TargetMessage(sender, "Fare is $" + Fare + " - you're a bit short.");
                return;
            }
            var dest = Stops[destination];
            Transform land = dest.arrival != null ? dest.arrival : dest.transform;
            // Only the yaw of the landing transform is sent, so the rider ends up upright.
            TargetRide(sender, land.position, land.eulerAngles.y, dest.stopName);
        }

        [TargetRpc]
        private void TargetRide(NetworkConnectionToClient target, Vector3 position, float yaw, string stopName)
        {
            GameAudio.Play("door", 0.4f, 1f);
            // The ride is on, so the shuttle list, which names the stop being left, goes away.
            ListMenuUI.Close();
            var controller = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerController>() : null;
            if (controller == null) return;
            // The teleport and the notice run inside the fade callback, while the screen is
            // covered.
            ScreenFade.Transition(() =>
            {
                controller.Teleport(position, yaw);
                HudNotice.Show("Next stop: " + stopName + ". Enjoy the island!");
            }, 0.45f);
        }

        [TargetRpc]
        private void TargetMessage(NetworkConnectionToClient target, string message) => HudNotice.Show(message);
    }
}
