using UnityEngine;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    // A simple door - one panel swinging on its pivot. Two modes, picked per
    // door in the inspector: automatic (opens when anyone's near), or manual
    // (E toggles it). The swing is computed locally on each client.
    public class SwingDoor : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Negative values swing the door the other way; the door eases toward this angle relative
        /// to its starting yaw.
        /// </summary>
        [SerializeField] private float openAngle = -100f;

        // Automatic mode: open when a player is within autoRadius of
        // centerOffset.
        [SerializeField] private bool autoOpen = true;
        [SerializeField] private float autoRadius = 3.4f;
        /// <summary>
        /// closeRadius sits above autoRadius so a manual door doesn't close while the player is
        /// still near it.
        /// </summary>
        [SerializeField] private float closeRadius = 6f;
        [SerializeField] private Vector3 centerOffset = new Vector3(0.7f, 1.1f, 0f);

        [SerializeField] private string prompt = "Door";

        private float baseYaw;
        private float angle;
        private bool pressedOpen;
        private bool wasOpen;

        public string InteractPrompt => (pressedOpen ? "[E] Close " : "[E] Open ") + prompt;

        /// <summary>
        /// Automatic doors refuse interaction so E never fights the proximity logic.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !autoOpen;

        public void OnInteractEnter(PlayerInteractor interactor) => pressedOpen = !pressedOpen;

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        /// <summary>
        /// The rest yaw is captured once so the swing is always applied relative to the placed
        /// rotation.
        /// </summary>
        private void Awake() => baseYaw = transform.localEulerAngles.y;

        private void Update()
        {
            PlayerInteractor local = PlayerInteractor.Local;
            bool open = false;

            Vector3 anchor = transform.TransformPoint(centerOffset);
            if (autoOpen)
            {
                for (int i = 0; i < PlayerAvatar.All.Count && !open; i++)
                {
                    PlayerAvatar avatar = PlayerAvatar.All[i];
                    // One unit is added to each avatar position so distance is measured from about
                    // chest height, matching centerOffset's height.
                    if (avatar != null && Vector3.Distance(avatar.transform.position + Vector3.up, anchor) < autoRadius)
                        open = true;
                }
                // Nobody found among the avatars, fall back to the local interactor.
                if (!open && local != null)
                    open = Vector3.Distance(local.transform.position + Vector3.up, anchor) < autoRadius;
            }
            else if (local != null)
            {
                // A manually opened door closes once the local player walks beyond closeRadius.
                float localDistance = Vector3.Distance(local.transform.position + Vector3.up, anchor);
                if (pressedOpen && localDistance > closeRadius) pressedOpen = false;
                open = pressedOpen;
            }

            // The sound plays only when the open state flips, not every frame of movement.
            if (open != wasOpen)
            {
                wasOpen = open;
                GameAudio.PlayAt("door", transform.position, 0.35f, 1f);
            }

            // At 240 degrees per second a full 100 degree swing takes about 0.4 seconds.
            angle = Mathf.MoveTowards(angle, open ? openAngle : 0f, 240f * Time.deltaTime);
            Vector3 e = transform.localEulerAngles;
            transform.localRotation = Quaternion.Euler(e.x, baseYaw + angle, e.z);
        }
    }
}
