using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Bikes;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// Looks out from the player's camera and, whatever they're pointing at
    /// that says IInteractable, hands the prompt up to the HUD and feeds
    /// the key-down/held/release events back to it.
    ///
    /// Targeting is deliberately forgiving (see FindTarget): small props
    /// are hard to hit dead centre, so an exact crosshair hit isn't required.
    /// </summary>
    public class PlayerInteractor : NetworkBehaviour
    {
        [SerializeField] private float interactRange = 3f;
        [SerializeField] private LayerMask interactMask = ~0;

        public static PlayerInteractor Local { get; private set; }

        public string CurrentPrompt { get; private set; }

        Camera cam;
        IInteractable current;
        bool holding;

        /// <summary>
        /// Shared static buffers: SphereCastNonAlloc and OverlapSphereNonAlloc return at most 32
        /// and 24 hits, and any extra are dropped without notice.
        /// </summary>
        private static readonly RaycastHit[] castHits = new RaycastHit[32];
        private static readonly Collider[] nearby = new Collider[24];
        private static readonly IComparer<RaycastHit> ByDistance =
            Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

        /// <summary>
        /// Extra reach on top of interactRange, so a target standing right
        /// against the player's own body isn't left just out of range.
        /// </summary>
        private const float ReachBonus = 0.7f;

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // Local is set only for the owning client's instance, and OnDestroy clears it only if
            // it still points here.
            Local = this;
            cam = GetComponentInChildren<Camera>(true);
        }

        void OnDestroy()
        {
            if (Local == this) Local = null;
        }

        void Update()
        {
            if (!isLocalPlayer || cam == null) return;
            // While riding, a bike is what answers E; don't let the
            // interactor also grab whatever happens to be under the seat.
            if (PlayerBikeRider.LocalRiding)
            {
                // Any held interaction is closed with OnInteractExit before the target is dropped,
                // so a target never sees Enter without a matching Exit.
                if (holding) { current?.OnInteractExit(this); holding = false; }
                current = null;
                CurrentPrompt = "[E] Get off the bike";
                return;
            }
            // While any menu is open, E is the menu's affair.
            if (UiFocus.IsOpen)
            {
                if (holding) { current?.OnInteractExit(this); holding = false; }
                current = null;
                CurrentPrompt = null;
                return;
            }
            // The target is refreshed before input is read, so an E press always goes to this
            // frame's target.
            UpdateTarget();
            HandleInput();
        }

        /// <summary>
        /// Three checks in order. Plain crosshair raycast first. Then a
        /// sphere cast forward with a 0.4m radius, so a prop still registers
        /// when you're not dead centre on it. Then an overlap sphere just in
        /// front of the camera, scoring each interactable by how directly
        /// you face it and how close it is.
        /// </summary>
        IInteractable FindTarget()
        {
            Vector3 origin = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            float range = interactRange + ReachBonus;

            if (Physics.Raycast(origin, forward, out RaycastHit hit, range, interactMask,
                QueryTriggerInteraction.Collide))
            {
                var i = hit.collider.GetComponentInParent<IInteractable>();
                if (i != null && i.CanInteract(this)) return i;
            }

            int castCount = Physics.SphereCastNonAlloc(origin, 0.4f, forward, castHits, range,
                interactMask, QueryTriggerInteraction.Collide);
            // NonAlloc results come back unordered; sorting them lets the nearest blocking wall
            // cut off everything behind it.
            Array.Sort(castHits, 0, castCount, ByDistance);
            for (int i = 0; i < castCount; i++)
            {
                RaycastHit h = castHits[i];
                Collider c = h.collider;
                // Skips colliders on the player's own body, which the cast would otherwise hit
                // first.
                if (c == null || c.transform.IsChildOf(transform)) continue;
                var iact = c.GetComponentInParent<IInteractable>();
                if (iact != null)
                {
                    if (iact.CanInteract(this)) return iact;
                    continue;
                }
                // Solid geometry in front blocks anything behind it. Hits at
                // (almost) zero distance, where the cast starts inside a
                // collider, don't count as blocking.
                if (!c.isTrigger && h.distance > 0.05f) break;
            }

            int overlapCount = Physics.OverlapSphereNonAlloc(
                origin + forward * 0.6f, 1.1f, nearby, interactMask, QueryTriggerInteraction.Collide);
            IInteractable best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < overlapCount; i++)
            {
                Collider c = nearby[i];
                if (c == null || c.transform.IsChildOf(transform)) continue;
                var iact = c.GetComponentInParent<IInteractable>();
                if (iact == null || !iact.CanInteract(this)) continue;
                Vector3 toward = c.bounds.center - origin;
                // The score rewards facing (dot product times 2, range -2 to 2) and loses 0.1 per
                // metre. Facing dead on from 1m scores 2 - 0.1 = 1.9, while a target 60° off at 1m
                // scores 1 - 0.1 = 0.9.
                float score = Vector3.Dot(toward.normalized, forward) * 2f - toward.magnitude * 0.1f;
                // Anything at or below 0.2 is ignored, which drops objects off to the side or
                // behind the camera.
                if (score <= 0.2f) continue;
                if (score > bestScore) { bestScore = score; best = iact; }
            }
            return best;
        }

        void UpdateTarget()
        {
            IInteractable found = FindTarget();
            if (found != current)
            {
                if (holding)
                {
                    // Switching targets while E is held closes the old one first, so
                    // OnInteractHeld never goes to a target that has not had OnInteractEnter.
                    current?.OnInteractExit(this);
                    holding = false;
                }
                current = found;
            }

            CurrentPrompt = current?.InteractPrompt;
        }

        void HandleInput()
        {
            if (Keyboard.current == null || current == null) return;

            if (Keyboard.current.eKey.wasPressedThisFrame)
            {
                // If a bike already used this E press, don't also interact.
                if (PlayerBikeRider.EHandledThisFrame) return;
                // holding is set before OnInteractEnter, so a later Held or Exit call always pairs
                // with this press.
                holding = true;
                current.OnInteractEnter(this);
            }
            else if (holding && Keyboard.current.eKey.isPressed)
            {
                current.OnInteractHeld(this, Time.deltaTime);
            }
            else if (holding && Keyboard.current.eKey.wasReleasedThisFrame)
            {
                holding = false;
                current.OnInteractExit(this);
            }
        }
    }
}
