using UnityEngine;

namespace ValviRo.Interaction
{
    // Anything the player can look at and use.
    public interface IInteractable
    {
        string InteractPrompt { get; }

        // Whether interaction is currently allowed.
        bool CanInteract(PlayerInteractor interactor);

        void OnInteractEnter(PlayerInteractor interactor);
        /// <summary>
        /// deltaTime lets an implementer accumulate hold progress independent of frame rate.
        /// </summary>
        void OnInteractHeld(PlayerInteractor interactor, float deltaTime);
        void OnInteractExit(PlayerInteractor interactor);
    }
}
