/*
 * Uses each world prop as a player would and checks the HUD text, money, stats and transforms it
 * leaves behind. A test places props with Level, then Play adds ground and sun and hosts, so
 * networked props spawn with the scene; from there Face aims, E, Press and Hold work the keyboard,
 * and Frames or Seconds advance time. Until polls the screen a frame at a time for text that
 * appears after an unknown wait, such as a fish bite. Scene takes a prop, a field name and a value
 * and returns the prop, so settings chain before Play. Waits sit just past or short of the time
 * windows the props keep.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using ValviRo.Avatar;
using ValviRo.Bikes;
using ValviRo.Economy;
using ValviRo.Interaction;
using ValviRo.Player;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>The world's props, placed as a scene would and used the way a player does.</summary>
    public class PropTests : World
    {
        static Keyboard Keys => Keyboard.current;

        /// <summary>Ground and sun under the props already placed, then host from the menu.</summary>
        static PlayerAvatar Play()
        {
            Level.Ground();
            Level.Sun();
            return Host();
        }

        /// <summary>Runs frames until the text is on screen (at most the given seconds); false if it never shows.</summary>
        static bool Until(string text, float seconds)
        {
            // Time is counted in FrameTime steps, one per frame run, so Until("A bite", 8f) runs
            // at most 8 / FrameTime frames before giving up.
            for (float t = 0f; t < seconds; t += EngineLoop.FrameTime)
            {
                if (Screen().Contains(text)) return true;
                Frames(1);
            }
            // A last check after the loop catches text that appeared on the final frame run.
            return Screen().Contains(text);
        }

        /// <summary>Presses E and lets the HUD catch up with what it did.</summary>
        static void E()
        {
            Press(Keyboard.current.eKey);
            Frames(1);
        }

        /// <summary>Puts the player on the ground at a point, facing north.</summary>
        static void Stand(PlayerAvatar me, Vector3 at) => me.GetComponent<PlayerController>().Teleport(at, 0f);

        /// <summary>
        /// Read straight from the player's components, not from the HUD.
        /// </summary>
        static int Stat(PlayerAvatar me, StatKey key) => me.GetComponent<PlayerStats>().Get(key);
        static int Money(PlayerAvatar me) => me.GetComponent<PlayerEconomy>().Money;

        // ---------------------------------------------------------------- fishing

        static FishingSpot Spot(float x) => Level.Prop<FishingSpot>("FishingSpot", new Vector3(x, 0f, 10f), new Vector3(1f, 0.3f, 1f));

        [Fact]
        public void FishingCastsWaitsForABiteAndSellsTheCatch()
        {
            FishingSpot spot = Spot(0f);
            PlayerAvatar me = Play();
            // The spot's collider is 0.3 m tall with its centre raised by half that, so aiming
            // 0.15 m up hits its middle.
            Face(spot.transform.position + Vector3.up * 0.15f);
            Assert.Contains("[E] Cast a line (the pier)", Screen());

            // A junk catch sells for nothing and counts no fish, so cast until a fish bites.
            Match caught = Match.Empty;
            // At most eight casts; the loop stops on the first catch that matches the sale
            // message.
            for (int cast = 0; cast < 8 && !caught.Success; cast++)
            {
                E();
                Assert.Contains("You cast your line", Screen());
                // While the line is out a Rod hangs under the player camera and the one
                // LineRenderer belongs to the Bobber.
                Assert.NotNull(me.GetComponent<PlayerController>().PlayerCamera.transform.Find("Rod"));
                Assert.Equal("Bobber", Object.FindObjectsByType<LineRenderer>().Single().transform.parent.name);
                // A bite must show within 8 s of the cast.
                Assert.True(Until("A bite", 8f));
                // One more frame before the reel prompt is read.
                Frames(1);
                Assert.Contains("[E] REEL IT IN!!", Screen());
                E();
                // Group 1 captures the sale price; a junk catch shows You reeled in... instead and
                // leaves caught unmatched.
                caught = Regex.Match(Screen(), @"Caught a .* sold for \$(\d+)!");
                Assert.True(caught.Success || Screen().Contains("You reeled in..."), Screen());
                // Reeling in, fish or junk, removes the line.
                Assert.Empty(Object.FindObjectsByType<LineRenderer>());
            }
            // Money equals the one sale because junk paid nothing, and the fish counts once in
            // FishCaught.
            Assert.Equal(int.Parse(caught.Groups[1].Value), Money(me));
            Assert.Equal(1, Stat(me, StatKey.FishCaught));
        }

        [Fact]
        public void FishingTooEarlyTooLateOrWalkingOffLosesTheFish()
        {
            FishingSpot spot = Spot(0f);
            PlayerAvatar me = Play();
            Face(spot.transform.position + Vector3.up * 0.15f);

            // A second E before any bite pulls the line in empty.
            E();
            E();
            Assert.Contains("Nothing yet... you pulled the line in.", Screen());

            E();
            Assert.True(Until("A bite", 8f));
            // Pressing 2.1 s after the bite is too late to land it.
            Seconds(2.1f);
            E();
            Assert.Contains("Too slow - it got away!", Screen());

            E();
            Assert.True(Until("A bite", 8f));
            // With no press, the fish leaves by itself within 2.6 s of the bite.
            Seconds(2.6f);
            Assert.Contains("It got away!", Screen());

            E();
            // Standing at z 20, 10 m past the spot at z 10, slackens the line within two frames.
            Stand(me, new Vector3(0f, 0f, 20f));
            Frames(2);
            Assert.Contains("You wandered off - the line went slack.", Screen());

            // None of the four attempts leaves a line, pays or counts a fish.
            Assert.Empty(Object.FindObjectsByType<LineRenderer>());
            Assert.Equal(0, Money(me));
            Assert.Equal(0, Stat(me, StatKey.FishCaught));
        }

        [Fact]
        public void FishingIsOneLineAtATime()
        {
            // Two spots 4 m apart on the same row.
            FishingSpot first = Spot(0f), second = Spot(4f);
            Play();
            Face(first.transform.position + Vector3.up * 0.15f);
            E();
            Face(second.transform.position + Vector3.up * 0.15f);
            // With a line out, the second spot offers no cast, and E there still leaves just one
            // line.
            Assert.DoesNotContain("Cast a line", Screen());
            E();
            Assert.Single(Object.FindObjectsByType<LineRenderer>());
        }

        // ---------------------------------------------------------------- bikes

        static Bike PlaceBike() => Level.Prop<Bike>("Bike", new Vector3(0f, 0f, 10f), new Vector3(0.9f, 1.1f, 1.9f));

        [Fact]
        public void BikeMountsRidesRingsAndGetsOff()
        {
            Bike bike = PlaceBike();
            PlayerAvatar me = Play();
            var rider = me.GetComponent<PlayerBikeRider>();
            var controller = me.GetComponent<PlayerController>();
            // The bike's box is 1.1 m tall and centred at 0.55, so aiming 0.5 m up lands on it.
            Face(bike.transform.position + Vector3.up * 0.5f);
            Assert.Contains("[E] Ride bike", Screen());

            // Mounting sets the rider, the bike and the avatar rig to riding together, and the HUD
            // switches to the riding controls.
            E();
            Assert.True(rider.IsRiding);
            Assert.True(bike.Occupied);
            Assert.True(me.Rig.Riding);
            Assert.Contains("On the bike: W pedal", Screen());
            Assert.Contains("[E] Get off the bike", Screen());

            // Three seconds of W reach a cruise between 6 and TopSpeed and carry the rider past z
            // 20, over 10 m from the start, with the bike under them.
            Hold(Keys.wKey, 3f);
            float cruising = controller.BikeSpeed;
            Assert.InRange(cruising, 6f, PlayerBikeRider.TopSpeed);
            Assert.True(me.transform.position.z > 20f, me.transform.position.ToString());
            Assert.True(Vector3.Distance(bike.Position, me.transform.position) < 0.5f);
            // RidePhase past 10 shows the pedalling animation advanced during the ride.
            Assert.True(me.Rig.RidePhase > 10f);
            // Shift held with W lifts the speed more than 1 above TopSpeed.
            Keys.leftShiftKey.Press();
            Hold(Keys.wKey, 2f);
            Keys.leftShiftKey.Release();
            Assert.True(controller.BikeSpeed > PlayerBikeRider.TopSpeed + 1f);
            // One second of S brakes to exactly zero.
            Hold(Keys.sKey, 1f);
            Assert.Equal(0f, controller.BikeSpeed);

            // A left click, with a frame between press and release, rings the bell clip.
            Mouse.current.leftButton.Press();
            Frames(1);
            Mouse.current.leftButton.Release();
            Frames(1);
            Assert.Contains(Object.FindObjectsByType<AudioSource>(), a => a.isPlaying && a.clip.name == "bell");

            // Getting off clears all three riding flags and leaves the player within 1.5 m of the
            // bike.
            E();
            Assert.False(rider.IsRiding);
            Assert.False(bike.Occupied);
            Assert.False(me.Rig.Riding);
            Assert.True(Vector3.Distance(bike.transform.position, me.transform.position) < 1.5f);
            // The ride and the teleports on and off the bike are no walking.
            Assert.Equal(0, me.GetComponent<PlayerStats>().Get(StatKey.MetersWalked));
        }

        [Fact]
        public void WalkingOnFootCountsTheMetersWalked()
        {
            PlayerAvatar me = Play();
            // Two seconds of W on foot must give 7 to 8 meters, a walking speed of about 3.5 to 4
            // m/s.
            Hold(Keys.wKey, 2f);
            Assert.InRange(me.GetComponent<PlayerStats>().Get(StatKey.MetersWalked), 7, 8);
        }

        [Theory]
        [InlineData("frozen", "You have been frozen by the host.")]
        [InlineData("flying", "You can't hop on a bike right now.")]
        [InlineData("sitting", "Kicking back.")]
        [InlineData("carrying", "Put down what you're carrying first (G).")]
        public void BikeRefusesAFrozenFlyingSeatedOrCarryingPlayer(string state, string told)
        {
            // The bench at z 8.3 stands in front of the bike at z 10; the crate sits 3 m to the
            // side.
            Bike bike = PlaceBike();
            // The bench passes false and so gets no NetworkIdentity.
            Level.Prop<Seat>("Bench", new Vector3(0f, 0f, 8.3f), new Vector3(0.8f, 0.45f, 0.8f), false);
            Level.Prop<Carryable>("Crate", new Vector3(3f, 0f, 8f), new Vector3(0.4f, 0.4f, 0.4f));
            PlayerAvatar me = Play();
            switch (state)
            {
                case "frozen": me.GetComponent<ValviRo.Admin.PlayerGrants>().ServerSetFrozen(true); break;
                // F is pressed a frame after the fly grant.
                case "flying": me.GetComponent<ValviRo.Admin.PlayerGrants>().ServerSetFly(true); Frames(1); Press(Keys.fKey); break;
                // The player sits on the bench and waits 30 frames; no re-aim follows, since the
                // bike prompt must show from the seat.
                case "sitting": Face(new Vector3(0f, 0.2f, 8.3f)); E(); Frames(30); break;
                // Aiming at the crate and pressing G picks it up.
                case "carrying": Face(new Vector3(3f, 0.2f, 8f)); Press(Keys.gKey); break;
            }
            if (state != "sitting") Face(bike.transform.position + Vector3.up * 0.5f);
            Assert.Contains("[E] Ride bike", Screen());
            E();
            // Each state gets its own refusal message, and neither the rider nor the bike ends up
            // riding.
            Assert.Contains(told, Screen());
            Assert.False(me.GetComponent<PlayerBikeRider>().IsRiding);
            Assert.False(bike.Occupied);
        }

        [Fact]
        public void LooseBikeGoesHomeOnceNobodyIsNear()
        {
            Bike bike = PlaceBike();
            PlayerAvatar me = Play();
            Face(bike.transform.position + Vector3.up * 0.5f);
            // Ride north for 3 s, brake for 1 s and get off, leaving the bike past z 20.
            E();
            Hold(Keys.wKey, 3f);
            Hold(Keys.sKey, 1f);
            E();
            Vector3 parked = bike.transform.position;
            Assert.True(parked.z > 20f);

            // Four minutes with its rider beside it: it stays; with nobody near: it goes home.
            Seconds(241f);
            Assert.Equal(parked, bike.transform.position);
            // At z -40 the player is over 60 m from a bike parked past z 20.
            Stand(me, new Vector3(0f, 0f, -40f));
            Frames(2);
            // Within two frames the bike is back exactly at its placed point, (0, 0, 10).
            Assert.Equal(new Vector3(0f, 0f, 10f), bike.transform.position);
        }

        // ---------------------------------------------------------------- other props

        [Fact]
        public void TreasureChestPaysOnceThenRefills()
        {
            var chest = Level.Prop<TreasureChest>("Chest", new Vector3(0f, 0f, 10f), new Vector3(0.9f, 0.6f, 0.6f));
            PlayerAvatar me = Play();
            Face(chest.transform.position + Vector3.up * 0.3f);
            Assert.Contains("[E] Open the old chest", Screen());
            E();
            // The whole balance came from the chest, so it must be 40 to 90.
            int found = Money(me);
            Assert.InRange(found, 40, 90);
            Assert.Contains("You found $" + found + " in an old chest!", Screen());

            // A frame later the prompt reads empty, and E gives only the dust message without
            // paying.
            Frames(1);
            Assert.Contains("The chest is empty", Screen());
            E();
            Assert.Contains("Just dust and cobwebs. Try again later.", Screen());
            Assert.Equal(found, Money(me));

            // 240 s later the chest offers itself again and pays another 40 to 90.
            Seconds(240f);
            Assert.Contains("[E] Open the old chest", Screen());
            E();
            Assert.InRange(Money(me) - found, 40, 90);
        }

        [Theory]
        [InlineData("e")]
        [InlineData("escape")]
        [InlineData("space")]
        public void TelescopeZoomsInAndAKeyStepsAway(string key)
        {
            // The telescope gets no NetworkIdentity; its collider is 1.4 m tall, so aiming 1.2 m
            // up meets its upper part.
            var scope = Level.Prop<Telescope>("Telescope", new Vector3(0f, 0f, 10f), new Vector3(0.4f, 1.4f, 0.4f), false);
            PlayerAvatar me = Play();
            var controller = me.GetComponent<PlayerController>();
            Face(scope.transform.position + Vector3.up * 1.2f, 1f);
            E();
            Seconds(1f);
            Assert.Contains("Through the telescope", Screen());
            // Looking through narrows the view below 15 degrees and locks movement.
            Assert.True(controller.PlayerCamera.fieldOfView < 15f);
            Assert.True(controller.IsMovementLocked);

            // Reflection turns the key name into Keyboard's field: e gives eKey, escape gives
            // escapeKey, space gives spaceKey.
            Press((KeyControl)typeof(Keyboard).GetField(key + "Key").GetValue(Keys));
            Seconds(1f);
            // One second later the view is back above 55 degrees.
            Assert.True(controller.PlayerCamera.fieldOfView > 55f);
            // Escape also opens the pause menu (it reads the same key press); Escape closes it.
            if (key == "escape") Press(Keys.escapeKey);
            Assert.False(controller.IsMovementLocked);
        }

        /// <summary>
        /// DeltaAngle maps the 0 to 360 yaw into -180 to 180, so a door turned to 260 degrees reads
        /// -100.
        /// </summary>
        static float Swing(Component door) => Mathf.DeltaAngle(0f, door.transform.eulerAngles.y);

        [Fact]
        public void SwingDoorOpensAsAPlayerNearsOrOnE()
        {
            // Both doors are unnetworked; the shed door has autoOpen turned off.
            var auto = Level.Prop<SwingDoor>("FrontDoor", new Vector3(0f, 0f, 10f), new Vector3(1.4f, 2.2f, 0.1f), false);
            var manual = Scene(Level.Prop<SwingDoor>("ShedDoor", new Vector3(30f, 0f, 10f), new Vector3(1.4f, 2.2f, 0.1f), false), "autoOpen", false);
            PlayerAvatar me = Play();
            // With no player beside it, the front door stays shut.
            Seconds(1f);
            Assert.Equal(0f, Swing(auto));

            // Standing 2 m in front and 0.7 m to the side swings it to -100 degrees within a
            // second; the last argument compares to one decimal place.
            Stand(me, new Vector3(0.7f, 0f, 8f));
            Seconds(1f);
            Assert.Equal(-100f, Swing(auto), 1);
            // At z -10, 20 m away, it closes again.
            Stand(me, new Vector3(0f, 0f, -10f));
            Seconds(1f);
            Assert.Equal(0f, Swing(auto), 1);

            // Looking at the shed door leaves it shut; E opens it.
            Face(manual.transform.position + Vector3.up * 1.1f);
            Seconds(1f);
            Assert.Equal(0f, Swing(manual));
            Assert.Contains("[E] Open Door", Screen());
            E();
            Seconds(1f);
            Assert.Equal(-100f, Swing(manual), 1);
            // Stepping back to z 0, 10 m from the shed door, closes it.
            Stand(me, new Vector3(30f, 0f, 0f));
            Seconds(1f);
            Assert.Equal(0f, Swing(manual), 1);
        }

        [Fact]
        public void HouseDoorFadesAndMovesThePlayerInside()
        {
            // The destination sits at (50, 0, 50); the door is set to send the player there facing
            // yaw 90.
            Transform inside = new GameObject("Inside").transform;
            inside.position = new Vector3(50f, 0f, 50f);
            var door = Scene(Level.Prop<HouseDoor>("HouseDoor", new Vector3(0f, 0f, 10f), new Vector3(1.2f, 2.2f, 0.2f), false), "destination", inside);
            Scene(door, "destinationYaw", 90f);
            PlayerAvatar me = Play();
            Face(door.transform.position + Vector3.up * 1.1f);
            Assert.Contains("[E] Open door", Screen());
            E();
            // The fade runs right after E and has finished a second later, with the player exactly
            // at the destination.
            Assert.True(ValviRo.UI.ScreenFade.IsRunning);
            Seconds(1f);
            Assert.False(ValviRo.UI.ScreenFade.IsRunning);
            Assert.Equal(new Vector3(50f, 0f, 50f), me.transform.position);
            Assert.Equal(90f, me.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void BusStopRidesToAnotherStopForTheFare()
        {
            Transform arrival = new GameObject("Arrival").transform;
            // The arrival point is 3 m short of the Lighthouse stop at z 60, and the player lands
            // there rather than on the stop.
            arrival.position = new Vector3(60f, 0f, 57f);
            Scene(Level.Prop<BusStop>("Harbour", new Vector3(0f, 0f, 10f), new Vector3(2f, 2.5f, 0.5f)), "stopName", "Harbour");
            Scene(Scene(Level.Prop<BusStop>("Lighthouse", new Vector3(60f, 0f, 60f), new Vector3(2f, 2.5f, 0.5f)), "stopName", "Lighthouse"), "arrival", arrival);
            PlayerAvatar me = Play();
            Face(new Vector3(0f, 1.2f, 10f));
            Assert.Contains("[E] Bus stop - Harbour", Screen());
            E();
            // The list opened at Harbour names the stop the player is at.
            Assert.Contains("You are at: Harbour", Screen());
            Assert.DoesNotContain("<b>Harbour</b>", Screen());

            Click("Lighthouse");
            // With no money yet the $2 fare is refused.
            Frames(1);
            Assert.Contains("Fare is $2 - you're a bit short.", Screen());
            // The list stays open for another try; the fare is taken as the ride starts.
            me.GetComponent<PlayerEconomy>().ServerAddMoney(5);
            // 0 + 5 - 2 leaves 3 at once, before the ride ends.
            Click("Lighthouse");
            Assert.Equal(3, Money(me));
            // After 1.5 s the player stands exactly on the arrival point and the menu has closed.
            Seconds(1.5f);
            Assert.Equal(arrival.position, me.transform.position);
            Assert.Contains("Next stop: Lighthouse. Enjoy the island!", Screen());
            Assert.DoesNotContain("Island Shuttle", Screen());
            Assert.False(ValviRo.UI.ListMenuUI.IsOpen);
        }

        [Fact]
        public void RadioCyclesThroughItsTracksThenOff()
        {
            var radio = Level.Prop<Radio>("Radio", new Vector3(0f, 0.8f, 10f), new Vector3(0.4f, 0.25f, 0.2f));
            Play();
            var speaker = radio.GetComponent<AudioSource>();
            Face(radio.transform.position + Vector3.up * 0.1f);
            Assert.Contains("[E] Turn on the radio", Screen());
            // Each E steps to the next track; Notices holds each track's name once, and the clip
            // is named Radio_ plus the track name.
            for (int i = 0; i < ValviRo.Audio.RadioMusic.TrackCount; i++)
            {
                E();
                string name = ValviRo.Audio.RadioMusic.TrackName(i);
                Assert.Contains("Radio: " + name, Screen());
                Assert.Single(Notices, n => n == "Radio: " + name);
                Assert.Contains("[E] Next track (now: " + name + ")", Screen());
                Assert.True(speaker.isPlaying);
                Assert.Equal("Radio_" + name, speaker.clip.name);
            }
            // One more E after the last track switches the radio off and back to the first prompt.
            E();
            Assert.False(speaker.isPlaying);
            Assert.Contains("[E] Turn on the radio", Screen());
        }

        [Fact]
        public void HoldJobPaysEveryIntervalWhileEIsHeld()
        {
            var job = Level.Prop<JobSite>("Crates", new Vector3(0f, 0f, 10f), new Vector3(1f, 1f, 1f));
            PlayerAvatar me = Play();
            Face(job.transform.position + Vector3.up * 0.5f);
            Assert.Contains("Hold [E] to work (Odd Jobs)", Screen());
            // 1.9 s of holding pays nothing yet.
            Hold(Keys.eKey, 1.9f);
            Assert.Equal(0, Money(me));
            // Another 4.1 s brings $10 over two jobs, $5 each.
            Hold(Keys.eKey, 4.1f);
            Assert.Equal(10, Money(me));
            Assert.Equal(2, Stat(me, StatKey.JobsDone));
            // Once E is released, three more seconds add nothing.
            Seconds(3f);
            Assert.Equal(10, Money(me));
        }

        // ---------------------------------------------------------------- the level's dressing

        [Fact]
        public void RainAndAmbienceAreQuieterIndoors()
        {
            // A 1 m cube marking indoors, centred 1.5 m up at z 30.
            Level.Prop<IndoorZone>("Cabin", new Vector3(0f, 1.5f, 30f), Vector3.one, false);
            PlayerAvatar me = Play();
            SleepClock.Instance.ServerSetWeather(2);
            // Fifteen seconds pass before the outdoor levels are read: rain above 0.3 and over
            // 1000 particles a second.
            Seconds(15f);
            var weather = WeatherSystem.Instance;
            AudioSource rain = weather.GetComponent<AudioSource>();
            AudioSource wind = GameObject.FindObjectsByType<AudioSource>().First(a => a.name == "Wind");
            float rainOut = rain.volume, windOut = wind.volume;
            Assert.True(rain.isPlaying && rainOut > 0.3f, rainOut.ToString());
            Assert.True(weather.GetComponentInChildren<ParticleSystem>().emission.rateOverTime.constant > 1000f);

            // Standing at z 30 puts the player under the zone; five seconds later no rain falls,
            // the rain sounds at about 0.1 and the wind is under half its outdoor volume.
            Stand(me, new Vector3(0f, 0f, 30f));
            Seconds(5f);
            Assert.Equal(0f, weather.GetComponentInChildren<ParticleSystem>().emission.rateOverTime.constant);
            Assert.InRange(rain.volume, 0.09f, 0.11f);
            Assert.True(wind.volume < windOut * 0.5f, wind.volume + " " + windOut);
        }

        [Fact]
        public void SurfIsLoudAtTheShoreAndFadesInland()
        {
            // A flat island 90 m across: the sea is its border.
            var island = new GameObject("Island").AddComponent<Terrain>();
            // A 90 m terrain moved by -45 on x and z is centred on the origin with its edges at
            // -45 and 45.
            island.terrainData = new TerrainData { size = new Vector3(90f, 50f, 90f) };
            island.transform.position = new Vector3(-45f, 0f, -45f);
            PlayerAvatar me = Play();
            AudioSource surf = GameObject.FindObjectsByType<AudioSource>().First(a => a.name == "Surf");
            Seconds(4f);
            float inland = surf.volume;
            // z -38 is 7 m from the south edge at -45.
            Stand(me, new Vector3(0f, 0f, -38f));
            Seconds(4f);
            // At the shore the surf is above 0.1 and the inland level is under 30% of it; the surf
            // source sits beyond the edge, south of z -40.
            Assert.True(surf.volume > 0.1f && inland < surf.volume * 0.3f, inland + " " + surf.volume);
            Assert.True(surf.transform.position.z < -40f, surf.transform.position.ToString());
        }

        [Fact]
        public void ShopNpcTurnsToAPlayerWhoComesNearAndWaves()
        {
            var npc = Level.Prop<ShopNpc>("Clerk", new Vector3(0f, 0f, 10f), new Vector3(0.6f, 1.8f, 0.6f), false);
            // The clerk starts facing +x.
            npc.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            PlayerAvatar me = Play();
            // After 5 s it keeps that heading and has an AvatarRig child.
            Seconds(5f);
            AvatarRig rig = npc.GetComponentInChildren<AvatarRig>();
            Assert.NotNull(rig);
            Assert.Equal(90f, npc.transform.eulerAngles.y, 1);

            // 3 m south of the clerk, at z 7 against its z 10.
            Stand(me, new Vector3(0f, 0f, 7f));
            bool waved = false, raised = false;
            // Up to 300 frames, noting whether emote 1 plays and whether the right hand rises
            // above the head pivot on any frame.
            for (int i = 0; i < 60 * 5; i++)
            {
                Frames(1);
                waved |= rig.EmoteId == 1;
                // The wave lifts the hand above the head.
                raised |= rig.HandR.position.y > rig.HeadPivot.position.y;
            }
            Assert.True(waved && raised);
            // Yaw 180 faces -z, toward the player, to the nearest degree.
            Assert.Equal(180f, npc.transform.eulerAngles.y, 0);
        }

        [Fact]
        public void SeaWaterfallAndSignsDressTheLevel()
        {
            // One plain lit material fills every material slot the sea and waterfall take.
            Material plain = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var sea = new GameObject("Sea").AddComponent<WaterSurface>();
            Scene(Scene(sea, "waterMaterial", plain), "foamMaterial", plain);
            var fall = new GameObject("Waterfall").AddComponent<Waterfall>();
            fall.transform.position = new Vector3(20f, 8f, 40f);
            Scene(Scene(fall, "sheetMaterial", plain), "mistMaterial", plain);
            TextMesh sign = new GameObject("Text").AddComponent<TextMesh>();
            sign.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Only this text sits under Sign_Cafe; tag stays loose for comparison.
            sign.transform.SetParent(new GameObject("Sign_Cafe").transform, false);
            TextMesh tag = new GameObject("Text").AddComponent<TextMesh>();
            Play();

            Mesh waves = sea.transform.Find("WaveGrid").GetComponent<MeshFilter>().sharedMesh;
            // The foam's clear edge lies up the beach, nearer the island's centre than its wet edge.
            Mesh foam = sea.transform.Find("ShoreFoam").GetComponent<MeshFilter>().sharedMesh;
            Vector3[] edge = foam.vertices;
            // Of the first two foam vertices, the dry one is the one with lower vertex alpha.
            int dry = foam.colors32[0].a < foam.colors32[1].a ? 0 : 1;
            Assert.True(new Vector2(edge[dry].x - 20f, edge[dry].z - 34f).magnitude < new Vector2(edge[1 - dry].x - 20f, edge[1 - dry].z - 34f).magnitude);
            // Vertex 5000 of the wave grid must move within 20 frames.
            float crest = waves.vertices[5000].y;
            Frames(20);
            Assert.NotEqual(crest, waves.vertices[5000].y);

            // Two sheets, a playing sound and live mist particles show the waterfall built itself.
            Assert.NotNull(fall.transform.Find("Sheet0"));
            Assert.NotNull(fall.transform.Find("Sheet1"));
            Assert.True(fall.GetComponent<AudioSource>().isPlaying);
            Assert.True(fall.GetComponentInChildren<ParticleSystem>().particleCount > 0);
            Material sheet = fall.transform.Find("Sheet0").GetComponent<Renderer>().sharedMaterial;
            // The sheet's texture offset must scroll within 10 frames.
            Vector2 offset = sheet.mainTextureOffset;
            Frames(10);
            Assert.NotEqual(offset, sheet.mainTextureOffset);

            // The sign's text gets the ValviRo/SignText shader and the loose text mesh does not;
            // ?. covers a missing material.
            Assert.Equal("ValviRo/SignText", sign.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            Assert.NotEqual("ValviRo/SignText", tag.GetComponent<MeshRenderer>().sharedMaterial?.shader.name);
        }
    }
}
