/*
 * Checks host-mode Mirror networking through the game's own menu, player objects and props,
 * asserting on what the server tables, the local client and the HUD each hold. Each test builds
 * its level with Level, starts a host through the menu or Host, and steps the engine with Frames
 * or Seconds before asserting. HostOnGround adds the ground and empties Notices so later checks
 * see only what the test caused. Join adds a second, non-local player so targeted and
 * owner-skipping RPCs can be told apart on the host. The last test stops the host and checks how
 * server-only code behaves afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Networking;
using ValviRo.Player;
using ValviRo.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ValviRo.Tests
{
    /// <summary>Host-mode networking as the game's own NetworkBehaviours and network manager use it.</summary>
    public class MirrorTests : World
    {
        /// <summary>
        /// Notices is cleared after hosting, so messages raised while the player spawns cannot
        /// break later Single or Empty checks on it.
        /// </summary>
        PlayerAvatar HostOnGround()
        {
            Level.Ground();
            PlayerAvatar me = Host();
            Notices.Clear();
            return me;
        }

        /// <summary>
        /// Compares whole lines of the screen text, not substrings: OnScreen("$75") is true only
        /// for a line that reads exactly $75.
        /// </summary>
        static bool OnScreen(string text) => Screen().Split('\n').Contains(text);

        /// <summary>
        /// Counts AudioSource objects by name; Sounds("cough") counts those named OneShot_cough.
        /// </summary>
        static int Sounds(string id) => Object.FindObjectsByType<AudioSource>().Count(a => a.name == "OneShot_" + id);

        [Fact]
        public void TheMenuShowsTheTitleAndHostSpawnsTheSceneThenTheLocalPlayerWhoseWalletLoadsThroughACommand()
        {
            // Placed before Boot, so a non-zero netId below shows the host spawned it with the
            // scene.
            var radio = Level.Prop<Radio>("Radio", new Vector3(0f, 0.8f, 5f), new Vector3(0.4f, 0.3f, 0.2f));
            string wallets = Path.Combine(DataPath, "PlayerWallets");
            Directory.CreateDirectory(wallets);
            // The wallet file is named from this device's identifier through SaveKeys.Clean, the
            // key the host's player loads under, and holds 75.
            File.WriteAllText(Path.Combine(wallets, SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier) + ".json"), "{\"money\":75,\"lifetimeEarned\":75}");
            Level.Ground();
            Boot();
            Frames(1);
            Assert.Contains(GameInfo.DisplayName, Screen());
            Assert.Contains(GameInfo.VersionTag, Screen());
            Click("Host a game");
            // Three frames let the host start and the local player spawn and identify before
            // anything is read.
            Frames(3);
            PlayerAvatar me = PlayerAvatar.Local;

            Assert.True(NetworkServer.active && NetworkClient.isConnected);
            Assert.False(OnScreen("Host a game"));
            // A netId of 0 would mean unspawned; finding the same NetworkIdentity in both the
            // server's and the client's spawned tables shows one object serves both sides in host
            // mode.
            Assert.NotEqual(0u, radio.netId);
            Assert.Same(radio.netIdentity, NetworkServer.spawned[radio.netId]);
            Assert.Same(radio.netIdentity, NetworkClient.spawned[radio.netId]);
            Assert.True(me.isLocalPlayer && me.isServer);
            // The local player's connection to its client is the server's local connection, and
            // the server lists that player as the connection's identity.
            Assert.Same(NetworkServer.localConnection, me.connectionToClient);
            Assert.Same(me.netIdentity, NetworkServer.connections[me.connectionToClient.connectionId].identity);
            // OnStartLocalPlayer took the camera and sent CmdIdentify, whose sender's save key
            // loaded the wallet; later changes reach the HUD through the hook.
            Assert.Same(me.GetComponentInChildren<Camera>(), Camera.main);
            // $75 on screen shows the wallet written above reached the HUD.
            Assert.True(OnScreen("$75"));

            var economy = me.GetComponent<PlayerEconomy>();
            var changes = new List<int>();
            economy.MoneyChanged += changes.Add;
            // Adding 25 moves 75 to 100 and fires MoneyChanged once; adding 0 must fire nothing,
            // so the list is exactly { 100 }.
            economy.ServerAddMoney(25);
            economy.ServerAddMoney(0);
            Assert.Equal(new[] { 100 }, changes);
            Assert.True(OnScreen("$100"));
        }

        [Fact]
        public void RadioCommandKnowsItsSenderAndTheTrackHookPlaysOnTheHost()
        {
            var radio = Level.Prop<Radio>("Radio", new Vector3(0f, 0.8f, 5f), new Vector3(0.4f, 0.3f, 0.2f));
            PlayerAvatar me = HostOnGround();
            AudioSource speaker = radio.GetComponent<AudioSource>();

            // The sender is the caller's own player, too far away here.
            me.GetComponent<PlayerController>().Teleport(new Vector3(0f, 0f, -10f), 0f);
            // One frame lets the teleport settle before the prompt is read.
            Frames(1);
            // Entering directly from 15 m away, with the radio at z 5 and the player at z -10,
            // still gives the plain prompt.
            radio.OnInteractEnter(PlayerInteractor.Local);
            Assert.Equal("[E] Turn on the radio", radio.InteractPrompt);

            // Near it, the same player's press goes through; the hook runs once here.
            Face(radio.transform.position + Vector3.up * 0.15f);
            Press(Keyboard.current.eKey);
            // The single notice names track index 0, so the hook announced the first track once.
            Assert.Equal("Radio: " + ValviRo.Audio.RadioMusic.TrackName(0), Notices.Single());
            Assert.True(speaker.isPlaying);
        }

        [Fact]
        public void ASecondPlayerIsNotLocalAndWhatIsAimedAtItsClientDoesNotRunHere()
        {
            PlayerAvatar me = HostOnGround();
            // The second player joins at x 3, beside the host.
            PlayerAvatar other = Join(new Vector3(3f, 0f, 0f));
            Assert.False(other.isLocalPlayer);
            Assert.Same(me, PlayerAvatar.Local);
            Assert.Same(other.netIdentity, NetworkServer.connections[other.connectionToClient.connectionId].identity);
            // The true argument lets GetComponentInChildren find the other player's camera
            // although its object is inactive.
            Assert.False(other.GetComponentInChildren<Camera>(true).gameObject.activeSelf);

            // The tray's TargetRpc notice goes to the other client.
            other.GetComponent<PlayerTrayDeploy>().RequestToggle();
            // The tray state changes on the host's copy while Notices stays empty, since the
            // notice goes to the other client.
            Assert.True(other.GetComponent<PlayerTrayDeploy>().HasTrayOut);
            Assert.Empty(Notices);

            // The emote Rpc skips its owner: the host hears the other's cough, not its own twice.
            me.Cough();
            Assert.Equal(0, Sounds("cough"));
            // The count goes from 0 to 1: the other player's cough plays on the host once.
            other.Cough();
            Assert.Equal(1, Sounds("cough"));
        }

        [Fact]
        public void PlayerStonedWritesThroughItsNetworkPropertiesAndWearsOffOnTheHost()
        {
            PlayerStoned stoned = HostOnGround().GetComponent<PlayerStoned>();
            // The level starts at 0.5 with a strain; the puff sets the strain and raises tolerance
            // at once, and a frame later the level is above 0.5.
            stoned.ServerAdminSet(0.5f, "Blue Dream");
            stoned.ServerPuff("Blue Dream", 1f, 0f);
            Assert.Equal("Blue Dream", stoned.StrainId);
            Assert.True(stoned.Tolerance > 0f);
            Frames(1);
            float high = stoned.Level;
            Assert.True(high > 0.5f);
            // Two seconds with no puff must lower the level, so the wear-off runs on the host.
            Seconds(2f);
            Assert.True(stoned.Level < high);
        }

        [Fact]
        public void AfterTheHostLeavesTheBikesServerTickIsSkippedAndServerCallsReturnDefault()
        {
            var bike = Level.Prop<ValviRo.Bikes.Bike>("Bike", new Vector3(0f, 0f, 2f), new Vector3(0.9f, 1.1f, 1.9f));
            PlayerAvatar me = HostOnGround();
            var rider = me.GetComponent<ValviRo.Bikes.PlayerBikeRider>();
            // Aiming 0.6 m up hits the middle of the 1.1 m tall collider, whose centre is raised
            // half its height.
            Face(bike.transform.position + Vector3.up * 0.6f);
            Press(Keyboard.current.eKey);
            Assert.True(rider.IsRiding && bike.Occupied);
            // Two seconds of W carry the bike past z 8, more than 6 m from its home at z 2.
            Keyboard.current.wKey.Press();
            Seconds(2f);
            Keyboard.current.wKey.Release();

            // Leaving while riding parks the bike where the rider was, well away from its home.
            NetworkManager.singleton.StopHost();
            Frames(1);
            Vector3 parked = bike.transform.position;
            Assert.True(!bike.Occupied && parked.z > 8f);
            var warnings = new List<string>();
            // Warnings are gathered only from this point, so any logged while the host stopped are
            // not counted.
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
            // Past the four minutes after which a server would send a loose bike home.
            Seconds(245f);
            // Unchanged after 245 s with no warning: the bike's server tick is skipped rather than
            // run without a server.
            Assert.Equal(parked, bike.transform.position);
            Assert.Empty(warnings);

            // With no server, ServerMount returns false, leaves the bike free and logs one warning
            // naming itself.
            Assert.False(bike.ServerMount(rider));
            Assert.False(bike.Occupied);
            Assert.Contains("ServerMount", warnings.Single());
        }
    }
}
