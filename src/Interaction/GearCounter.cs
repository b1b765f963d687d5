/*
 * Two local-only interactables that use no networking. GearCounter opens the gear shop UI unless
 * another store or list menu is open. HouseDoor plays a door sound and moves the interacting
 * player to a destination transform with a set yaw, doing the teleport inside a screen fade
 * transition. HouseDoor is unavailable with no destination set or while a fade is already running.
 */
using UnityEngine;
using ValviRo.UI;

namespace ValviRo.Interaction
{
    /// <summary>Store front counter - opens the gear shop.</summary>
    public class GearCounter : MonoBehaviour, IInteractable
    {
        [SerializeField] string shopName = "Smoke Shack";
        public string InteractPrompt => "[E] Browse the " + shopName;
        public bool CanInteract(PlayerInteractor interactor) => !StoreUI.IsOpen && !ListMenuUI.IsOpen;
        public void OnInteractEnter(PlayerInteractor interactor) => GearShopUI.Show(false);
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
    }

    /// <summary>Door: fades the screen and teleports the player to the destination.</summary>
    public class HouseDoor : MonoBehaviour, IInteractable
    {
        [SerializeField] string prompt = "[E] Open door";
        [SerializeField] Transform destination;
        [SerializeField] float destinationYaw;

        public string InteractPrompt => prompt;
        /// <summary>
        /// Blocking during a running fade stops repeated presses from stacking transitions.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => destination != null && !UI.ScreenFade.IsRunning;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (destination == null) return;
            var controller = interactor.GetComponent<Player.PlayerController>();
            if (controller == null) return;
            Audio.GameAudio.Play("door");
            // Position and yaw are copied now, so the teleport run later by the fade uses the
            // values from the moment of the press.
            Vector3 target = destination.position;
            float yaw = destinationYaw;
            UI.ScreenFade.Transition(() => controller.Teleport(target, yaw));
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
    }
}
