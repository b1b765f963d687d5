using Mirror;
using UnityEngine;

namespace ValviRo.Interaction
{
    /// <summary>
    /// Something a player can pick up and carry. Server-authed: while carried, the
    /// object follows its carrier every server frame (so late joiners see it too via
    /// NetworkTransform). Drop snaps it to the ground and turns its collider back on.
    /// </summary>
    [RequireComponent(typeof(NetworkTransformReliable))]
    public class Carryable : NetworkBehaviour
    {
        /// <summary>
        /// 0 means not carried. The hook keeps client colliders in step with this value.
        /// </summary>
        [SyncVar(hook = nameof(OnCarrierChanged))] private uint carrierNetId;

        public bool IsCarried => carrierNetId != 0;

        private Collider col;
        /// <summary>
        /// Half the renderer's vertical extent, or 0.25 without a renderer. Used to rest the object
        /// on the ground when dropped.
        /// </summary>
        private float halfHeight;

        private void Awake()
        {
            col = GetComponent<Collider>();
            var rend = GetComponentInChildren<Renderer>();
            halfHeight = rend != null ? rend.bounds.extents.y : 0.25f;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Sets the collider from the synced value at spawn, because SyncVar hooks don't fire
            // for the initial state.
            ApplyCollider();
        }

        // the server moves the object; NetworkTransform takes it from here
        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            if (carrierNetId == 0) return;
            // The carrier has despawned, so the object drops where it is.
            if (!NetworkServer.spawned.TryGetValue(carrierNetId, out var carrier) || carrier == null)
            {
                ServerDrop(null);
                return;
            }
            var t = carrier.transform;
            // Held 1.05 above and 0.8 in front of the carrier, facing the carrier's way.
            transform.SetPositionAndRotation(t.position + Vector3.up * 1.05f + t.forward * 0.8f, t.rotation);
        }

        [Server]
        public void ServerPickUp(uint carrierId)
        {
            if (col != null) col.enabled = false;
            carrierNetId = carrierId;
        }

        [Server]
        public void ServerDrop(NetworkIdentity carrier)
        {
            // Lands 1.2 in front of the carrier, or in place when there is no carrier. The ray
            // starts 2 above and reaches 8, so ground up to 6 below the drop point is found.
            // Otherwise the object sits at y = halfHeight.
            Vector3 at = transform.position;
            if (carrier != null) at = carrier.transform.position + carrier.transform.forward * 1.2f;
            // settle on whatever's below
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var hit, 8f, ~0, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y + halfHeight;
            else
                at.y = halfHeight;
            // Keeps only the yaw, so the object lands upright.
            transform.SetPositionAndRotation(at, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            if (col != null) col.enabled = true;
            carrierNetId = 0;
        }

        private void OnCarrierChanged(uint oldValue, uint newValue) => ApplyCollider();

        private void ApplyCollider()
        {
            if (col != null) col.enabled = carrierNetId == 0;
        }
    }
}
