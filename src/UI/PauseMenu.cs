/*
 * Provides the Escape pause window, created once per scene after load and built lazily on the
 * first open. Escape closes an open menu. Otherwise it first offers the key to
 * UiFocus.HandleEscape and opens the pause menu only if that returns false. The sliders and
 * graphics button write straight to GameSettings. The address line is refreshed on every open.
 * Leave game closes the menu, stops whichever network role is running and returns to the main
 * menu.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValviRo.Audio;
using ValviRo.Interaction;
using ValviRo.Networking;
using ValviRo.Player;

namespace ValviRo.UI
{
    /// <summary>Esc pause window: settings + quit. Built by script like the
    /// other panels (see UiFactory).</summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Key reference text shown on the card. It is not read by any input handling here.
        /// </summary>
        private const string Controls =
            "WASD move   Shift sprint   Mouse look   Space jump\n" +
            "E interact   G pick up / drop   R rolling tray out / away\n" +
            "Tab phone   P text dealer   M map   I inventory   J journal\n" +
            "Z wave   X dance   C cheer\n" +
            "T chat   V push-to-talk\n" +
            "H light a joint, hold H to pull   G pass it   B bong";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<PauseMenu>() != null) return;
            new GameObject("PauseMenu").AddComponent<PauseMenu>();
        }

        private GameObject root;
        private Text addressText;
        private bool isOpen;

        private void Update()
        {
            // Losing the local player closes the menu and disables the key.
            if (PlayerInteractor.Local == null) { if (isOpen) Close(); return; }
            Keyboard kb = Keyboard.current;
            if (kb == null || !kb.escapeKey.wasPressedThisFrame) return;
            // An open menu always closes on Esc. Otherwise another focused panel gets the first
            // chance to consume the key.
            if (isOpen) Close();
            else if (!UiFocus.HandleEscape()) Open();
        }

        private void Open()
        {
            EnsureBuilt();
            isOpen = true;
            root.SetActive(true);
            // Refreshed on each open, because hosting or client state can change between opens.
            RefreshAddress();
            UiFocus.Push(this, Close);
            GameAudio.Play("click", 0.6f, 1f);
        }

        private void Close()
        {
            if (!isOpen) return;
            isOpen = false;
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        private void EnsureBuilt()
        {
            if (root != null) return;

            Image dim = UiFactory.MakePanel(UiFactory.Overlay.transform,
                                            "PauseMenu", new Color(0f, 0f, 0f, .55f));
            root = dim.gameObject;
            UiFactory.Stretch(dim.rectTransform, 0f);

            Image card = UiFactory.MakePanel(root.transform, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                            Vector2.zero, new Vector2(640f, 960f));
            UiFactory.VerticalStack(card.rectTransform, 14f, 30);

            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, "Paused", 44,
                                                TextAnchor.MiddleCenter, UiFactory.AccentColor), 56f);

            // Hosts see the address friends join them on.
            addressText = UiFactory.MakeLabel(card.transform, string.Empty, 22,
                                              TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, .75f));
            UiFactory.Fixed(addressText, 56f);

            AddSlider(card.transform, "Volume", 0f, 1f, GameSettings.Volume,
                      v => GameSettings.Volume = v);
            AddSlider(card.transform, "Ambience (surf, wind, rain)", 0f, 1f, GameSettings.Ambience,
                      v => GameSettings.Ambience = v);
            AddSlider(card.transform, "Mouse sensitivity", 0.2f, 3f, GameSettings.MouseSensitivity,
                      v => GameSettings.MouseSensitivity = v);

            // Cycle button, not a slider: three discrete tiers and a drag
            // you have to land exactly adds nothing.
            Text quality = UiFactory.MakeLabel(card.transform,
                "Graphics: " + QualityName(GameSettings.Graphics) + "  (click to change)",
                24, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Fixed(quality, 30f);
            // Declared before assignment so the click handler can capture the variable. The
            // handler only runs on a click, after the button exists.
            Button qualityButton = null;
            qualityButton = UiFactory.MakeButton(card.transform,
                QualityName(GameSettings.Graphics), () =>
                {
                    // Cycles the tiers 0 → 1 → 2 → 0.
                    GameSettings.Graphics = (GameSettings.Graphics + 1) % 3;
                    quality.text = "Graphics: " + QualityName(GameSettings.Graphics)
                                 + "  (click to change)";
                    // The button's own caption lives in a child Text, which is updated alongside
                    // the label above it.
                    qualityButton.GetComponentInChildren<Text>().text =
                        QualityName(GameSettings.Graphics);
                }, new Vector2(0f, 44f));
            UiFactory.Fixed(qualityButton, 44f);

            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, Controls, 20,
                                                TextAnchor.MiddleCenter,
                                                new Color(1f, 1f, 1f, .8f)), 160f);

            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Resume", Close,
                                                 new Vector2(0f, 60f)), 60f);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Leave game",
                                                 LeaveGame, new Vector2(0f, 60f)), 60f);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Quit to desktop", QuitGame,
                                                 new Vector2(0f, 60f)), 60f);
            root.SetActive(false);
        }

        /// <summary>
        /// Any level other than 0 or 1 is named "High".
        /// </summary>
        private static string QualityName(int level) =>
            level == 0 ? "Low" : level == 1 ? "Medium" : "High";

        private static void AddSlider(Transform parent, string label, float min, float max,
                                      float value,
                                      UnityEngine.Events.UnityAction<float> onChanged)
        {
            UiFactory.Fixed(UiFactory.MakeLabel(parent, label, 24, TextAnchor.MiddleLeft,
                                                Color.white), 30f);
            UiFactory.Fixed(UiFactory.MakeSlider(parent, min, max, value, onChanged,
                                                 new Vector2(0f, 40f)), 40f);
        }

        private void RefreshAddress()
        {
            if (addressText == null) return;
            if (NetworkServer.active)
            {
                // Used when the active transport is not a KcpTransport.
                ushort port = 7777;
                kcp2k.KcpTransport kcp = Transport.active as kcp2k.KcpTransport;
                if (kcp != null) port = kcp.Port;
                addressText.text = "Hosting - friends join with:\n" + LocalAddress()
                                 + " (port " + port + ")";
            }
            else
            {
                addressText.text = "Connected to a server";
            }
        }

        // The IP other players reach this machine on over the LAN.
        // UDP connect never sends anything; it only reveals the route choice.
        private static string LocalAddress()
        {
            try
            {
                using (var s = new System.Net.Sockets.Socket(
                           System.Net.Sockets.AddressFamily.InterNetwork,
                           System.Net.Sockets.SocketType.Dgram,
                           System.Net.Sockets.ProtocolType.Udp))
                {
                    s.Connect(GameSettings.LanProbeAddress, 65530);
                    // The local end point the OS chose for that route is the address reported to
                    // the player.
                    return ((System.Net.IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch { return "your LAN/public IP"; }
        }

        private void LeaveGame()
        {
            Close();
            // A host is both server and connected client, so it is checked first. Then
            // client-only, then server-only. If none is running, nothing is stopped.
            if (NetworkServer.active && NetworkClient.isConnected)
                NetworkManager.singleton.StopHost();
            else if (NetworkClient.isConnected)
                NetworkManager.singleton.StopClient();
            else if (NetworkServer.active)
                NetworkManager.singleton.StopServer();
            // Runs whatever the network state was, after Close has already released UI focus.
            MainMenuController.Show();
        }

        private void QuitGame()
        {
            // Unity's Application.Quit only behaves in a built player.
            Application.Quit();
        }
    }
}
