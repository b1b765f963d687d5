using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Audio;
using ValviRo.Bikes;
using ValviRo.Player;

namespace ValviRo.Interaction
{
    /// <summary>
    /// R sets the player's own rolling tray down, or packs it away again.
    /// One tray per player; the server keeps track of it by its net id.
    ///
    /// Aims where you're looking, falling back to just in front of you if
    /// the look-target is out of reach or isn't flat enough to stand on.
    /// </summary>
    public class PlayerTrayDeploy : NetworkBehaviour
    {
        [SerializeField] private GameObject trayPrefab;
        public GameObject TrayPrefab { get => trayPrefab; set => trayPrefab = value; }

        /// <summary>
        /// A value of 0 means no tray is out, since HasTrayOut and every server check read 0 that
        /// way.
        /// </summary>
        [SyncVar]
        uint trayNetId;

        const float Reach = 5.5f;

        public bool HasTrayOut => trayNetId != 0;

        void Update()
        {
            if (!isLocalPlayer || UiFocus.IsOpen || PlayerBikeRider.LocalRiding) return;
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.rKey.wasPressedThisFrame) RequestToggle();
        }

        public void RequestToggle()
        {
            // Default spot 1.6m ahead; the camera hit replaces it only within 5.5m and on a
            // surface whose normal.y is above 0.6, about 53° of slope at most.
            Vector3 point = transform.position + transform.forward * 1.6f;
            var pc = GetComponent<PlayerController>();
            if (pc != null && pc.PlayerCamera != null)
            {
                Transform camT = pc.PlayerCamera.transform;
                if (Physics.Raycast(camT.position, camT.forward, out RaycastHit hit, Reach,
                    ~0, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.6f)
                {
                    point = hit.point;
                }
            }
            // Yaw is the body's, so the tray faces the same way the player does.
            CmdToggleTray(point, transform.eulerAngles.y);
        }

        [Command]
        void CmdToggleTray(Vector3 point, float yaw)
        {
            if (trayNetId != 0)
            {
                // If the tracked tray is already gone, the id is still cleared below, so the
                // player can set down a new one.
                if (NetworkServer.spawned.TryGetValue(trayNetId, out NetworkIdentity existing) && existing != null)
                {
                    // Don't yank it out from under whoever's carrying it right
                    // now: put it down first (G).
                    var existingCarry = existing.GetComponent<Carryable>();
                    if (existingCarry != null && existingCarry.IsCarried)
                    {
                        TargetNotice("Put your tray down first (G).", false);
                        return;
                    }
                    NetworkServer.Destroy(existing.gameObject);
                }
                // Cleared after the destroy, or straight away if the tray no longer exists.
                trayNetId = 0;
                TargetNotice("You packed your rolling tray away.", true);
                return;
            }

            if (trayPrefab == null) return;

            // Don't trust the client's aim point blindly either: measured
            // from the server's own record of where they actually are.
            if ((point - transform.position).sqrMagnitude > 64f)
                point = transform.position + transform.forward * 1.6f;

            // Find the ground under the aimed point; it has to be flat enough.
            if (!Physics.Raycast(point + Vector3.up * 1.2f, Vector3.down, out RaycastHit ground, 3f,
                ~0, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.6f)
            {
                TargetNotice("No flat spot to set the tray down here.", false);
                return;
            }

            // Raised 0.016m above the hit point so the tray's base does not sit inside the ground.
            Vector3 dropPoint = ground.point + Vector3.up * 0.016f;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);

            // Check that the spot has room for the tray.
            foreach (Collider c in Physics.OverlapBox(
                dropPoint + Vector3.up * 0.16f,
                new Vector3(0.5f, 0.1f, 0.32f),
                rotation,
                ~0,
                QueryTriggerInteraction.Ignore))
            {
                // Hits on the player's own hierarchy are skipped, so the player's own collider
                // never blocks the spot.
                if (c.transform.root == transform.root) continue;
                TargetNotice("Something is in the way.", false);
                return;
            }

            GameObject tray = Instantiate(trayPrefab, dropPoint, rotation);
            NetworkServer.Spawn(tray);
            trayNetId = tray.GetComponent<NetworkIdentity>().netId;
            TargetNotice("You set down your rolling tray. [E] to roll, [G] to carry it, [R] to pack it away.", true);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // When the server stops, the tray is removed as well, so the player never leaves
            // behind an orphaned tray.
            if (trayNetId != 0 && NetworkServer.spawned.TryGetValue(trayNetId, out NetworkIdentity tray) && tray != null)
                NetworkServer.Destroy(tray.gameObject);
            trayNetId = 0;
        }

        [TargetRpc]
        void TargetNotice(string message, bool good)
        {
            GameAudio.Play(good ? "pickup" : "error", 0.6f, 1f);
            HudNotice.Show(message);
        }
    }
}
