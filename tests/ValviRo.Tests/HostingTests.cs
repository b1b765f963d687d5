/*
 * Drives hosting, joining and the player's own systems through the real menus and simulated input,
 * then checks the spawned avatar, the wallet files and the on-screen text. Tests boot or host,
 * type into UI fields found by their placeholder or default text, click buttons by label and press
 * keys, letting frames pass before each check. Save data lives under DataPath: settings are
 * written there before booting, and wallet JSON files are read back after a save, while Restart
 * and "Leave game" show what persists. Remote players come from Join and get a device id by
 * calling the private identify command through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Admin;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Networking;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Issue 7: hosting, the player object, the main menu, PlayerStats and the wallet.</summary>
    public class HostingTests : World
    {
        static Keyboard Keys => Keyboard.current;

        [Fact]
        public void HostWithANameAndLookSpawnsTheBodyAndFirstPersonView()
        {
            Level.Ground();
            Boot();
            Frames(1);
            NameField().text = "Tess";
            // Submit commits the typed name. One click on "Change look" moves from preset 0 to 1,
            // as the later PresetIndex of 1 confirms.
            NameField().Submit();
            Click("Change look");
            Assert.True(OnScreen("Look: " + AvatarPresets.All[1].name));
            Click("Host a game");
            // Two frames let the host start and the local player spawn.
            Frames(2);

            PlayerAvatar me = PlayerAvatar.Local;
            Assert.Equal("Tess", me.PlayerName);
            Assert.Equal(1, me.PresetIndex);
            Assert.NotNull(me.Rig);
            // The first-person joint has to be parented under the player's camera.
            Assert.NotNull(me.GetComponent<PlayerController>().PlayerCamera.transform.Find("FirstPersonJoint"));

            // Restart gives back the new local avatar; the name and look come from what was saved
            // when the first game started.
            me = Restart();
            Assert.Equal(("Tess", 1), (me.PlayerName, me.PresetIndex));
        }

        /// <summary>
        /// Both rows fit wrapping over six presets: -7 + 12 = 5 and 8 - 6 = 2. "!!!" cleans to
        /// nothing and falls back to the Guest name.
        /// </summary>
        [Theory]
        [InlineData("  #Tess<3>  ", -7, "Tess3", 5)]
        [InlineData("!!!", 8, "Guest", 2)]
        public void TheServerCleansTheNameAndWrapsThePreset(string typed, int savedPreset, string expected, int preset)
        {
            // The settings file is written before EmptyWorld and Boot so that the menu reads the
            // saved preset.
            File.WriteAllText(Path.Combine(DataPath, "Settings.json"), "{\"preset\":" + savedPreset + ",\"lanProbeAddress\":\"127.0.0.1\"}");
            EmptyWorld();
            Boot();
            Frames(1);
            NameField().text = typed;
            Click("Host a game");
            Frames(2);

            PlayerAvatar me = PlayerAvatar.Local;
            // StartsWith allows anything appended after the cleaned name.
            Assert.StartsWith(expected, me.PlayerName);
            // A fallback name is Guest plus a number from 100 to 999.
            if (expected == "Guest") Assert.Matches("^Guest[1-9][0-9][0-9]$", me.PlayerName);
            Assert.Equal(preset, me.PresetIndex);
        }

        [Fact]
        public void WalkSprintJumpLookAndTeleport()
        {
            Level.Ground();
            PlayerController me = Host().GetComponent<PlayerController>();
            Frames(5);
            Vector3 start = me.transform.position;

            Keys.wKey.Press();
            int steps = StepSounds(1f);
            // One second of W moves the player about four metres; with Shift another second covers
            // about seven.
            Assert.InRange(me.transform.position.z - start.z, 3.6f, 4.1f);
            // StepSounds counts distinct sources, so one to three footstep sources are expected in
            // that second.
            Assert.InRange(steps, 1, 3);
            Keys.leftShiftKey.Press();
            float z = me.transform.position.z;
            Seconds(1f);
            Assert.InRange(me.transform.position.z - z, 6.8f, 7.3f);
            Keys.wKey.Release();
            Keys.leftShiftKey.Release();
            Frames(2);

            Keys.spaceKey.Press();
            float top = 0f;
            // Sixty frames track the highest point of the jump. The player must peak between 1.0
            // and 1.3 and land again by the end.
            for (int i = 0; i < 60; i++) { Frames(1); top = Mathf.Max(top, me.transform.position.y); }
            Keys.spaceKey.Release();
            Assert.InRange(top, 1.0f, 1.3f);
            Assert.InRange(me.transform.position.y, -0.01f, 0.05f);

            GameSettings.MouseSensitivity = 2f;
            float yaw = me.transform.eulerAngles.y;
            Mouse.current.delta.MoveBy(new Vector2(50f, 0f));
            Frames(2);
            // Fifty units of x delta at sensitivity 2 turn 15 degrees, which is 0.15 degrees per
            // unit at sensitivity 1: 50 × 2 × 0.15 = 15. DeltaAngle handles the wrap at 360.
            Assert.Equal(15f, Mathf.DeltaAngle(yaw, me.transform.eulerAngles.y), 2);

            me.Teleport(new Vector3(20f, 0f, -8f), 90f);
            Frames(2);
            // VectorNear accepts positions within 0.05 m.
            Assert.Equal(new Vector3(20f, 0f, -8f), me.transform.position, new VectorNear());
            Assert.Equal(90f, me.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void FlyingNeedsTheGrantAndEndsWhenItIsTakenAway()
        {
            Level.Ground();
            PlayerAvatar me = Host();
            var walk = me.GetComponent<PlayerController>();
            var grants = me.GetComponent<PlayerGrants>();
            Press(Keys.fKey);
            // Without the grant, F does nothing.
            Assert.False(walk.IsFlying);

            grants.ServerSetFly(true);
            // One frame lets the grant reach the client and show its notice.
            Frames(1);
            Assert.True(OnScreen("You can fly now"));
            Press(Keys.fKey);
            Assert.True(walk.IsFlying);
            Keys.spaceKey.Press();
            Seconds(0.5f);
            Keys.spaceKey.Release();
            // Half a second of Space in flight lifts the player seven to eight and a half metres.
            Assert.InRange(walk.transform.position.y, 7f, 8.5f);

            grants.ServerSetFly(false);
            Frames(2);
            // Taking the grant away ends flight within two frames; two seconds later the player is
            // back on the ground.
            Assert.False(walk.IsFlying);
            Seconds(2f);
            Assert.InRange(walk.transform.position.y, -0.01f, 0.05f);
        }

        [Fact]
        public void EmotesPlayFromTheKeysAndTheMenuAndAreCounted()
        {
            PlayerAvatar me = Host();
            var stats = me.GetComponent<PlayerStats>();
            (KeyControl key, int id)[] hotkeys = { (Keys.zKey, 1), (Keys.xKey, 2), (Keys.cKey, 3) };
            foreach (var (key, id) in hotkeys)
            {
                // The emote cooldown also counts from the program's start.
                Seconds(1f);
                // The one-second wait before each press clears the cooldown left by the previous
                // emote.
                Press(key);
                Assert.Equal(id, me.Rig.EmoteId);
                // A second emote right away is held back by the cooldown.
                Press(Keys.zKey);
                Assert.Equal(id, me.Rig.EmoteId);
            }
            // This wait clears the cooldown again before the menu emote.
            Seconds(1f);

            Press(Keys.nKey);
            Assert.True(OnScreen("Show the island how you feel"));
            Click("Flex");
            Frames(1);
            Assert.Equal(AvatarRig.EmoteFlex, me.Rig.EmoteId);
            Assert.False(ListMenuUI.IsOpen);
            Assert.False(OnScreen("Show the island how you feel"));
            // Three hotkey emotes plus Flex make four; the Z presses held back by the cooldown are
            // not counted.
            Assert.Equal(4, stats.Get(StatKey.Emotes));
        }

        [Fact]
        public void SitOnASeatAndStandUpWithAnyMoveKey()
        {
            Level.Ground();
            // The bench is a local, unnetworked prop four metres ahead.
            var seat = Level.Prop<Seat>("Bench", new Vector3(0f, 0f, 4f), new Vector3(0.6f, 0.45f, 0.6f), networked: false);
            PlayerAvatar me = Host();
            // The slot is where a seated player is placed and stand is where they get up; the
            // rotation is unused.
            seat.GetSlot(0, out Vector3 slot, out _, out Vector3 stand);

            // Each of the four move keys and Space must end the sitting.
            foreach (KeyControl key in new[] { Keys.wKey, Keys.aKey, Keys.sKey, Keys.dKey, Keys.spaceKey })
            {
                Face(new Vector3(0f, 0.45f, 4f));
                Assert.True(OnScreen("[E] Sit"));
                Press(Keys.eKey);
                Assert.True(me.IsSitting);
                Assert.True(me.Rig.Sitting);
                Assert.True(OnScreen("Kicking back."));
                Assert.Equal(slot, me.transform.position, new VectorNear());
                Seconds(0.5f);
                // Half a second later the player is still on the slot, so sitting stops movement.
                Assert.Equal(slot, me.transform.position, new VectorNear());

                Press(key);
                Frames(1);
                Assert.False(me.IsSitting);
                Assert.False(me.Rig.Sitting);
                // Standing up puts the player within 0.35 m of the stand point.
                Assert.InRange(Vector3.Distance(me.transform.position, stand), 0f, 0.35f);
            }

            // Someone else on the seat: no prompt, and E does nothing.
            PlayerAvatar other = Join(Vector3.zero);
            // TrySit seats the other player directly, with no key press.
            Assert.True(other.TrySit(seat, 0));
            Face(new Vector3(0f, 0.45f, 4f));
            // A taken slot shows no prompt, and E then leaves this player standing.
            Assert.False(OnScreen("[E] Sit"));
            Press(Keys.eKey);
            Assert.False(me.IsSitting);
        }

        [Fact]
        public void WalletEarnsSpendsRefusesShowsAndKeepsAcrossARestart()
        {
            PlayerEconomy wallet = Host().GetComponent<PlayerEconomy>();
            Frames(1);
            Assert.True(OnScreen("$0"));

            wallet.ServerAddMoney(100);
            Frames(1);
            Assert.True(OnScreen("$100"));
            // $100 is not yet enough for the stock notice, but $160 is, so the threshold lies
            // between the two.
            Assert.False(OnScreen("now stocks"));
            wallet.ServerAddMoney(60);
            Frames(1);
            Assert.True(OnScreen("Your dealer now stocks Blue Dream!"));
            Assert.True(wallet.ServerTrySpend(50));
            // After spending 50 only 110 is left, so 111 is refused and the balance stays at 110.
            Assert.False(wallet.ServerTrySpend(111));
            Frames(1);
            Assert.Equal(110, wallet.Money);
            Assert.True(OnScreen("$110"));

            wallet = Restart().GetComponent<PlayerEconomy>();
            Frames(1);
            Assert.Equal(110, wallet.Money);
            // LifetimeEarned keeps all 160 earned; spending does not lower it.
            Assert.Equal(160, wallet.LifetimeEarned);
            Assert.True(OnScreen("$110"));
            // The wallet file is named after the cleaned device id.
            Assert.True(File.Exists(WalletFile(SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier))));
        }

        [Fact]
        public void ASaveKeyGoesToOneConnectionAtATimeAndIsFreedOnLeaving()
        {
            PlayerEconomy mine = Host().GetComponent<PlayerEconomy>();
            mine.ServerAddMoney(40);

            // A second connection reporting this machine's id gets no key: its money is never saved.
            PlayerEconomy copy = Join(new Vector3(2f, 0f, 0f)).GetComponent<PlayerEconomy>();
            // This is the id the host already uses, so the copy gets no save key.
            Identify(copy, SystemInfo.deviceUniqueIdentifier);
            Assert.Equal(0, copy.Money);
            copy.ServerAddMoney(5);
            // The file still shows 40, so the copy's 5 never reached it.
            Assert.Contains("\"money\":40", File.ReadAllText(WalletFile(SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier))));

            // A friend's key is theirs again once they have left.
            PlayerEconomy friend = Join(new Vector3(4f, 0f, 0f)).GetComponent<PlayerEconomy>();
            Identify(friend, "friend-1");
            friend.ServerAddMoney(25);
            // The connection is kept before disconnecting, because the friend's objects are
            // destroyed with it.
            NetworkConnectionToClient gone = friend.connectionToClient;
            gone.Disconnect();
            Frames(1);
            // Unity's == treats a destroyed component as null.
            Assert.True(friend == null);
            Assert.False(NetworkServer.connections.ContainsKey(gone.connectionId));
            PlayerEconomy back = Join(new Vector3(4f, 0f, 0f)).GetComponent<PlayerEconomy>();
            Identify(back, "friend-1");
            // The rejoin with the same id loads the 25 the friend left with.
            Assert.Equal(25, back.Money);
        }

        [Fact]
        public void EveryAdminCommandIsRefusedOnThisMachine()
        {
            PlayerAvatar me = Host();
            PlayerAvatar other = Join(new Vector3(3f, 0f, 0f));
            var admin = me.GetComponent<PlayerAdmin>();
            // Every command aims at the other player's netId.
            admin.Target = other.netId;
            double clock = SleepClock.Offset;
            // Notices is emptied so that only the refusals below are counted.
            Notices.Clear();

            Action[] commands =
            {
                () => admin.AddMoney(100), () => admin.SetMoney(100), () => admin.SetEarned(1000),
                () => admin.GiveWeed("Default OG", 5f), () => admin.GiveJoints("Default OG", 2),
                admin.ClearItems, () => admin.SetGear(true), () => admin.SetStoned(1f, "Default OG"),
                admin.GiveMunchies, admin.FeedPlayer, () => admin.SetFly(true), () => admin.SetSpeed(3f),
                () => admin.SetJump(3f), () => admin.SetFrozen(true), admin.ResetPowers, admin.BringToMe,
                admin.GoToThem, admin.Kick, () => admin.SetTime(0.5f), () => admin.SetWeather(2),
                () => admin.SummonDealer("Default OG", false),
            };
            foreach (Action command in commands) command();
            Frames(1);

            // One refusal notice per command shows that none of them slipped through silently.
            Assert.Equal(commands.Length, Notices.Count);
            Assert.All(Notices, n => Assert.Equal("Admin tools are not available.", n));
            Assert.Equal(0, other.GetComponent<PlayerEconomy>().Money);
            Assert.False(other.GetComponent<PlayerGrants>().HasAny);
            Assert.NotNull(other.connectionToClient);
            Assert.Equal(clock, SleepClock.Offset);
            // -1 means no weather override is set.
            Assert.Equal(-1, SleepClock.Instance.WeatherOverride);
            Assert.Null(ValviRo.Dealer.DealerNpc.Instance);
        }

        [Fact]
        public void TheServerCallsBehindTheAdminGateDoTheirWork()
        {
            Level.Ground();
            PlayerAvatar me = Host();
            var wallet = me.GetComponent<PlayerEconomy>();
            wallet.ServerAdminSet(money: 70);
            wallet.ServerAdminSet(earned: 500);
            // Lifetime stays at 500 after this call, so passing false keeps the 30 out of lifetime
            // earnings.
            wallet.ServerAddMoney(30, false);
            Frames(1);
            Assert.Equal((100, 500), (wallet.Money, wallet.LifetimeEarned));
            Assert.True(OnScreen("$100"));

            var grants = me.GetComponent<PlayerGrants>();
            grants.ServerSetSpeed(20f);
            grants.ServerSetJump(0.1f);
            // The setters clamp: speed 20 becomes 12 and jump 0.1 becomes 0.25.
            Assert.Equal((12f, 0.25f), (grants.SpeedScale, grants.JumpScale));
            grants.ServerSetSpeed(2f);
            // Speed scale 2 covers about four metres in half a second; after the reset the same
            // walk covers about two.
            Assert.InRange(WalkHalfASecond(me), 3.7f, 4.1f);
            grants.ServerSetFrozen(true);
            Frames(1);
            Assert.True(OnScreen("You have been frozen by the host."));
            Assert.InRange(WalkHalfASecond(me), 0f, 0.01f);
            grants.ServerReset();
            Frames(1);
            Assert.False(grants.HasAny);
            Assert.True(OnScreen("You can move again."));
            Assert.InRange(WalkHalfASecond(me), 1.8f, 2.1f);

            SleepClock.Instance.ServerSetTimeOfDay(0.5f);
            SleepClock.Instance.ServerSetWeather(2);
            // The same setters that the admin tools are gated behind take effect when the server
            // calls them directly.
            Assert.Equal(0.5f, DayNightCycle.TimeOfDay, 3);
            Assert.Equal(2, SleepClock.Instance.WeatherOverride);
        }

        [Fact]
        public void LeaveGameStopsTheHostSavesShowsTheMenuAndHostingAgainWorks()
        {
            PlayerAvatar me = Host();
            me.GetComponent<PlayerEconomy>().ServerAddMoney(30);
            me.GetComponent<PlayerInventory>().ServerAddWeed("Default OG", 2f);
            Frames(1);
            Assert.True(OnScreen("$30") && OnScreen("Weed: 2g"));
            // Escape opens the pause menu, which holds the "Leave game" button.
            Press(Keys.escapeKey);

            Click("Leave game");
            Frames(1);
            Assert.False(NetworkServer.active || NetworkClient.active);
            Assert.Empty(NetworkServer.spawned);
            // The player and the clock are destroyed with the host.
            Assert.True(me == null && SleepClock.Instance == null);
            Assert.Null(PlayerAvatar.Local);
            Assert.False(OnScreen("Paused"));
            Assert.True(OnScreen("Host a game"));
            // The last game's money and stash lines are gone from the menu the frame after.
            Frames(1);
            Assert.False(OnScreen("$30") || OnScreen("Weed:"));
            // The menu hands the cursor back: visible and unlocked.
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            // The wallet was saved when the host stopped.
            Assert.Contains("\"money\":30", File.ReadAllText(WalletFile(SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier))));

            Click("Host a game");
            Frames(2);
            // Hosting again loads the saved money.
            Assert.Equal(30, PlayerAvatar.Local.GetComponent<PlayerEconomy>().Money);
        }

        [Fact]
        public void JoinWithNoHostToReachSaysSoAndTheMenuComesBack()
        {
            Boot();
            Frames(1);
            // The address field is found by its default text; Single throws unless there is
            // exactly one such field.
            UnityEngine.UI.InputField address = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.InputField>().Single(f => f.text == "localhost");
            address.text = "10.1.2.3";
            Click("Join");
            // The menu hides as soon as the join starts.
            Assert.False(MainMenuController.Instance.gameObject.activeSelf);
            // Two frames are enough for the failed connection to report and for the menu to come
            // back.
            Frames(2);
            Assert.True(OnScreen("Could not connect to 10.1.2.3."));
            Assert.False(NetworkClient.active);
            Assert.True(MainMenuController.Instance.gameObject.activeSelf);

            Click("Host a game");
            Frames(2);
            Assert.NotNull(PlayerAvatar.Local);
        }

        // ---- helpers ----

        static bool OnScreen(string words) => Screen().Contains(words);

        /// <summary>
        /// The name field is the only input field whose placeholder reads "Enter a name"; Single
        /// throws otherwise.
        /// </summary>
        static UnityEngine.UI.InputField NameField() =>
            UnityEngine.Object.FindObjectsByType<UnityEngine.UI.InputField>()
                .Single(f => f.placeholder is UnityEngine.UI.Text hint && hint.text == "Enter a name");

        /// <summary>
        /// Wallets are stored one JSON file per save key under DataPath.
        /// </summary>
        string WalletFile(string key) => Path.Combine(DataPath, "PlayerWallets", key + ".json");

        /// <summary>
        /// A remote player's client reports its device id as the game does on start; the Command is
        /// private and only OnStartLocalPlayer calls it, which never runs for a remote player here.
        /// </summary>
        static void Identify(PlayerEconomy economy, string deviceId) =>
            typeof(PlayerEconomy).GetMethod("CmdIdentify", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(economy, new object[] { deviceId, null });

        /// <summary>Holds W for half a second; returns how far the player got.</summary>
        static float WalkHalfASecond(PlayerAvatar me)
        {
            Vector3 from = me.transform.position;
            Keys.wKey.Press();
            Seconds(0.5f);
            Keys.wKey.Release();
            // Releasing W and waiting a frame lets the player stop before the distance is
            // measured.
            Frames(1);
            return Vector3.Distance(from, me.transform.position);
        }

        /// <summary>Runs the seconds and counts the footstep sounds started in them.</summary>
        static int StepSounds(float seconds)
        {
            var seen = new HashSet<AudioSource>();
            // One frame per sixtieth of a second, rounded up, so one second runs 60 frames.
            for (int i = 0; i < Mathf.CeilToInt(seconds * 60f); i++)
            {
                Frames(1);
                foreach (AudioSource s in UnityEngine.Object.FindObjectsByType<AudioSource>())
                    if (s.clip != null && s.clip.name == "step") seen.Add(s);
            }
            return seen.Count;
        }

        sealed class VectorNear : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.05f;
            /// <summary>
            /// A hash of 0 for every vector makes lookups fall through to Equals, so the 0.05 m
            /// tolerance decides equality.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
