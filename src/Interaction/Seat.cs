using UnityEngine;
using ValviRo.Avatar;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    // Furniture you can sit on, with one or more slots spaced along the
    // collider's longest axis. Sitting takes the free slot closest to the local
    // avatar. Each slot also gives a stand-up point in front of it.
    public class Seat : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Slots are numbered from one end of the seat's longest horizontal axis to the other.
        /// </summary>
        [SerializeField] private int slots = 1;
        [SerializeField] private float spacing = 0.7f;
        [SerializeField] private float seatHeightOffset;
        [SerializeField] private Transform faceToward;

        private Collider seatCollider;

        public string InteractPrompt => "[E] Sit";

        private void Awake() => seatCollider = GetComponentInChildren<Collider>();

        public bool CanInteract(PlayerInteractor interactor)
        {
            PlayerAvatar local = PlayerAvatar.Local;
            // The slot scan also runs here, so a fully occupied seat shows no prompt at all.
            return local != null && !local.IsSitting && NearestFreeSlot(local.transform.position) >= 0;
        }

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            PlayerAvatar local = PlayerAvatar.Local;
            if (local == null) return;

            int slot = NearestFreeSlot(local.transform.position);
            if (slot < 0)
            {
                HudNotice.Show("That seat is taken.");
                return;
            }

            local.TrySit(this, slot);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        // The sitter faces the side of the seat that faceToward lies on; a
        // single seat faces faceToward directly.
        public bool GetSlot(int index, out Vector3 rootPosition, out float yaw, out Vector3 standPosition)
        {
            rootPosition = transform.position;
            standPosition = transform.position;
            yaw = 0f;

            if (seatCollider == null) seatCollider = GetComponentInChildren<Collider>();
            if (seatCollider == null || index < 0 || index >= slots) return false;

            Bounds bounds = seatCollider.bounds;
            // On a tie in size the x axis counts as the long one.
            bool xLong = bounds.size.x >= bounds.size.z;
            Vector3 along = xLong ? Vector3.right : Vector3.forward;
            Vector3 away = xLong ? Vector3.forward : Vector3.right;

            Vector3 face = away;
            Vector3 center = bounds.center;
            if (faceToward != null)
            {
                float side = Vector3.Dot(faceToward.position - center, away);
                // Multi-slot seats face straight out of one long side, whichever side faceToward
                // lies on.
                face = away * (side >= 0f ? 1f : -1f);

                // A single seat sits square on whichever front it's pointed at.
                if (slots == 1)
                {
                    Vector3 toAnchor = faceToward.position - center;
                    toAnchor.y = 0f;
                    // Anchors within 10 cm of the centre keep the side-based facing to avoid
                    // normalising a near-zero vector.
                    if (toAnchor.sqrMagnitude > 0.01f) face = toAnchor.normalized;
                }
            }

            // The slots are centred on the bounds: with 3 slots and 0.7 spacing they sit at -0.7,
            // 0 and 0.7.
            float lateral = (index - (slots - 1) * 0.5f) * spacing;
            float seatY = bounds.min.y + seatHeightOffset;

            // The root sits slightly back from the facing direction; the stand
            // point is in front of the seat, a little above it.
            Vector3 rootXZ = new Vector3(center.x, seatY, center.z) + along * lateral - face * 0.04f;
            rootPosition = rootXZ;
            standPosition = rootXZ + face * 0.9f + Vector3.up * 0.05f;
            // Yaw is measured from world +Z toward +X, matching Unity's Y rotation.
            yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            return true;
        }

        private int NearestFreeSlot(Vector3 fromPosition)
        {
            int best = -1;
            float bestDist = float.MaxValue;

            for (int i = 0; i < slots; i++)
            {
                if (!GetSlot(i, out Vector3 root, out _, out _)) continue;
                // Occupancy is read from avatar positions, not stored, so it needs no reset when
                // someone leaves.
                if (IsOccupied(root)) continue;

                float d = (root - fromPosition).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }

            return best;
        }

        // A slot is taken if any seated avatar is still on top of it, so it can
        // be used again the instant the sitter stands up.
        private static bool IsOccupied(Vector3 slotPosition)
        {
            for (int i = 0; i < PlayerAvatar.All.Count; i++)
            {
                PlayerAvatar avatar = PlayerAvatar.All[i];
                if (avatar == null || !avatar.IsSitting) continue;

                Vector3 offset = avatar.transform.position - slotPosition;
                offset.y = 0f;
                // 0.09 is 0.3 squared, comparing horizontal distance only.
                if (offset.sqrMagnitude < 0.09f) return true; // within 30cm of the seat
            }
            return false;
        }
    }
}
