using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// A telescope: stand at it and look through it. The view zooms in and
    /// movement is locked until you step away (E again, Esc or Space).
    /// </summary>
    public class Telescope : MonoBehaviour, IInteractable
    {
        [SerializeField] private float zoom = 0.16f;

        private PlayerController user;
        private bool looking;

        public string InteractPrompt => looking ? "[E] Step away" : "[E] Look through the telescope";

        public bool CanInteract(PlayerInteractor interactor) => true;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (looking) { StopLooking(); return; }
            StartLooking(interactor.GetComponent<PlayerController>());
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        private void StartLooking(PlayerController player)
        {
            if (player == null) return;
            user = player;
            looking = true;
            // The lock is keyed by this telescope so releasing it doesn't lift locks held by
            // others.
            user.LockMovement(this, true);
            user.SetZoom(zoom);
            GameAudio.Play("pickup", 0.5f, 1f);
            HudNotice.Show("Through the telescope - look around. [E] or [Esc] to step away.");
        }

        private void StopLooking()
        {
            looking = false;
            if (user != null)
            {
                user.LockMovement(this, false);
                // A zoom of 1 restores the normal view; 0.16 narrows it sharply.
                user.SetZoom(1f);
            }
            // The user is cleared even when already destroyed, so a later look starts fresh.
            user = null;
        }

        private void Update()
        {
            if (!looking) return;

            Keyboard keyboard = Keyboard.current;
            // Esc and Space also step away, alongside E through OnInteractEnter.
            if (keyboard != null && (keyboard.escapeKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame))
                StopLooking();
        }

        // Never leave the player zoomed or frozen if the telescope is disabled
        // or destroyed.
        private void OnDisable()
        {
            if (looking) StopLooking();
        }
    }
}
