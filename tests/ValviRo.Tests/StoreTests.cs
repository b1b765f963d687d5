/*
 * Checks the clothes store, the Smoke Shack, delivered orders, seeds and grow pots, the rolling
 * minigame, the strain picker, the dealer and the main menu's look preview. Each check uses
 * simulated keys and Click on on-screen labels, then looks at inventory, wallet, rig and UI state.
 * Start hosts a player with optional money, and UseCounter places a counter 5 m ahead and presses
 * E on it. PlaceTray and RollByHand script the six rolling steps that several tests share.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Avatar;
using ValviRo.Dealer;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Interaction.Tray;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Issue 9: the stores, the strain picker and rolling, the dealer, the menu's preview.</summary>
    public class StoreTests : World
    {
        /// <summary>
        /// Set by Start, which PlaceTray also calls. The inventory and wallet properties read
        /// through it.
        /// </summary>
        PlayerAvatar me;
        static Keyboard K => Keyboard.current;
        PlayerInventory Inv => me.GetComponent<PlayerInventory>();
        PlayerEconomy Wallet => me.GetComponent<PlayerEconomy>();

        /// <summary>
        /// Unlike the stash tests, this Start does not clear Notices.
        /// </summary>
        void Start(int money = 0)
        {
            Level.Ground();
            me = Host();
            if (money > 0) Wallet.ServerAddMoney(money);
            Frames(1);
        }


        /// <summary>Walks up to a counter prop and presses E on it.</summary>
        static void UseCounter<T>(string name, bool networked = false) where T : Component
        {
            // The counter is placed at (0, 0, 5) with a size of 1.5 × 1 × 0.6. The frame before
            // facing lets the new prop settle, and the aim point is 0.8 m above its base.
            T counter = Level.Prop<T>(name, new Vector3(0f, 0f, 5f), new Vector3(1.5f, 1f, 0.6f), networked);
            Frames(1);
            Face(counter.transform.position + Vector3.up * 0.8f);
            Press(K.eKey);
        }

        [Fact]
        public void TheClothesStoreSellsAndWearsClothes()
        {
            Start(300);
            AvatarRig before = me.Rig;
            UseCounter<ThreadsCounter>("ThreadsCounter");
            Assert.True(StoreUI.IsOpen);
            Assert.Contains("Surf & Threads", Screen());
            Click("Hats");
            Click("Golden Crown");
            Click("Buy  $250");
            Frames(1);
            Assert.Equal("hat_crown", Inv.WornHat);
            // $300 minus the $250 crown leaves $50.
            Assert.Equal(50, Wallet.Money);
            Assert.Contains("Bought Golden Crown for $250.", Screen());
            // Wearing it rebuilds the body with the crown on.
            Assert.NotSame(before, me.Rig);
            Assert.Equal(HeadwearStyle.Crown, me.Rig.Look.headwear);
            Assert.Contains("Golden Crown</b>   <color=#BFE8B0>Worn", Screen());
            Click("Your own headwear");
            // Switching back to the default headwear and then to the crown again charges nothing,
            // so the money stays at $50.
            Click("Wear");
            Frames(1);
            Assert.Equal(CosmeticDatabase.DefaultHat, Inv.WornHat);
            Click("Golden Crown");
            Click("Wear");
            Frames(1);
            Assert.Equal("hat_crown", Inv.WornHat);
            Assert.Equal(50, Wallet.Money);
            Press(K.escapeKey);
            Assert.False(StoreUI.IsOpen);
            Assert.DoesNotContain("Wearing it", Screen());
        }

        [Fact]
        public void TheSmokeShackSellsGearAndRefusesWhenBroke()
        {
            Start(100);
            UseCounter<GearCounter>("GearCounter");
            Assert.Contains("Smoke Shack", Screen());
            Click("Bongs");
            Click("Amber Bong");
            // With $100 the $130 amber bong is refused. The $90 glass bong is bought and equipped,
            // leaving $10.
            Click("Buy  $130");
            Frames(1);
            Assert.False(Inv.HasBong);
            Assert.Contains("Not enough cash for Amber Bong ($130).", Screen());
            Click("Glass Bong");
            Click("Buy  $90");
            Frames(1);
            Assert.Equal("bong_glass", Inv.EquippedPiece.id);
            Assert.Equal(10, Wallet.Money);
            Assert.Contains("Glass Bong</b>   <color=#BFE8B0>Equipped", Screen());
            // Picking "No bong" and equipping it unequips the bong.
            Click("No bong");
            Click("Equip");
            Frames(1);
            Assert.False(Inv.HasBong);
            Click("Close");
            Assert.False(StoreUI.IsOpen);
        }

        [Fact]
        public void OrderedAwayFromACounterEachItemCostsTheDeliveryFee()
        {
            Start(100);
            // Tab opens the list menu, and choosing the Smoke Shack there opens the store away
            // from any counter.
            Press(K.tabKey);
            Click("Smoke Shack");
            Frames(1);
            Assert.False(ListMenuUI.IsOpen);
            Assert.Contains("(delivered, +$5 an item)", Screen());
            Click("Bongs");
            Click("Glass Bong");
            // Delivered, the $90 bong costs $95, leaving $5 of $100.
            Click("Buy  $95");
            Frames(1);
            Assert.True(Inv.HasBong);
            Assert.Equal(5, Wallet.Money);
        }

        [Fact]
        public void SeedsFromTheSmokeShackArePlantedInAGrowPot()
        {
            Start(20);
            var pot = Level.Prop<GrowPot>("GrowPot1", new Vector3(3f, 0f, 5f), new Vector3(0.6f, 0.5f, 0.6f));
            UseCounter<GearCounter>("GearCounter");
            Click("Seeds");
            // A $10 seed out of $20. Pressing E on the pot afterwards plants it with that strain
            // and empties the seed list.
            Click("Buy a seed  $10");
            Frames(1);
            Assert.Equal(1, Inv.CountSeeds("Default OG"));
            Assert.Contains("(you have 1)", Screen());
            Press(K.escapeKey);
            Face(pot.transform.position + Vector3.up * 0.4f);
            Press(K.eKey);
            Assert.Equal("Default OG", pot.Strain);
            Assert.Equal(0, Inv.seeds.Count);
        }

        // ---- rolling ----

        RollingTray PlaceTray()
        {
            // The tray prop is created before Start lays the ground and hosts the player. The
            // player then faces a point 5 cm above the tray.
            var tray = Level.Prop<RollingTray>("RollingTray", new Vector3(0f, 0.8f, 4f), new Vector3(0.6f, 0.05f, 0.4f));
            Start();
            Face(tray.transform.position + Vector3.up * 0.05f);
            return tray;
        }

        /// <summary>The six steps by hand: A/D, a mouse sweep, W, a drag to the right, W.</summary>
        static void RollByHand()
        {
            // Eight alternating presses, starting with A, give four on A and four on D.
            for (int i = 0; i < 8; i++) Press(i % 2 == 0 ? K.aKey : K.dKey);
            // 8 × (20, 12) is a sweep of (160, 96) in total. The later drag is 8 × 25 = 200 to the
            // right.
            Drag(new Vector2(20f, 12f));
            Hold(K.wKey, 4f);
            // After the first hold on W the next prompt must be on screen, or the later steps
            // would go to the wrong stage.
            Assert.Contains("Lick the gum line", Screen());
            Drag(new Vector2(25f, 0f));
            Hold(K.wKey, 2.5f);
        }

        /// <summary>
        /// Holds the left button for eight frames, adding the same delta each frame, then releases
        /// and waits one frame.
        /// </summary>
        static void Drag(Vector2 step)
        {
            Mouse.current.leftButton.Press();
            for (int i = 0; i < 8; i++) { Mouse.current.delta.MoveBy(step); Frames(1); }
            Mouse.current.leftButton.Release();
            Frames(1);
        }

        [Fact]
        public void RollingByHandTurnsWeedIntoAJoint()
        {
            // Rolling one joint uses 1 g, so 3.5 g drops to 2.5 g. When rolling ends, the joint is
            // counted and movement is unlocked.
            PlaceTray();
            Inv.ServerAddWeed("Default OG", 3.5f);
            Press(K.eKey);
            Assert.Contains("Grind", Screen());
            RollByHand();
            Seconds(2f);
            Assert.Equal("Default OG", Inv.PeekJoint(null));
            Assert.Equal(2.5f, Inv.GramsOf("Default OG"), 3);
            Assert.Equal(1, me.GetComponent<PlayerStats>().Get(StatKey.JointsRolled));
            Assert.False(me.GetComponent<PlayerController>().IsMovementLocked);
        }

        [Fact]
        public void ECancelsRolling()
        {
            PlaceTray();
            Inv.ServerAddWeed("Default OG", 3.5f);
            // E starts rolling, A makes one grind step and a second E cancels. No joint is made,
            // the weed is untouched and movement is unlocked again.
            Press(K.eKey);
            Press(K.aKey);
            Press(K.eKey);
            Seconds(1f);
            Assert.DoesNotContain("Grind", Screen());
            Assert.False(me.GetComponent<PlayerController>().IsMovementLocked);
            Assert.Equal(0, Inv.JointCount);
            Assert.Equal(3.5f, Inv.GramsOf("Default OG"));
        }

        [Fact]
        public void RollingWithoutWeedIsRefused()
        {
            PlaceTray();
            // With no weed, E on the tray gives a notice and never starts the grind step.
            Press(K.eKey);
            Assert.Contains("You need weed first - text the dealer with [Tab] or [P].", Screen());
            Assert.DoesNotContain("Grind", Screen());
        }

        [Fact]
        public void TwoStrainsAreMixedHalfAndHalfFromThePickerOnYourOwnTray()
        {
            Start();
            // R places the player's own tray. With two strains in stock, E opens the strain
            // picker.
            Press(K.rKey);
            Face(Object.FindAnyObjectByType<RollingTray>().transform.position);
            Inv.ServerAddWeed("Default OG", 2f);
            Inv.ServerAddWeed("Blue Dream", 2f);
            Press(K.eKey);
            Assert.True(StrainPickerUI.IsOpen);
            Assert.Contains("What are you rolling?", Screen());
            // The mix takes 0.5 g of each strain, so both 2 g stocks fall to 1.5 g. The joint id
            // joins both names with '+'.
            Click("Mix  Blue Dream + Default OG");
            Click("Roll it");
            Frames(1);
            RollByHand();
            Seconds(2f);
            Assert.Equal("Blue Dream+Default OG", Inv.PeekJoint(null));
            Assert.Equal(1.5f, Inv.GramsOf("Default OG"), 3);
            Assert.Equal(1.5f, Inv.GramsOf("Blue Dream"), 3);
        }

        // ---- the dealer ----

        [Fact]
        public void TextingTheDealerBringsHimAndHeSellsWeed()
        {
            Start(100);
            // P texts the dealer, who waits 6 m ahead, and the HUD shows his distance.
            Press(K.pKey);
            Assert.True(DealerNpc.Instance.IsAvailable);
            Assert.Contains("Your dealer is waiting 6m ahead with some Default OG.", Screen());
            Assert.Contains("Dealer: 6m straight ahead", Screen());
            Face(DealerNpc.Instance.transform.position + Vector3.up * 1.2f);
            Press(K.eKey);
            // Default OG sells as 3.5 g for $20, leaving $80. After the sale the dealer is no
            // longer available and his HUD line is gone.
            Click("Default OG");
            Frames(2);
            Assert.Equal(3.5f, Inv.GramsOf("Default OG"));
            Assert.Equal(80, Wallet.Money);
            Assert.False(DealerNpc.Instance.IsAvailable);
            Assert.DoesNotContain("Dealer:", Screen());
        }

        [Fact]
        public void ThePhoneTextsTheDealerForAnUnlockedStrain()
        {
            Start(150);
            // At first the phone lists Blue Dream but not Pineapple Express. Picking Blue Dream
            // closes the menu and summons the dealer with that strain.
            Press(K.tabKey);
            Assert.Contains("Blue Dream", Screen());
            Assert.DoesNotContain("Pineapple Express", Screen());
            Click("Blue Dream");
            Frames(1);
            Assert.False(ListMenuUI.IsOpen);
            Assert.True(DealerNpc.Instance.IsAvailable);
            Assert.Contains("with some Blue Dream.", Screen());
        }

        [Fact]
        public void IListsTheWeedJointsSeedsAndEquippedGear()
        {
            // $100 covers the wooden grinder. The list shows weed in grams, the joint count even
            // when it is 0, seeds as a count and each equipped item under its slot name.
            Start(100);
            Inv.ServerAddWeed("Blue Dream", 3.5f);
            Inv.ServerAddSeed("Default OG");
            Inv.ServerAddSeed("Default OG");
            Inv.RequestBuyGear("grinder_wood", false);
            Frames(1);
            Press(K.iKey);
            string listed = Screen();
            Assert.Contains("<b>Blue Dream</b>   <size=18>weed</size>\n3.5g", listed);
            Assert.Contains("<b>Joints</b>\n0", listed);
            Assert.Contains("<b>Default OG</b>   <size=18>seeds</size>\nx2", listed);
            Assert.Contains("<b>Grinder</b>\nWooden Grinder", listed);
            // Clicking a row closes the inventory list.
            Click("Joints");
            Assert.False(ListMenuUI.IsOpen);
        }

        [Fact]
        public void TheDealerRefusesWhileOutAndWhenBroke()
        {
            Start();
            // The second text arrives while the dealer is already out, so it is refused as busy.
            ValviRo.Phone.Phone.Local.RequestTextDealer("Default OG");
            ValviRo.Phone.Phone.Local.RequestTextDealer();
            Frames(1);
            Assert.Contains("Your dealer is busy with someone else. Try again in a bit.", Screen());
            Face(DealerNpc.Instance.transform.position + Vector3.up * 1.2f);
            Press(K.eKey);
            // With no money the $20 sale is refused. No weed is added, and the dealer stays
            // available.
            Click("Default OG");
            Frames(1);
            Assert.Contains("Not enough cash for Default OG ($20).", Screen());
            Assert.Equal(0f, Inv.GetTotalGrams());
            Assert.True(DealerNpc.Instance.IsAvailable);
        }

        [Fact]
        public void TheServerSummonsTheDealerAndDismissesHim()
        {
            Start();
            // Two server-side meet requests for the local connection, one with a strain and one
            // with null. The dealer ends up available with the "Dealer summoned." notice, and
            // ServerDismiss takes him away and clears the HUD line.
            DealerNpc.ServerRequestMeet(NetworkServer.localConnection, "Blue Dream", true);
            DealerNpc.ServerRequestMeet(NetworkServer.localConnection, null, true);
            Frames(1);
            Assert.True(DealerNpc.Instance.IsAvailable);
            Assert.Contains("Dealer summoned.", Screen());
            DealerNpc.ServerDismiss();
            Frames(1);
            Assert.False(DealerNpc.Instance.IsAvailable);
            Assert.DoesNotContain("Dealer:", Screen());
        }

        // ---- the main menu ----

        [Fact]
        public void TheMenuShowsTheChosenLookOnThePreviewStage()
        {
            // Boots to the main menu without hosting a player.
            Boot();
            Frames(1);
            Click("Change look");
            Frames(1);
            // The preset is read from GameSettings.Preset, so the check follows whatever look is
            // currently chosen.
            AvatarPreset preset = AvatarPresets.Get(GameSettings.Preset);
            Assert.Contains("Look: " + preset.name, Screen());
            AvatarRig shown = PreviewStage.Instance.GetComponentInChildren<AvatarRig>();
            // The rig on the preview stage wears the look built from the chosen preset. Some
            // RawImage in the scene displays the stage's texture.
            Assert.Equal(AvatarPresets.ToLook(preset), shown.Look);
            Assert.Contains(Object.FindObjectsByType<UnityEngine.UI.RawImage>(), r => r.texture == PreviewStage.Instance.Texture);
        }
    }
}
