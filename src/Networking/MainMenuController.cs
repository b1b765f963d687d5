/*
 * Builds the title screen in code and starts play from it. Bootstrap adds one menu object after
 * the first scene loads. Its Awake creates a network manager with a KCP transport if none exists,
 * then builds the panel, which reads that manager's address. Host and Join store the typed name,
 * hide the menu by deactivating it, and start Mirror as host or client. Show reactivates the menu,
 * and OnEnable restores the panel and the avatar preview that OnDisable hid.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Player;
using ValviRo.UI;

namespace ValviRo.Networking
{
    /// <summary>
    /// The title screen: the game's name and version, the player's name and look (shown on the
    /// preview stage), Host, Join an address, and Quit. Created after the first scene loads, with
    /// the network manager when there is none; hidden while playing and shown again after leaving.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // A menu that already exists, such as one kept from an earlier load, is reused, so
            // there is never a second one.
            if (FindAnyObjectByType<MainMenuController>() != null) return;
            new GameObject("MainMenu").AddComponent<MainMenuController>();
        }

        private GameObject root;
        private InputField nameField;
        private InputField addressField;
        private Text presetLabel;
        private Text status;
        private RawImage preview;
        private PreviewStage stage;

        /// <summary>Brings the menu back, with a line saying why when there is one.</summary>
        public static void Show(string message = null)
        {
            if (Instance == null) return;
            Instance.gameObject.SetActive(true);
            // A null message clears any earlier status line instead of leaving it on screen.
            Instance.status.text = message ?? string.Empty;
            // The game locked the mouse for looking; the menu needs it back.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Awake()
        {
            Instance = this;
            // This has to come before Build, because Build reads
            // NetworkManager.singleton.networkAddress to fill the address field.
            if (NetworkManager.singleton == null)
            {
                var net = new GameObject("NetworkManager");
                net.AddComponent<kcp2k.KcpTransport>();
                net.AddComponent<GameNetworkManager>();
            }
            Build();
        }

        private void OnEnable()
        {
            // Root is null only before Build has run; later enables bring back the panel and
            // redraw the preview that OnDisable hid.
            if (root == null) return;
            root.SetActive(true);
            ShowPreset();
        }

        private void OnDisable()
        {
            if (root != null) root.SetActive(false);
            // The stage stays null until ShowPreset has fetched it.
            if (stage != null) stage.Hide();
        }

        private void OnDestroy()
        {
            // Instance is cleared only when it still points here; after that, Show does nothing.
            if (Instance == this) Instance = null;
        }

        private void Build()
        {
            Image dim = UiFactory.MakePanel(UiFactory.Overlay.transform, "MainMenu", new Color(0.03f, 0.05f, 0.06f, 0.92f));
            root = dim.gameObject;
            UiFactory.Stretch(dim.rectTransform, 0f);

            Image card = UiFactory.MakePanel(root.transform, "Card", UiFactory.PanelColor);
            // The card is shifted 240 left of centre so the preview, placed 380 right of centre,
            // sits beside it.
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-240f, 0f), new Vector2(640f, 900f));
            UiFactory.VerticalStack(card.rectTransform, 12f, 30);

            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, GameInfo.DisplayName, 52, TextAnchor.MiddleCenter, UiFactory.AccentColor), 70f);
            if (!string.IsNullOrEmpty(GameInfo.Stage))
                UiFactory.Fixed(UiFactory.MakeLabel(card.transform, GameInfo.Stage, 22, TextAnchor.MiddleCenter, GameInfo.StageColor), 28f);

            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, "Your name", 22, TextAnchor.MiddleLeft, Color.white), 28f);
            // Each edit goes straight to GameSettings, which saves the name to disk.
            nameField = UiFactory.MakeInputField(card.transform, GameSettings.PlayerName, "Enter a name", v => GameSettings.PlayerName = v, new Vector2(0f, 50f));
            nameField.characterLimit = 16;
            UiFactory.Fixed(nameField, 50f);

            presetLabel = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Fixed(presetLabel, 28f);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Change look", NextPreset, new Vector2(0f, 50f)), 50f);

            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Host a game", Host, new Vector2(0f, 64f)), 64f);
            // This field has no change callback; Join reads its text only when the button is
            // pressed.
            addressField = UiFactory.MakeInputField(card.transform, NetworkManager.singleton.networkAddress, "Host address", null, new Vector2(0f, 50f));
            UiFactory.Fixed(addressField, 50f);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Join", Join, new Vector2(0f, 64f)), 64f);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Quit", Application.Quit, new Vector2(0f, 56f)), 56f);

            status = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.MiddleCenter, new Color(1f, 0.7f, 0.6f));
            UiFactory.Fixed(status, 56f);
            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, GameInfo.VersionTag, 18, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.45f)), 26f);

            // The look, as the avatar picture the other menus use.
            preview = UiFactory.NewRect("Preview", root.transform).gameObject.AddComponent<RawImage>();
            UiFactory.Place(preview.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(380f, 0f), new Vector2(560f, 620f));
            ShowPreset();
        }

        private void ShowPreset()
        {
            AvatarPreset preset = AvatarPresets.Get(GameSettings.Preset);
            presetLabel.text = "Look: " + preset.name;
            // The stage is fetched again on every call, and OnDisable uses this cached reference
            // to hide it.
            stage = PreviewStage.Instance;
            stage.ShowAvatar(AvatarPresets.ToLook(preset), false);
            preview.texture = stage.Texture;
        }

        private void NextPreset()
        {
            // The index wraps to zero after the last preset; with four presets, for example, 3
            // becomes 0.
            GameSettings.Preset = (GameSettings.Preset + 1) % AvatarPresets.All.Length;
            ShowPreset();
        }

        private void Host()
        {
            GameSettings.PlayerName = nameField.text;
            status.text = string.Empty;
            // Deactivating the menu runs OnDisable, which hides the panel and the preview stage
            // before networking starts.
            gameObject.SetActive(false);
            NetworkManager.singleton.StartHost();
        }

        private void Join()
        {
            GameSettings.PlayerName = nameField.text;
            string address = addressField.text.Trim();
            // A blank or spaces-only address trims to an empty string, so the client connects to
            // localhost.
            NetworkManager.singleton.networkAddress = address.Length > 0 ? address : "localhost";
            gameObject.SetActive(false);
            NetworkManager.singleton.StartClient();
        }
    }
}
