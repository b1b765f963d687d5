/*
 * Drives one hosted player through simulated key presses, mouse input and timed frames, then
 * checks inventory, wallet, smoking, stoned level, stats, notices and on-screen text. Each test
 * calls Start first (or builds props and then calls it). The component properties fetch from me on
 * every access, so they follow the new avatar after Restart replaces it. Multiplayer cases add a
 * second avatar with Join and check what it holds or shows.
 */
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.Interaction.Tray;
using ValviRo.Player;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Issue 8: the player's stash, smoking and passing, the tray and food.</summary>
    public class StashTests : World
    {
        /// <summary>
        /// Set by Start and replaced by Restart. Every helper property reads through it, so it must
        /// be set before any of them is used.
        /// </summary>
        PlayerAvatar me;
        /// <summary>
        /// The simulated keyboard every Press, Hold and key Release in these tests goes through.
        /// </summary>
        static Keyboard K => Keyboard.current;
        PlayerInventory Inv => me.GetComponent<PlayerInventory>();
        PlayerEconomy Wallet => me.GetComponent<PlayerEconomy>();
        PlayerSmoking Smoking => me.GetComponent<PlayerSmoking>();
        PlayerStoned Stoned => me.GetComponent<PlayerStoned>();
        /// <summary>The joint in the first-person hand (the rig's own is the third-person one).</summary>
        JointModel FirstPersonJoint => me.GetComponentsInChildren<JointModel>(true).Single(j => j != me.Rig.Joint);
        /// <summary>
        /// Reads one counter from the player's PlayerStats, such as Puffs, BongHits or GreenedOut.
        /// </summary>
        int Stat(StatKey k) => me.GetComponent<PlayerStats>().Get(k);

        /// <summary>
        /// Notices is cleared after hosting, so later checks on Notices only see messages raised
        /// during the test. With the default money of 0 nothing is added, and the last frame lets
        /// the server-side money change show up.
        /// </summary>
        void Start(int money = 0)
        {
            Level.Ground();
            me = Host();
            Notices.Clear();
            if (money > 0) Wallet.ServerAddMoney(money);
            Frames(1);
        }

        /// <summary>H down: the joint is lit, then held for a pull of the given seconds.</summary>
        static void LightAndPull(float seconds)
        {
            K.hKey.Press();
            // The key is held for the light plus the pull, so LightAndPull(1f) holds H for
            // PlayerSmoking.LightTime + 1 s. The two frames after release let the release take
            // effect before the caller asserts.
            Seconds(PlayerSmoking.LightTime + seconds);
            K.hKey.Release();
            Frames(2);
        }

        /// <summary>
        /// Each case offers one dollar less than the price. The crown costs $250 at the counter and
        /// $255 delivered, so 249 and 254 both fall short. The delivered glass bong costs $95, so
        /// 94 falls short.
        /// </summary>
        [Theory]
        [InlineData("hat_crown", false, 249, "Not enough cash for Golden Crown ($250).")]
        [InlineData("hat_crown", true, 254, "Not enough cash for Golden Crown ($255).")]
        [InlineData("bong_glass", true, 94, "Not enough cash for Glass Bong ($95).")]
        public void PurchasesAreRefusedWhenTheMoneyIsShort(string id, bool delivery, int money, string notice)
        {
            Start(money);
            // Ids starting with "hat" go through the cosmetic purchase and everything else through
            // the gear purchase.
            if (id.StartsWith("hat")) Inv.RequestBuyCosmetic(id, delivery);
            else Inv.RequestBuyGear(id, delivery);
            Frames(1);
            // A refused purchase must leave the money, ownership, worn hat and bong state exactly
            // as they were.
            Assert.Equal(money, Wallet.Money);
            Assert.False(Inv.OwnsCosmetic(id) || Inv.OwnsGear(id));
            Assert.Equal(CosmeticDatabase.DefaultHat, Inv.WornHat);
            Assert.False(Inv.HasBong);
            Assert.Contains(notice, Screen());
        }

        [Fact]
        public void TheStashComesBackAfterARestart()
        {
            Start(400);
            Inv.ServerAddWeed("Default OG", 3.5f);
            Inv.ServerAddJoint("Default OG@0.50");
            Inv.ServerAddSeed("Default OG");
            Inv.RequestBuyGear("papers_hemp", false);
            Inv.RequestBuyCosmetic("hat_crown", false);
            // Restart hands back a new avatar, and me must be replaced with it before the
            // properties are read again.
            me = Restart();
            Frames(1);
            Assert.Equal(3.5f, Inv.GramsOf("Default OG"));
            // The joint id comes back with its "@" suffix intact, not reset to a plain strain
            // name.
            Assert.Equal("Default OG@0.50", Inv.PeekJoint(null));
            Assert.Equal(1, Inv.CountSeeds("Default OG"));
            Assert.Equal("papers_hemp", Inv.EquippedPapers.id);
            Assert.True(Inv.OwnsCosmetic("hat_crown"));
            Assert.Equal("hat_crown", Inv.WornHat);
            Assert.Equal(HeadwearStyle.Crown, me.Rig.Look.headwear);
            // Exactly one inventory file exists, and its name is the cleaned device identifier
            // plus ".json".
            string saved = Assert.Single(Directory.GetFiles(Path.Combine(DataPath, "PlayerInventories")));
            Assert.Equal(SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier) + ".json", Path.GetFileName(saved));
        }

        [Fact]
        public void HLightsAJointAndHoldingHTakesAPullThatGetsYouHigh()
        {
            Start();
            Inv.ServerAddJoint("Default OG");
            JointModel fp = FirstPersonJoint;
            K.hKey.Press();
            // At 0.5 s the joint is out in both hands but not yet lit. By 2 s in total it is lit,
            // held and being drawn on.
            Seconds(0.5f);
            Assert.True(me.Rig.Joint.gameObject.activeSelf && fp.gameObject.activeInHierarchy);
            Assert.False(fp.Lit);
            Seconds(1.5f);
            Assert.True(me.Rig.Joint.Lit && fp.Lit && me.Rig.HoldsJoint && me.Rig.Drawing);
            // The third-person arm brings the joint's mouth end to the lips.
            Assert.True(Vector3.Distance(me.Rig.Joint.transform.position, me.Rig.Mouth.position) < 0.03f);
            // Held for a pull of two seconds after the light.
            Seconds(PlayerSmoking.LightTime);
            // By now H has been down for 2 s plus LightTime.
            K.hKey.Release();
            Frames(2);
            // After the pull the joint has left the inventory and sits in the hand with less than
            // 0.9 left, and the first puff of a new strain is counted.
            Assert.Equal("Default OG", Smoking.HeldStrain);
            Assert.Equal(0, Inv.JointCount);
            Assert.True(Smoking.HeldLeft < 0.9f);
            Assert.Equal(1, Stat(StatKey.Puffs));
            Assert.Equal(1, Stat(StatKey.StrainsTried));

            Seconds(2f);
            // Two seconds of burning move the burn point at least 3 mm back from the joint's full
            // length. The ash shows, the twisted tip is hidden and the ember mesh has vertices.
            Assert.True(fp.BurnZ < JointModel.Length - 0.003f);
            Assert.True(AvatarTests.Part(fp.transform, "Ash").gameObject.activeSelf && !AvatarTests.Part(fp.transform, "TwistedTip").gameObject.activeSelf);
            Assert.True(AvatarTests.Part(fp.transform, "Ember").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // Your own exhale comes out below your view.
            Assert.True(me.Rig.Smoke.particleCount > 10);
            // The exhale particle system hangs under the player camera, so it moves with the view.
            Assert.Same(me.GetComponent<PlayerController>().PlayerCamera.transform, me.Rig.Smoke.transform.parent);
            Seconds(1f);
            // One more second pushes the level past BuzzedAt, which shows the buzz notice and
            // widens the field of view above 60.
            Assert.True(Stoned.Level > PlayerStoned.BuzzedAt);
            Assert.Contains("You feel a light buzz creeping in...", Screen());
            Assert.True(me.GetComponent<PlayerController>().PlayerCamera.fieldOfView > 60f);
        }

        [Fact]
        public void AJointBurnsDownToARoach()
        {
            Start();
            Inv.ServerAddJoint("Default OG@0.10");
            JointModel fp = FirstPersonJoint;
            // Counts AshFlicked events on the first-person joint. The count must stay at zero
            // through lighting, because the ash for the part already smoked is not flicked again.
            int flakes = 0;
            fp.AshFlicked += () => flakes++;
            Press(K.hKey);
            // A single tap of H is enough to take the joint into the hand.
            Assert.True(Smoking.Holding);
            // Lit where it was left: no flake of ash for the part already smoked.
            Seconds(PlayerSmoking.LightTime + 0.3f);
            Assert.True(fp.Lit);
            Assert.Equal(0, flakes);
            // Within the next 12 s the joint is gone from both the hand and the inventory, and the
            // roach notice is shown.
            Seconds(12f);
            Assert.False(Smoking.Holding);
            Assert.Equal(0, Inv.JointCount);
            Assert.Contains("Your joint burned down to a roach.", Screen());
        }

        [Fact]
        public void PuttingAJointOutKeepsTheRestAsAJoint()
        {
            Start();
            Inv.ServerAddJoint("Default OG");
            // After a one-second pull, putting the joint out returns it to the inventory. The
            // blend is kept and between 0.5 and 0.95 of it is left.
            LightAndPull(1f);
            Smoking.RequestPutOut();
            Frames(1);
            Assert.False(Smoking.Holding);
            string kept = Inv.PeekJoint(null);
            Assert.Equal("Default OG", JointId.Blend(kept));
            Assert.InRange(JointId.Left(kept), 0.5f, 0.95f);
            Assert.Contains("You put the Default OG joint out and saved the rest for later.", Screen());
        }

        [Fact]
        public void BTakesABongHit()
        {
            // $90 buys the glass bong at counter price with no delivery fee.
            Start(90);
            Inv.RequestBuyGear("bong_glass", false);
            Inv.ServerAddWeed("Default OG", 1f);
            Press(K.bKey);
            // One hit packs 0.35 g, so 1 g leaves 0.65 g (checked to 3 decimals).
            Assert.Equal(0.65f, Inv.GramsOf("Default OG"), 3);
            Assert.Equal(1, Stat(StatKey.BongHits));
            Seconds(3f);
            Assert.True(Stoned.Level > PlayerStoned.BuzzedAt);
        }

        [Fact]
        public void BRefusesWithoutABongOrWithoutWeed()
        {
            // The first B has weed but no bong. After all the weed is consumed and a bong is
            // bought, the second B fails on the weed instead. No hit is counted either time.
            Start(90);
            Inv.ServerAddWeed("Default OG", 1f);
            Press(K.bKey);
            Assert.Contains("You do not have a bong yet - the Smoke Shack sells them.", Screen());
            Inv.ServerConsumeWeed("Default OG", 1f);
            Inv.RequestBuyGear("bong_glass", false);
            Press(K.bKey);
            Assert.Contains("Not enough weed to pack a bowl (need 0.35 g).", Screen());
            Assert.Equal(0, Stat(StatKey.BongHits));
        }

        [Fact]
        public void PushingPastBakedGreensYouOutForAWhile()
        {
            Start();
            Inv.ServerAddJoint("Default OG");
            // Starting at level 1, a three-second pull pushes the player past baked.
            Stoned.ServerAdminSet(1f, "Default OG");
            LightAndPull(3f);
            Seconds(1f);
            Assert.True(Stoned.GreenedOut);
            Assert.Equal(1, Stat(StatKey.GreenedOut));
            // Notices is checked instead of Screen because the notice must have been raised at
            // some point, not still be on screen.
            Assert.Contains("Whoa... that was a lot. The world is melting. Just breathe.", Notices);
            // While greened out the CharacterController is off. After 12 s it is back on, and the
            // level has settled between 0.7 and 0.8.
            Assert.False(me.GetComponent<CharacterController>().enabled);
            Seconds(12f);
            Assert.False(Stoned.GreenedOut);
            Assert.InRange(Stoned.Level, 0.7f, 0.8f);
            Assert.Contains("You shake it off. Wow. Maybe slow down a little.", Notices);
            Assert.True(me.GetComponent<CharacterController>().enabled);
        }

        [Fact]
        public void AHighPlayerGigglesForEveryoneElse()
        {
            Start();
            // The second player stands 3 m ahead. At level 0.5 one of its active TextMesh children
            // reads "hehehe".
            PlayerAvatar other = Join(new Vector3(0f, 0f, 3f));
            other.GetComponent<PlayerStoned>().ServerAdminSet(0.5f, "Default OG");
            Frames(2);
            Assert.Contains(other.GetComponentsInChildren<TextMesh>(), t => t.gameObject.activeInHierarchy && t.text == "hehehe");
        }

        [Fact]
        public void ComingDownBringsTheMunchiesAndAFridgeSnackCuresThem()
        {
            Start();
            var fridge = Level.Prop<Fridge>("Fridge", new Vector3(0f, 0f, 5f), new Vector3(0.8f, 1.8f, 0.7f));
            // Coming down from 0.4 over 40 s starts the munchies.
            Stoned.ServerAdminSet(0.4f, "Default OG");
            Seconds(40f);
            PlayerHighEffect high = me.GetComponent<PlayerHighEffect>();
            Assert.True(high.HasMunchies);
            Assert.Contains("The munchies kick in. Maybe raid the fridge?", Notices);
            Face(fridge.transform.position + Vector3.up);
            Press(K.eKey);
            // With $0 the fridge refuses and the munchies stay. After $20 is added the snack
            // leaves $15, so it costs $5.
            Assert.Contains("Not enough cash for snacks.", Screen());
            Assert.True(high.HasMunchies);
            Wallet.ServerAddMoney(20);
            Press(K.eKey);
            Assert.False(high.HasMunchies);
            Assert.Equal(15, Wallet.Money);
            Assert.Contains("That hit the spot. Best snack ever.", Screen());
        }

        [Fact]
        public void SoberingUpEndsTheHighWithoutMunchies()
        {
            Start();
            Stoned.ServerAdminSet(0.8f, "Default OG");
            Seconds(8f);
            PlayerHighEffect high = me.GetComponent<PlayerHighEffect>();
            // Sober() is called while still high. Four seconds later the level is 0 and the high
            // ends without raising the munchies notice.
            high.Sober();
            Seconds(4f);
            Assert.Equal(0f, Stoned.Level);
            Assert.DoesNotContain("The munchies kick in. Maybe raid the fridge?", Notices);
            Assert.False(high.IsHigh);
            Assert.False(high.HasMunchies);
        }

        [Theory]
        [InlineData("Cold Soda", "Ahh, refreshing. (Cold Soda)")]
        [InlineData("Candy Bar", "the candy bar is perfect.|Brain freeze!! Owww...")]
        public void ShopCounterFoodDoesWhatItSays(string item, string notice)
        {
            Start(10);
            var counter = Level.Prop<ShopCounter>("Quick", new Vector3(0f, 0f, 5f), new Vector3(1.5f, 1f, 0.6f));
            // menuId is a private instance field, set through reflection to "quick" so this
            // counter offers that menu.
            typeof(ShopCounter).GetField("menuId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(counter, "quick");
            Face(counter.transform.position + Vector3.up * 0.8f);
            Press(K.eKey);
            Click(item);
            Frames(1);
            Assert.True(Wallet.Money < 10);
            // The expected notice is split on '|', and any one part found on screen, ignoring
            // case, passes. That lets the candy bar case accept either of its two messages.
            Assert.Contains(notice.Split('|'), n => Screen().Contains(n, System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void CoffeeMakesYouWalkFaster()
        {
            Start(10);
            var counter = Level.Prop<ShopCounter>("Cafe", new Vector3(0f, 0f, 5f), new Vector3(1.5f, 1f, 0.6f));
            // Teleports to x = 20 facing 90 degrees, walks forward for 1 s and returns the
            // distance gained along x. Starting from the same spot makes the two runs comparable.
            float Walk()
            {
                me.GetComponent<PlayerController>().Teleport(new Vector3(20f, 0f, 0f), 90f);
                Frames(2);
                K.wKey.Press();
                Seconds(1f);
                K.wKey.Release();
                Frames(2);
                return me.transform.position.x - 20f;
            }
            float before = Walk();
            Face(counter.transform.position + Vector3.up * 0.8f);
            Press(K.eKey);
            Click("Coffee");
            Assert.Contains("Buzzing! You feel faster for a while.", Screen());
            // Escape closes the store so W moves the player again.
            Press(K.escapeKey);
            // With coffee the second walk must cover more than 1.2 times the first.
            Assert.True(Walk() > before * 1.2f);
        }

        [Theory]
        [InlineData(2f, true)]
        [InlineData(6f, false)]
        public void GPassesALitJointToThePlayerInFront(float distance, bool passes)
        {
            // The joint is passed at 2 m but not at 6 m. In the failed case the joint stays with
            // the giver.
            Start();
            PlayerAvatar other = Join(new Vector3(0f, 0f, distance));
            Inv.ServerAddJoint("Default OG");
            Face(other.transform.position + Vector3.up * 1.2f, distance);
            Press(K.hKey);
            Seconds(2f);
            HandModel hand = me.GetComponentsInChildren<HandModel>(true).Single(h => h.name == "HandL");
            // Starts from the curl of the lit-joint grip. The loop then tracks the smallest curl
            // seen.
            float holding = AvatarTests.Curl(hand), least = holding;
            Press(K.gKey);
            // The first-person hand opens as it hands the joint over.
            for (int i = 0; i < 120 && me.Rig.PassTime >= 0f && me.Rig.PassTime < 0.5f; i++)
            {
                least = Mathf.Min(least, AvatarTests.Curl(hand));
                Frames(1);
            }
            Assert.Equal(passes, other.GetComponent<PlayerSmoking>().Holding);
            Assert.Equal(!passes, Smoking.Holding);
            if (passes) Assert.Contains("You passed the joint to", Screen());
            // The hand counts as opened only if its curl dropped more than 60 below the holding
            // grip.
            if (passes) Assert.True(least < holding - 60f, "the hand did not open");
        }

        [Theory]
        [InlineData(2f, true)]
        [InlineData(5f, false)]
        public void EOnAnotherPlayerGivesThemAJoint(float distance, bool gives)
        {
            // E on a player 2 m away moves the joint into their inventory. At 5 m nothing changes.
            Start();
            PlayerAvatar other = Join(new Vector3(0f, 0f, distance));
            Inv.ServerAddJoint("Default OG");
            Face(other.transform.position + Vector3.up * 1.2f, distance);
            Press(K.eKey);
            Assert.Equal(gives ? 1 : 0, other.GetComponent<PlayerInventory>().JointCount);
            Assert.Equal(gives ? 0 : 1, Inv.JointCount);
            if (gives) Assert.Contains("You passed a Default OG joint to", Screen());
        }

        /// <summary>
        /// Returns any RollingTray in the scene, or null when there is none.
        /// </summary>
        static RollingTray Tray() => Object.FindAnyObjectByType<RollingTray>();

        [Fact]
        public void RSetsACopyOfTheTrayTemplateOnTheGroundAheadAndPacksItAway()
        {
            Start();
            // Put down in the air, the player lands first.
            me.GetComponent<PlayerController>().Teleport(new Vector3(0f, 3f, 0f), 0f);
            Seconds(1.5f);
            // After 1.5 s of falling from 3 m the player stands at y = 0, checked to 2 decimals.
            Assert.Equal(0f, me.transform.position.y, 2);

            Press(K.rKey);
            RollingTray tray = Tray();
            // The tray is a networked copy of the first spawn prefab. The template itself stays
            // inactive and is never the object placed.
            GameObject template = NetworkManager.singleton.spawnPrefabs[0];
            Assert.True(tray.gameObject != template && !template.activeSelf && tray.netId != 0);
            // From the origin facing 0 degrees, the tray lands 1.6 m ahead at z = 1.6 and 0.016
            // above the ground.
            Assert.Equal(new Vector3(0f, 0.016f, 1.6f), tray.transform.position);
            Assert.Same(template.transform.Find("Board").GetComponent<Renderer>().sharedMaterial,
                tray.transform.Find("Board").GetComponent<Renderer>().sharedMaterial);
            Assert.Contains("You set down your rolling tray.", Screen());

            // The netId is kept before packing because the tray object is destroyed. Afterwards
            // the id must be gone from both the server and client spawned tables, and Unity's ==
            // null reports the destroyed object.
            uint id = tray.netId;
            Press(K.rKey);
            Assert.Equal("You packed your rolling tray away.", Notices.Last());
            Assert.False(NetworkServer.spawned.ContainsKey(id) || NetworkClient.spawned.ContainsKey(id));
            Assert.True(tray == null);

            // 1.6 m ahead of the ground's edge the ray down finds nothing.
            me.GetComponent<PlayerController>().Teleport(new Vector3(0f, 0f, 199.5f), 0f);
            Frames(2);
            Press(K.rKey);
            Assert.Equal("No flat spot to set the tray down here.", Notices.Last());
            Assert.Null(Tray());
        }

        [Fact]
        public void GCarriesTheTrayWhichBlocksPackingItAway()
        {
            Start();
            Press(K.rKey);
            RollingTray tray = Tray();
            var carryable = tray.GetComponent<Carryable>();
            Face(tray.transform.position, 1.2f);
            // G picks the placed tray up. While carried its collider is off and it rides above 1
            // m, and R is refused with a notice, leaving the tray in the scene.
            Press(K.gKey);
            Assert.True(carryable.IsCarried);
            Assert.True(me.GetComponent<PlayerCarry>().IsHolding);
            Assert.False(tray.GetComponent<Collider>().enabled);
            Assert.True(tray.transform.position.y > 1f);
            Press(K.rKey);
            Assert.Equal("Put your tray down first (G).", Notices.Last());
            Assert.NotNull(Tray());

            // A second G sets the tray down with its collider back on, at y = 0.015 checked to 3
            // decimals.
            Press(K.gKey);
            Assert.False(carryable.IsCarried);
            Assert.True(tray.GetComponent<Collider>().enabled);
            Assert.Equal(0.015f, tray.transform.position.y, 3);
        }

        [Fact]
        public void TheHudShowsWeedInGramsAndTheJointCount()
        {
            Start();
            // The weed line appears only once the player has weed. It shows grams to one decimal
            // and the joint count.
            Assert.DoesNotContain("Weed:", Screen());
            Inv.ServerAddWeed("Default OG", 3.5f);
            Inv.ServerAddJoint("Default OG");
            Frames(1);
            Assert.Contains("Weed: 3.5g | Joints: 1", Screen());
        }
    }
}
