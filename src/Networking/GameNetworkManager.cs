using Mirror;
using UnityEngine;
using ValviRo.Admin;
using ValviRo.Avatar;
using ValviRo.Bikes;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.World;

namespace ValviRo.Networking
{
    /// <summary>
    /// The game's network manager over KCP. No prefab assets exist, so the player object is built
    /// here in code as an inactive template; the server spawns the sleep clock when it starts and
    /// frees a player's save key when they leave.
    /// </summary>
    public class GameNetworkManager : NetworkManager
    {
        /// <summary>Player capsule: 1.8 m tall, eyes at 1.65 m.</summary>
        private const float Height = 1.8f;
        private const float EyeHeight = 1.65f;

        public override void Awake()
        {
            base.Awake();
            if (singleton != this) return;
            GameObject tray = BuildTray();
            spawnPrefabs.Add(tray);
            playerPrefab = BuildPlayer();
            playerPrefab.GetComponent<PlayerTrayDeploy>().TrayPrefab = tray;
        }

        /// <summary>
        /// The player template. It stays inactive, so its scripts wake only in the spawned copies,
        /// all parts present by then: Awake methods cache their siblings.
        /// </summary>
        private GameObject BuildPlayer()
        {
            var player = new GameObject("Player");
            player.SetActive(false);
            player.transform.SetParent(transform, false);
            player.AddComponent<NetworkIdentity>();
            var body = player.AddComponent<CharacterController>();
            body.height = Height;
            body.radius = 0.35f;
            body.center = new Vector3(0f, Height * 0.5f, 0f);

            var eyes = new GameObject("PlayerCamera");
            eyes.transform.SetParent(player.transform, false);
            eyes.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            var cam = eyes.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.05f;
            eyes.AddComponent<AudioListener>();

            player.AddComponent<NetworkTransformReliable>();
            player.AddComponent<PlayerController>();
            player.AddComponent<PlayerAvatar>();
            player.AddComponent<PlayerInteractor>();
            player.AddComponent<PlayerSmoking>();
            player.AddComponent<PlayerStoned>();
            player.AddComponent<PlayerHighEffect>();
            player.AddComponent<PlayerEconomy>();
            player.AddComponent<PlayerGrants>();
            player.AddComponent<PlayerAdmin>();
            player.AddComponent<PlayerGift>();
            player.AddComponent<PlayerBikeRider>();
            player.AddComponent<PlayerTrayDeploy>();
            player.AddComponent<ValviRo.Phone.Phone>();
            player.AddComponent<PlayerInventory>();
            player.AddComponent<PlayerStats>();
            player.AddComponent<PlayerCarry>();
            return player;
        }

        /// <summary>
        /// The portable rolling tray R sets down: a board 60 x 40 cm that a player can roll on and
        /// carry, well inside the room PlayerTrayDeploy checks for.
        /// </summary>
        private GameObject BuildTray()
        {
            var tray = new GameObject("PortableTray");
            tray.SetActive(false);
            tray.transform.SetParent(transform, false);
            tray.AddComponent<NetworkIdentity>();
            var board = tray.AddComponent<BoxCollider>();
            board.center = new Vector3(0f, 0.015f, 0f);
            board.size = new Vector3(0.6f, 0.03f, 0.4f);
            tray.AddComponent<Carryable>();
            tray.AddComponent<ValviRo.Interaction.Tray.RollingTray>();

            GameObject look = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(look.GetComponent<Collider>());
            look.name = "Board";
            look.transform.SetParent(tray.transform, false);
            look.transform.localPosition = board.center;
            look.transform.localScale = board.size;
            GearModels.TrayMaterials(GearDatabase.Get(GearDatabase.DefaultTray), out Material surface, out Material rim);
            look.GetComponent<Renderer>().sharedMaterial = surface;
            return tray;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            var clock = new GameObject("SleepClock");
            clock.AddComponent<NetworkIdentity>();
            clock.AddComponent<SleepClock>();
            NetworkServer.Spawn(clock);
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // The key is freed so the same player can claim it again when they come back.
            SaveKeys.Release(conn);
            base.OnServerDisconnect(conn);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            SaveKeys.Clear();
        }

        public override void OnClientDisconnect()
        {
            base.OnClientDisconnect();
            // Only a client that never reached a host here ends up disconnected on its own.
            if (!NetworkServer.active) MainMenuController.Show("Could not connect to " + networkAddress + ".");
        }
    }
}
