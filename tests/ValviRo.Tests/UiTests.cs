/*
 * These tests drive the game through its UI the way a player would. Each test hosts from the main
 * menu through the World base class, presses keys and clicks buttons, steps frames or game
 * seconds, and then reads what is on screen from the active uGUI texts. The helpers find texts,
 * named components, pause-menu sliders and the list menu's cash readout by walking the live scene,
 * so every assertion depends on display strings and object names. The base class resets the engine
 * and the static caches for each test, and in Dispose it fails the test if any error was logged.
 * Restart keeps the same save folder, so a test can check what survives a restart of the program.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValviRo.Audio;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Shared services and the UI kit: menus, HUD views, list and timing panels, chat, name tags, sound.</summary>
    public class UiTests : World
    {
        static Keyboard Keys => Keyboard.current;

        /// <summary>The first text on screen (active and enabled) containing the part, or null.</summary>
        static Text Shown(string part)
        {
            // The match is on a substring, so a short part such as "Round" also matches "Round
            // 1/5". When several texts match, the result depends on the search order, so callers
            // pass parts that appear only once on screen.
            foreach (Text t in Object.FindObjectsByType<Text>())
                if (t.isActiveAndEnabled && t.text != null && t.text.Contains(part)) return t;
            return null;
        }

        /// <summary>
        /// Part includes inactive objects and needs an exact name, unlike Shown. It can reach
        /// hidden parts such as ScreenTint, and it returns null only when no object of that name
        /// exists at all.
        /// </summary>
        static Transform Part(string name) => Part<Transform>(name);

        static T Part<T>(string name) where T : Component
        {
            foreach (T t in Object.FindObjectsByType<T>(FindObjectsInactive.Include))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>The pause menu's slider under a label.</summary>
        static Slider SliderOf(string label)
        {
            // Shown returns null when the label is not on screen, so the pause menu must be open.
            // The slider is taken as the sibling right after the label's text object: a label at
            // child index 3 reads its slider from index 4.
            Transform t = Shown(label).transform;
            return t.parent.GetChild(t.GetSiblingIndex() + 1).GetComponent<Slider>();
        }

        /// <summary>The list menu's cash readout.</summary>
        static string MenuCash()
        {
            // Only the menu's direct children are searched, so the ListMenu object has to exist.
            // The first child text starting with "$" is taken as the readout.
            foreach (Transform c in Part("ListMenu"))
                if (c.GetComponent<Text>() is Text t && t.text.StartsWith("$")) return t.text;
            return null;
        }

        /// <summary>
        /// PlayerAvatar.Local is read on each access, so after Restart this follows the new local
        /// player.
        /// </summary>
        static PlayerEconomy Wallet => PlayerAvatar.Local.GetComponent<PlayerEconomy>();

        static JobSite TimingJob()
        {
            Level.Ground();
            // Callers place the job before Host. The "mode" field is filled by reflection, the
            // same way a placed prop's serialized field would be.
            return Scene(Level.Prop<JobSite>("JobSite", new Vector3(0f, 0f, 10f), new Vector3(1f, 1f, 1f)), "mode", JobMode.Timing);
        }

        [Fact]
        public void PauseMenuSettingsChangeGameSettingsAndHoldAfterARestart()
        {
            Host();
            Press(Keys.escapeKey);
            SliderOf("Volume").value = 0.3f;
            SliderOf("Ambience").value = 0.8f;
            SliderOf("Mouse sensitivity").value = 2f;
            // Clicking the button whose label contains "High" sets quality level 0, which the menu
            // then shows as "Graphics: Low".
            Click("High");
            // The third argument is the precision in decimal places, so 0.3 only has to match to
            // three places.
            Assert.Equal(0.3f, AudioListener.volume, 3);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Assert.NotNull(Shown("Graphics: Low"));
            Click("Resume");
            Assert.Null(Shown("Paused"));
            Assert.False(UiFocus.IsOpen);

            // Restart clears the static settings cache but keeps DataPath. The values below can
            // therefore only come back from Settings.json.
            Restart();
            Assert.True(File.Exists(Path.Combine(DataPath, "Settings.json")));
            Assert.Equal(0.3f, AudioListener.volume, 3);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Press(Keys.escapeKey);
            Assert.Equal(0.3f, SliderOf("Volume").value, 3);
            Assert.Equal(0.8f, SliderOf("Ambience").value, 3);
            Assert.Equal(2f, SliderOf("Mouse sensitivity").value, 3);
            Assert.NotNull(Shown("Graphics: Low"));
        }

        [Fact]
        public void PauseMenuShowsTheHostAddressClosesOnEscapeAndQuits()
        {
            Host();
            Press(Keys.escapeKey);
            // The address shown matches the LAN probe address that the World constructor sets for
            // every test.
            Assert.NotNull(Shown("Hosting - friends join with:\n127.0.0.1 (port 7777)"));
            Assert.True(UiFocus.IsOpen);
            Press(Keys.escapeKey);
            Assert.Null(Shown("Paused"));
            Assert.False(UiFocus.IsOpen);
            // Escape is pressed a third time to reopen the pause menu, because the Quit button
            // lives there.
            Press(Keys.escapeKey);
            Click("Quit to desktop");
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void MapOpensAndClosesWithMShowingLandmarksStopsAndYou()
        {
            Scene(Level.Prop<MapLandmark>("Lighthouse", new Vector3(80f, 0f, 120f), Vector3.one, false), "label", "Old Lighthouse");
            Scene(Level.Prop<BusStop>("Stop", new Vector3(25f, 0f, 60f), new Vector3(0.4f, 2f, 0.4f)), "stopName", "Harbor");
            PlayerAvatar me = Host();
            Press(Keys.mKey);
            Assert.NotNull(Shown("Sunset Island  -  [M] close"));
            Assert.NotNull(Shown("Old Lighthouse"));
            Assert.NotNull(Shown("Shuttle: Harbor"));
            Assert.True(UiFocus.IsOpen);
            var you = (RectTransform)Part("You");
            // The map places the player by adding 145 to world x and dividing by 340. A player at
            // x = 25 would sit at 170 / 340 = 0.5 across the map. The y anchor below does the same
            // with z + 110.
            Assert.Equal((me.transform.position.x + 145f) / 340f, you.anchorMin.x, 3);
            Assert.Equal((me.transform.position.z + 110f) / 340f, you.anchorMin.y, 3);
            Press(Keys.mKey);
            Assert.Null(Shown("Sunset Island"));
            Assert.Null(Shown("Old Lighthouse"));
            Assert.False(UiFocus.IsOpen);
        }

        [Fact]
        public void PhotoModeHidesTheHudAndF12SavesAPngWithItsNotice()
        {
            // Photos go to the Pictures folder under the home folder: here the test's own folder.
            string home = System.Environment.GetEnvironmentVariable("HOME"), path = null;
            // HOME is pointed at the test folder so that the photo lands in it. The finally block
            // puts the old value back even if an assertion fails.
            System.Environment.SetEnvironmentVariable("HOME", DataPath);
            try
            {
                PlayerAvatar me = Host();
                // F9 held for two frames hides the HUD once.
                Keys.f9Key.Press();
                // After two frames held down and one frame released, the HUD stays hidden. The
                // following one-frame Press toggles it back on.
                Frames(2);
                Keys.f9Key.Release();
                Frames(1);
                Assert.False(UiFactory.Overlay.enabled);
                Press(Keys.f9Key);
                Assert.True(UiFactory.Overlay.enabled);

                Press(Keys.f12Key);
                Seconds(0.5f);
                // The path is read before anything else can fail, so the finally block has a file
                // to delete. If the read never happens, path stays null and nothing is deleted.
                path = PhotoMode.LastPhotoPath;
                byte[] png = File.ReadAllBytes(path);
                // These are the eight PNG signature bytes. IHDR is the type of the first chunk,
                // and it sits at offset 12, after the signature and the 4-byte chunk length.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
                Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
                // Width and height are big-endian 32-bit values: 7 × 256 + 128 = 1920 and 4 × 256
                // + 56 = 1080.
                Assert.Equal(new byte[] { 0, 0, 7, 128, 0, 0, 4, 56 }, png[16..24]);   // 1920 x 1080
                Assert.NotNull(Shown("Photo saved to Pictures/ValviRo"));
                Assert.True(UiFactory.Overlay.enabled);
                Assert.Equal(1, me.GetComponent<PlayerStats>().Get(StatKey.PhotosTaken));
                // A shot taken with the HUD hidden leaves it hidden.
                Press(Keys.f9Key);
                Press(Keys.f12Key);
                Seconds(0.5f);
                Assert.False(UiFactory.Overlay.enabled);
                Assert.Equal(2, me.GetComponent<PlayerStats>().Get(StatKey.PhotosTaken));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("HOME", home);
                if (path != null) File.Delete(path);
            }
        }

        [Fact]
        public void HudShowsANoticeForFiveSecondsAndThePromptInView()
        {
            Level.Ground();
            Level.Prop<ShopCounter>("Counter", new Vector3(0f, 0f, 10f), new Vector3(1.2f, 1f, 0.6f));
            Host();
            HudNotice.Show("First");
            Seconds(3f);
            // A new notice replaces the old one at once, so "First" is gone the moment "Second" is
            // shown.
            HudNotice.Show("Second");
            Assert.Null(Shown("First"));
            // "Second" is still shown 4.9 s after it appeared and gone by 5.1 s, which pins its
            // lifetime near five seconds.
            Seconds(4.9f);
            Assert.NotNull(Shown("Second"));
            Seconds(0.2f);
            Assert.Null(Shown("Second"));

            Assert.Null(Shown("[E] Order at Shop"));
            // Face stands the player 1.5 units south of the counter and tilts the view onto it.
            // The prompt only appears once the counter is in view.
            Face(new Vector3(0f, 0.5f, 10f));
            Assert.NotNull(Shown("[E] Order at Shop"));
        }

        [Fact]
        public void StonedMeterShowsTheStageTintsTheScreenAndHidesUnderMenus()
        {
            PlayerStoned stoned = Host().GetComponent<PlayerStoned>();
            stoned.ServerAdminSet(0.6f, "Default OG");
            Seconds(6f);
            Assert.NotNull(Shown("Stoned"));
            Assert.NotNull(Shown("tolerance low"));
            // An alpha above 0.04 is taken to mean that the tint is visible at this stoned level.
            Assert.True(Part<Image>("ScreenTint").color.a > 0.04f);
            // The pause menu hides the meter, and the second Escape closes the menu and brings the
            // meter back.
            Press(Keys.escapeKey);
            Assert.Null(Shown("tolerance"));
            Press(Keys.escapeKey);
            Assert.NotNull(Shown("tolerance"));
            stoned.ServerSober();
            Seconds(3f);
            Assert.Null(Shown("tolerance"));
        }

        [Fact]
        public void RollingStepPanelShowsEachStepAndFadesWhenDone()
        {
            Host();
            // The step index is zero-based but shown one-based: index 0 of 6 reads "1/6", and
            // index 1 reads "2/6".
            RollingUI.ShowStep(0, 6, "Grind", "Press [E] to grind", 0.5f);
            Seconds(0.5f);
            Assert.NotNull(Shown("1/6   Grind"));
            Assert.NotNull(Shown("Press [E] to grind"));
            Assert.NotNull(Shown("[E] cancel"));
            // After 0.5 s the panel has finished fading in to full alpha.
            Assert.Equal(1f, Part<CanvasGroup>("RollingHud").alpha);
            // The optional last argument replaces the default "[E] cancel" hint, here with "[E]
            // stop".
            RollingUI.ShowStep(1, 6, "Sprinkle", "Spread it out", 0f, "[E] stop");
            RollingUI.Show("Rolling a joint", 0.4f);
            Assert.NotNull(Shown("2/6   Sprinkle"));
            Assert.NotNull(Shown("[E] stop"));
            // The progress fill is reached from the title text's parent through Track/Fill. Its
            // fillAmount equals the 0.4 passed to Show.
            Assert.Equal(0.4f, Shown("Rolling a joint").transform.parent.Find("Track").Find("Fill").GetComponent<Image>().fillAmount, 3);

            RollingUI.Hide();
            // Half a second after Hide, the step and title texts are no longer active.
            Seconds(0.5f);
            Assert.Null(Shown("Sprinkle"));
            Assert.Null(Shown("Rolling a joint"));
        }

        [Fact]
        public void GettingStartedHintFollowsProgressAndEndsAfterASmoke()
        {
            PlayerAvatar me = Host();
            var stats = me.GetComponent<PlayerStats>();
            var inventory = me.GetComponent<PlayerInventory>();
            // Each half second gives the hint time to move to the next step. The steps run in
            // order: cash, weed, a rolled joint, lighting up.
            Seconds(0.5f);
            Assert.NotNull(Shown("Earn some cash"));
            Wallet.ServerAddMoney(20);
            Seconds(0.5f);
            // Money added through the wallet also counts toward the MoneyEarned counter.
            Assert.Equal(20, stats.Get(StatKey.MoneyEarned));
            Assert.NotNull(Shown("Get some weed"));
            inventory.ServerAddWeed("Default OG", 2f);
            Seconds(0.5f);
            Assert.NotNull(Shown("Roll a joint"));
            string joint = JointId.Make("Default OG");
            inventory.ServerAddJoint(joint);
            Seconds(0.5f);
            Assert.NotNull(Shown("Light it up"));
            // The hint hides under the pause menu and returns once the menu closes.
            Press(Keys.escapeKey);
            Seconds(0.5f);
            Assert.Null(Shown("Getting started"));
            Press(Keys.escapeKey);
            Seconds(0.5f);
            Assert.NotNull(Shown("Getting started"));

            // With the stash used up, a joint once rolled keeps the hint from going back a step.
            inventory.ServerConsumeWeed("Default OG", 2f);
            inventory.ServerConsumeJoint(joint);
            stats.ServerAdd(StatKey.JointsRolled);
            Seconds(0.5f);
            Assert.NotNull(Shown("Light it up"));
            // Two adds, one of 2 and one of the default amount, bring Puffs to 3, after which the
            // hint is gone.
            stats.ServerAdd(StatKey.Puffs, 2);
            stats.ServerAdd(StatKey.Puffs);
            Seconds(0.5f);
            Assert.Equal(3, stats.Get(StatKey.Puffs));
            Assert.Equal(1, stats.Get(StatKey.JointsRolled));
            Assert.Null(Shown("Getting started"));

            // The counters are kept with the player's saves: after a restart the hint stays done.
            stats = Restart().GetComponent<PlayerStats>();
            Seconds(0.5f);
            Assert.Equal(3, stats.Get(StatKey.Puffs));
            Assert.Equal(20, stats.Get(StatKey.MoneyEarned));
            Assert.Null(Shown("Getting started"));
        }

        [Fact]
        public void ShopCounterOrderChargesKeepsTheMenuOpenAndRefusesWhenShort()
        {
            Level.Ground();
            Level.Prop<ShopCounter>("Counter", new Vector3(0f, 0f, 10f), new Vector3(1.2f, 1f, 0.6f));
            Host();
            // With $7, each croissant costs $3: the first order leaves $4 and the second leaves
            // $1. The third is refused because $1 is less than $3.
            Wallet.ServerAddMoney(7);
            Face(new Vector3(0f, 0.5f, 10f));
            Press(Keys.eKey);
            Assert.NotNull(Shown("What can I get you?"));
            Assert.Equal("$7", MenuCash());
            Click("Butter Croissant");
            Assert.Equal(4, Wallet.Money);
            Assert.NotNull(Shown("You wolf down the butter croissant."));
            // The cash readout is only checked after a frame has run past the purchase.
            Frames(1);
            Assert.Equal("$4", MenuCash());
            Click("Butter Croissant");
            Click("Butter Croissant");
            Assert.Equal(1, Wallet.Money);
            Assert.NotNull(Shown("Not enough cash for that."));
            Assert.True(ListMenuUI.IsOpen);
        }

        [Fact]
        public void ListMenuSkipsDisabledRowsAndEscapeClosesItNotThePause()
        {
            Host();
            var picks = new List<int>();
            // The callback receives the picked row's index. Clicking the disabled "Locked" row
            // adds nothing, and "Open" adds 0.
            ListMenuUI.Show("Pick", "one", new[]
            {
                new ListMenuUI.Row { label = "Open", enabled = true },
                new ListMenuUI.Row { label = "Locked", enabled = false },
            }, picks.Add);
            Assert.True(UiFocus.IsOpen);
            Click("Locked");
            Click("Open");
            Assert.Equal(new[] { 0 }, picks);
            // Escape here closes only the list menu; it does not open the pause menu behind it.
            Press(Keys.escapeKey);
            Assert.False(ListMenuUI.IsOpen);
            Assert.False(UiFocus.IsOpen);
            Assert.Null(Shown("Paused"));
        }

        [Fact]
        public void JobShiftPlaysOnTheTimingBarAndPaysThePoints()
        {
            TimingJob();
            PlayerAvatar me = Host();
            Face(new Vector3(0f, 0.5f, 10f));
            Press(Keys.eKey);
            Assert.NotNull(Shown("Round 1/5"));
            // The timing bar runs without taking UI focus.
            Assert.False(UiFocus.IsOpen);
            var zone = (RectTransform)Part("Zone");
            var marker = (RectTransform)Part("Marker");
            for (int round = 0; round < 5; round++)
            {
                float center = (zone.anchorMin.x + zone.anchorMax.x) * 0.5f;
                // Each round waits, for at most 600 frames, until the marker is within 0.03 of the
                // zone's centre, then hits. The 0.8 s wait lets the next round start.
                for (int i = 0; i < 600 && Mathf.Abs(marker.anchorMin.x - center) > 0.03f; i++) Frames(1);
                Press(Keys.spaceKey);
                Seconds(0.8f);
            }
            Assert.Null(Shown("Round"));
            // Twenty dollars is the lower bound expected when all five hits land. The closing
            // notice echoes the amount actually paid.
            Assert.True(Wallet.Money >= 20, "every hit landed: " + Wallet.Money);
            Assert.NotNull(Shown("Shift done - you earned $" + Wallet.Money + "."));
            Assert.Equal(1, me.GetComponent<PlayerStats>().Get(StatKey.JobsDone));
        }

        [Fact]
        public void JobShiftIgnoresKeysUnderAMenuAndQQuitsWithoutPay()
        {
            TimingJob();
            Host();
            Face(new Vector3(0f, 0.5f, 10f));
            Press(Keys.eKey);
            // Escape opens the pause menu, the Q pressed under it is ignored, and the second
            // Escape closes the menu. The shift is still on round 1 after that.
            Press(Keys.escapeKey);
            Press(Keys.qKey);
            Press(Keys.escapeKey);
            Assert.NotNull(Shown("Round 1/5"));
            Press(Keys.qKey);
            Assert.Null(Shown("Round 1/5"));
            Assert.NotNull(Shown("You clocked out early - no pay."));
            Assert.Equal(0, Wallet.Money);
        }

        [Fact]
        public void ChatLinesReachTheLogWithYourOwnMarkedAndFiltered()
        {
            // The name is set before Host, so the local player is named Tess.
            GameSettings.PlayerName = "Tess";
            PlayerAvatar me = Host();
            PlayerAvatar other = Join(new Vector3(3f, 0f, 3f));
            // The log shows this line as "hi there", with the angle brackets removed.
            Chat("hi <there>");
            // This line is sent right after the first and never reaches the log.
            Chat("too fast");
            // A joined peer has no name set, so its lines are labelled "...".
            other.Say("yo");
            string log = Shown("Tess (you):").text;
            // Your own lines are bold, in the accent colour, and marked "(you)".
            Assert.Contains("<color=#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor) + "><b>Tess (you):</b></color> hi there", log);
            Assert.Contains("<b>...:</b></color> yo", log);
            Assert.DoesNotContain("too fast", log);
            Seconds(0.5f);
            // Escape closes the line unsaid and does not reach the pause menu; so does an empty line.
            Press(Keys.tKey);
            Assert.True(UiFocus.IsOpen);
            // The text is typed but never submitted, so it must not appear in the log.
            Shown("Say something").GetComponentInParent<InputField>().text = "never mind";
            Press(Keys.escapeKey);
            Assert.False(UiFocus.IsOpen);
            Assert.Null(Shown("Resume"));
            // Submitting an empty line closes the field without sending anything.
            Chat("");
            Assert.False(UiFocus.IsOpen);
            Chat("now");
            Assert.EndsWith("</color> now", Shown("Tess (you):").text);
            Assert.DoesNotContain("never mind", Shown("Tess (you):").text);
        }

        /// <summary>T opens the chat line; the line is typed and Enter ends it.</summary>
        static void Chat(string line)
        {
            // T only opens the chat line when no other panel is open, as the panel test shows.
            Press(Keys.tKey);
            InputField field = Shown("Say something").GetComponentInParent<InputField>();
            field.text = line;
            field.Submit();
            // One frame lets the submitted line be handled before the caller checks the log.
            Frames(1);
        }

        [Fact]
        public void HoldingVShowsYouSpeakingOnEveryPeerUntilReleased()
        {
            PlayerAvatar me = Host();
            PlayerAvatar other = Join(new Vector3(3f, 0f, 3f));
            // The search includes inactive objects because the local player's own name tag is
            // hidden.
            TextMesh name = me.GetComponentInChildren<NameTag>(true).transform.Find("Name").GetComponent<TextMesh>();
            Color quiet = name.color;
            // V is held for two frames. Only the local player is marked as speaking; the other
            // peer is not.
            Keys.vKey.Press();
            Frames(2);
            Assert.True(me.Rig.Speaking);
            Assert.NotEqual(quiet, name.color);
            Assert.False(other.Rig.Speaking);
            Keys.vKey.Release();
            Frames(1);
            Assert.False(me.Rig.Speaking);
            Assert.Equal(quiet, name.color);
        }

        [Fact]
        public void TabPTVIAndJDoNothingWhileAnotherPanelIsOpen()
        {
            Host();
            // N opens the Emotes panel. While it is open, Tab, P, T and V open no phone or chat,
            // bring no DealerNpc, and start no speaking.
            Press(Keys.nKey);
            Assert.NotNull(Shown("Emotes"));
            foreach (KeyControl key in new[] { Keys.tabKey, Keys.pKey, Keys.tKey, Keys.vKey })
                Press(key);
            Assert.Null(Shown("Phone"));
            Assert.Null(Shown("Say something"));
            Assert.Null(ValviRo.Dealer.DealerNpc.Instance);
            Assert.False(PlayerAvatar.Local.Rig.Speaking);

            Press(Keys.escapeKey);
            Press(Keys.tabKey);
            Press(Keys.iKey);
            Press(Keys.jKey);
            Assert.NotNull(Shown("Phone"));
            Assert.Null(Shown("Inventory"));
            Assert.Null(Shown("Journal"));
        }

        [Fact]
        public void JListsTheCountersAndItsMapRowOpensTheMap()
        {
            PlayerAvatar me = Host();
            me.GetComponent<PlayerStats>().ServerAdd(StatKey.JointsRolled, 2);
            Press(Keys.jKey);
            // Screen joins every shown text with newlines, so this check covers the label and
            // count lines together.
            Assert.Contains("<b>Joints rolled</b>\n2", Screen());
            Assert.Contains("<b>Greened out</b>\n0", Screen());
            // The map row's label contains "<b>Map</b>". Clicking it closes the journal and opens
            // the map.
            Click("<b>Map</b>");
            Frames(1);
            Assert.Null(Shown("Journal"));
            Assert.NotNull(Shown("Sunset Island  -  [M] close"));
        }

        [Fact]
        public void NameTagsShowTheNameAreHiddenForYouMarkSpeakingAndBubbleForSixSeconds()
        {
            GameSettings.PlayerName = "Tess";
            PlayerAvatar me = Host();
            PlayerAvatar other = Join(new Vector3(3f, 0f, 3f));
            NameTag mine = me.GetComponentInChildren<NameTag>(true), theirs = other.GetComponentInChildren<NameTag>(true);
            Assert.Equal("Tess", mine.transform.Find("Name").GetComponent<TextMesh>().text);
            // Your own tag exists but stays inactive, so it is hidden for you.
            Assert.False(mine.gameObject.activeInHierarchy);
            TextMesh name = theirs.transform.Find("Name").GetComponent<TextMesh>();
            GameObject bubble = theirs.transform.Find("Bubble").gameObject;
            Assert.True(theirs.gameObject.activeInHierarchy);
            Assert.Equal("...", name.text);

            Color quiet = name.color;
            // The colour changes right away, without a frame being stepped.
            other.SetSpeaking(true);
            Assert.NotEqual(quiet, name.color);
            other.SetSpeaking(false);
            Assert.Equal(quiet, name.color);

            other.Say("hello there");
            Assert.True(bubble.activeSelf);
            Assert.Equal("hello there", bubble.GetComponent<TextMesh>().text);
            // The bubble is still up at 5.9 s and gone by 6.1 s.
            Seconds(5.9f);
            Assert.True(bubble.activeSelf);
            Seconds(0.2f);
            Assert.False(bubble.activeSelf);
        }

        [Fact]
        public void GameAudioPlaysACachedSilentClipThroughAOneShotThatGoesAway()
        {
            GameAudio.Play("chime", 0.5f);
            GameAudio.PlayAt("door", new Vector3(1f, 2f, 3f), 0.8f);
            // Each one-shot gets its own object named after the clip.
            AudioSource flat = Part("OneShot_chime").GetComponent<AudioSource>();
            AudioSource placed = Part("OneShot_door").GetComponent<AudioSource>();
            Assert.True(flat.isPlaying);
            // Play uses the very same clip instance that Get returns, so clips are cached by name.
            Assert.Same(GameAudio.Get("chime"), flat.clip);
            // Play gives a 2D source, while PlayAt gives a fully 3D source placed at the given
            // point.
            Assert.Equal(0f, flat.spatialBlend);
            Assert.Equal(1f, placed.spatialBlend);
            Assert.Equal(new Vector3(1f, 2f, 3f), placed.transform.position);
            var samples = new float[flat.clip.samples];
            flat.clip.GetData(samples, 0);
            // Every sample of the clip is zero, so the clip is silent.
            Assert.All(samples, s => Assert.Equal(0f, s));
            // After 0.7 s no object with either name remains, active or inactive.
            Seconds(0.7f);
            Assert.Null(Part("OneShot_chime"));
            Assert.Null(Part("OneShot_door"));
        }
    }
}
