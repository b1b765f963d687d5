using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Bikes;
using ValviRo.Effects;
using ValviRo.Interaction;

namespace ValviRo.Player
{
    /// <summary>
    /// The G key. A joint in hand goes to the player in front first; otherwise G picks up the
    /// carryable thing in view, or puts down the one being carried. The server moves the object;
    /// who carries what is synced, so the owner knows before mounting a bike.
    /// </summary>
    public class PlayerCarry : NetworkBehaviour
    {
        private const float Reach = 2.6f;

        [SyncVar] private uint carriedNetId;

        private PlayerSmoking smoking;
        private Camera cam;

        /// <summary>True while carrying something.</summary>
        public bool IsHolding => carriedNetId != 0;

        private void Awake()
        {
            smoking = GetComponent<PlayerSmoking>();
            cam = GetComponentInChildren<Camera>(true);
        }

        private void Update()
        {
            if (!isLocalPlayer || UiFocus.IsOpen || PlayerBikeRider.LocalRiding) return;
            Keyboard kb = Keyboard.current;
            if (kb == null || !kb.gKey.wasPressedThisFrame) return;
            // Passing the joint wins; it declines when nobody is in front.
            if (smoking != null && smoking.TryPassOnG()) return;
            if (IsHolding) { CmdDrop(); return; }
            Carryable target = InView();
            if (target != null) CmdPickUp(target.netIdentity);
        }

        /// <summary>The carryable the camera looks at within reach, not part of this player.</summary>
        private Carryable InView()
        {
            if (cam == null) return null;
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, Reach, ~0, QueryTriggerInteraction.Collide))
                return null;
            if (hit.collider.transform.IsChildOf(transform)) return null;
            return hit.collider.GetComponentInParent<Carryable>();
        }

        [Command]
        private void CmdPickUp(NetworkIdentity target)
        {
            if (IsHolding || target == null) return;
            Carryable carryable = target.GetComponent<Carryable>();
            if (carryable == null || carryable.IsCarried) return;
            // The client picked the target, so the server checks the distance.
            if ((target.transform.position - transform.position).sqrMagnitude > (Reach + 1f) * (Reach + 1f)) return;
            carryable.ServerPickUp(netId);
            carriedNetId = target.netId;
        }

        [Command]
        private void CmdDrop() => ServerDrop();

        [Server]
        private void ServerDrop()
        {
            if (carriedNetId != 0 && NetworkServer.spawned.TryGetValue(carriedNetId, out NetworkIdentity carried) && carried != null)
                carried.GetComponent<Carryable>()?.ServerDrop(netIdentity);
            carriedNetId = 0;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Leaving puts down whatever was carried.
            ServerDrop();
        }
    }
}
