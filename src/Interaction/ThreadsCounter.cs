/*
 * Opens the Threads store as a non-standalone window when the counter is used.
 */
using UnityEngine;
using ValviRo.UI;

namespace ValviRo.Interaction
{
    // The Surf & Threads sales counter. Interacting opens the Threads store.
    public class ThreadsCounter : MonoBehaviour, IInteractable
    {
        public string InteractPrompt => "[E] Browse Surf & Threads";

        /// <summary>
        /// Refused while either window is open, so a second menu never opens over the first.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !StoreUI.IsOpen && !ListMenuUI.IsOpen;

        public void OnInteractEnter(PlayerInteractor interactor) => StoreUI.Show(StoreUI.Kind.Threads, standalone: false);

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
    }
}
