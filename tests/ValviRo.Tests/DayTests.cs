/*
 * Drives the day clock, sleep, weather and growing through a hosted world and checks what follows
 * from each. Each test places a level, hosts, and then moves the clock with SetTime. SetTime calls
 * the server's time setter and runs four seconds, so lights, sky, sounds and weather have settled
 * before the asserts. Input goes through Face and Press on the simulated keyboard. Results are
 * read back from static state such as DayNightCycle, SleepClock and WeatherState, or from
 * on-screen text through Shown. Wake mimics a scene load by filling private serialized fields on
 * an inactive object before activating it.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ValviRo.Economy;
using ValviRo.Effects;
using ValviRo.Interaction;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    /// <summary>Issue 5: the day clock, the things that follow it, sleeping, weather and growing.</summary>
    public class DayTests : World
    {
        /// <summary>
        /// Times of day are fractions of a whole day: 0.5 is twelve o'clock and 0 is midnight, just
        /// as 22f / 24f below is ten at night.
        /// </summary>
        const float Noon = 0.5f, Midnight = 0f;

        // ---- day and night ----

        [Fact]
        public void TheSkyLampsAndAmbienceFollowTheSun()
        {
            Level.Ground();
            Light sun = Level.Sun();
            var lampObject = new GameObject("Lamp");
            // The object stays inactive so that Wake can set the private lampLight field before
            // the NightLamp wakes up on activation.
            lampObject.SetActive(false);
            Light lamp = lampObject.AddComponent<Light>();
            Wake<NightLamp>(lampObject, ("lampLight", lamp));
            var window = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<Renderer>();
            // The window and the NightGlow entry share this one material. The noon check later
            // expects the renderer to hold a different material, so the shared one is left as it
            // was.
            Material dark = window.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var glow = new NightGlow.GlowMaterial { material = dark, glowColor = new Color(1f, 0.8f, 0.5f) };
            var glowObject = new GameObject("Glow");
            glowObject.SetActive(false);
            Wake<NightGlow>(glowObject, ("materials", new[] { glow }));
            var profile = new VolumeProfile();
            ColorAdjustments exposure = profile.Add<ColorAdjustments>();
            var fx = new GameObject("PostFx");
            fx.AddComponent<Volume>().sharedProfile = profile;
            fx.AddComponent<PostFxController>();
            Host();

            // The game starts at eight in the morning and the sun climbs.
            float morning = DayNightCycle.SunElevation;
            // morning was read before any time passed, so the range check applies to the eight
            // o'clock start and the second check shows that elevation grows with time.
            Seconds(5);
            Assert.InRange(morning, 29f, 31f);
            Assert.True(DayNightCycle.SunElevation > morning);

            SetTime(Noon);
            Assert.InRange(DayNightCycle.SunElevation, 59f, 60f);
            // An elevation near 60 degrees means the light points 30 degrees off straight down, so
            // the sun's backward vector lies about 30 degrees from up.
            Assert.InRange(Vector3.Angle(-sun.transform.forward, Vector3.up), 29f, 31f);
            Assert.True(sun.intensity > 1f);
            Assert.Equal(0f, RenderSettings.skybox.GetFloat("_Night"));
            Assert.True(RenderSettings.ambientSkyColor.b > 0.5f);
            Assert.False(lamp.enabled);
            Assert.NotSame(dark, window.sharedMaterial);
            // Brightness sums red, green and blue, so 0 means the emission is black.
            Assert.Equal(0f, Brightness(window.sharedMaterial.GetColor("_EmissionColor")));
            Assert.Equal(0f, StarsAlpha());
            Assert.InRange(Volume("Crickets"), 0f, 0.01f);
            // TryGet falling back to -1 puts a missing ColorAdjustments outside every checked
            // range, so its absence fails the test.
            Assert.InRange(FxProfile(fx).TryGet(out ColorAdjustments c) ? c.postExposure.value : -1f, 0.14f, 0.16f);

            SetTime(Midnight);
            Assert.True(DayNightCycle.SunElevation < -50f);
            Assert.Equal(0f, sun.intensity);
            Assert.Equal(1f, RenderSettings.skybox.GetFloat("_Night"));
            Assert.True(RenderSettings.ambientSkyColor.b < 0.2f);
            Assert.True(lamp.enabled);
            // The third argument rounds both values to three decimal places before comparing them.
            Assert.Equal(2.2f, lamp.intensity, 3);
            // At midnight the window's emission must equal the configured glow colour exactly, not
            // a scaled-down share of it.
            Assert.Equal(glow.glowColor, window.sharedMaterial.GetColor("_EmissionColor"));
            Assert.Equal(1f, StarsAlpha());
            Assert.True(Named("Moon").activeSelf);
            Assert.True(Volume("Crickets") > 0.1f);
            Assert.InRange(FxProfile(fx).TryGet(out c) ? c.postExposure.value : -1f, 0.54f, 0.56f);
            // exposure belongs to the profile asset itself, while FxProfile reads Volume.profile,
            // which gives the volume its own copy; the asset is expected to keep 0.
            Assert.Equal(0f, exposure.postExposure.value);
        }

        // ---- sleep ----

        [Fact]
        public void SleepingAfterSunsetSkipsToMorning()
        {
            Bed bed = PlaceAndHost<Bed>("Bed", new Vector3(2f, 0.5f, 0.9f));
            // At ten at night, 22 / 24 ≈ 0.917, the sun has set, so the bed accepts.
            SetTime(22f / 24f);
            // The offset is kept so the check can show that sleeping moved the clock forward,
            // rather than merely reading morning.
            double offset = SleepClock.Offset;

            Face(bed.transform.position + Vector3.up * 0.4f);
            Press(Keyboard.current.eKey);
            Seconds(2);

            // TimeOfDay times 24 gives hours: 7 to 7.05 means just after seven, for example 0.2925
            // × 24 ≈ 7.02.
            Assert.InRange(DayNightCycle.TimeOfDay * 24f, 7f, 7.05f);
            Assert.True(SleepClock.Offset > offset);
            Assert.Equal(1, Stats().Get(StatKey.NightsSlept));
            Assert.True(Shown("You sleep like a log. Good morning!"));
        }

        [Fact]
        public void ByDayTheBedRefuses()
        {
            Bed bed = PlaceAndHost<Bed>("Bed", new Vector3(2f, 0.5f, 0.9f));
            SetTime(Noon);
            double offset = SleepClock.Offset;

            Face(bed.transform.position + Vector3.up * 0.4f);
            // The prompt already warns at noon, before E is pressed.
            Assert.Contains("too bright to sleep", ValviRo.Interaction.PlayerInteractor.Local.CurrentPrompt);
            Press(Keyboard.current.eKey);
            Seconds(1);

            // An unchanged offset shows that the refusal left the clock alone.
            Assert.Equal(offset, SleepClock.Offset);
            Assert.Equal(0, Stats().Get(StatKey.NightsSlept));
            Assert.True(Shown("You're not tired yet. Try again after sunset."));
        }

        // ---- weather ----

        [Fact]
        public void TheForecastTurnsWithTheClock()
        {
            Host();
            Seconds(3);
            // The first three seconds fall in the day's opening forecast slot, which this test
            // expects to be dry.
            Assert.Equal(0f, WeatherState.Rain);
            Assert.Equal(0, RainDrops());

            // Move the clock into the first rainy forecast hour of the day.
            int slot = 1;
            while (WeatherSystem.KindForSlot(slot) != 2) slot++;
            // The middle of the slot, (slot + 0.5) × SlotSeconds, is turned into a fraction of
            // DayLength and shifted by StartOfDay; % 1f wraps past midnight, so 1.1 becomes 0.1.
            SetTime(((slot + 0.5f) * WeatherSystem.SlotSeconds / DayNightCycle.DayLength + DayNightCycle.StartOfDay) % 1f);
            // Three seconds let the rain level rise and the particle system fill up.
            Seconds(3);

            Assert.True(WeatherState.Rain > 0.15f);
            Assert.True(WeatherState.Overcast > 0.1f);
            Assert.True(RainDrops() > 100);
        }

        [Fact]
        public void TheOverrideForcesRainAndForcedWeatherBeatsIt()
        {
            Host();
            // A weather override goes through the same server setter that the admin tool uses.
            SleepClock.Instance.ServerSetWeather(WeatherState.Raining);
            Seconds(3);
            float rain = WeatherState.Rain;
            Assert.True(rain > 0.15f);
            Assert.True(RainDrops() > 100);

            // Back to the forecast: the first hour is clear, so the rain eases off.
            SleepClock.Instance.ServerSetWeather(-1);
            // One second only has to show the rain easing, not stopping, so the check compares
            // against the earlier level.
            Seconds(1);
            Assert.True(WeatherState.Rain < rain);

            // Forced weather wins over an override of clear.
            SleepClock.Instance.ServerSetWeather(WeatherState.Clear);
            // Forced is set directly on WeatherSystem and is expected to win over the clear
            // override. rain is read after setting it so the rise is measured from that moment.
            WeatherSystem.Forced = (1f, 1f);
            rain = WeatherState.Rain;
            Seconds(1);
            Assert.True(WeatherState.Rain > rain);
        }

        // ---- growing ----

        [Fact]
        public void APlantedSeedGrowsWhileWateredAndComesBackAfterARestart()
        {
            // The pot's name is also its save key: GrowSave.Set and GrowSave.Get use "GrowPot1",
            // and RestartWith must place it under the same name.
            GrowPot pot = PlaceAndHost<GrowPot>("GrowPot1", new Vector3(0.6f, 0.5f, 0.6f));
            PlayerInventory inventory = Inventory();
            // Exactly one seed is given, so planting must leave zero.
            inventory.ServerAddSeed("Blue Dream");

            Use(pot);
            Assert.Equal("Blue Dream", pot.Strain);
            Assert.Equal(0, inventory.CountSeeds("Blue Dream"));
            Assert.True(Shown("Planted a Blue Dream seed. Keep it watered!"));
            // Planting waters once, so the pot starts at one drink's worth.
            Assert.Equal(GrowPot.WaterPerDrink, pot.Water);

            Use(pot);
            Assert.True(Shown("Watered the Blue Dream."));
            // The second use ends exactly at MaxWater; a third is then refused.
            Assert.Equal(GrowPot.MaxWater, pot.Water);
            Use(pot);
            Assert.True(Shown("It is well watered already."));

            Seconds(16);
            Assert.True(pot.Growth > 0f);
            // Sixteen seconds are enough for both growth and water use to show.
            Assert.True(pot.Water < GrowPot.MaxWater);
            float growth = pot.Growth, water = pot.Water;

            pot = RestartWith<GrowPot>("GrowPot1", new Vector3(0.6f, 0.5f, 0.6f));
            Assert.Equal("Blue Dream", pot.Strain);
            // The ranges let growth fall back by up to 0.01 and water rise by up to 3 from the
            // last values read, so the restored pot need not match to the frame.
            Assert.InRange(pot.Growth, growth - 0.01f, growth);
            Assert.InRange(pot.Water, water, water + 3f);
        }

        [Fact]
        public void AGrownPlantIsHarvested()
        {
            // A plant nearly grown in an earlier session.
            GrowSave.Set("GrowPot1", "Northern Lights", 0.995f, 100f);
            // The save is written before the pot spawns so that the pot loads it on start.
            GrowPot pot = PlaceAndHost<GrowPot>("GrowPot1", new Vector3(0.6f, 0.5f, 0.6f));
            // Four seconds carry growth from 0.995 to ready while water is 100.
            Seconds(4);
            Assert.True(pot.Ready);

            Use(pot);
            float grams = Inventory().GramsOf("Northern Lights");
            Assert.InRange(grams, 3f, 8f);
            Assert.Equal(string.Empty, pot.Strain);
            Assert.Equal(string.Empty, GrowSave.Get("GrowPot1").strain);
            Assert.Equal(1, Stats().Get(StatKey.Harvests));
            // "0.#" prints at most one decimal: 5.0 shows as "5" and 4.36 as "4.4".
            Assert.True(Shown("Harvested " + grams.ToString("0.#") + " g of Northern Lights!"));
        }

        [Fact]
        public void AThirstyPlantWaitsForWater()
        {
            GrowSave.Set("GrowPot1", "Blue Dream", 0.5f, 0f);
            GrowPot pot = PlaceAndHost<GrowPot>("GrowPot1", new Vector3(0.6f, 0.5f, 0.6f));
            Seconds(3);
            // Growth still exactly 0.5 after three seconds shows that a plant with no water does
            // not grow.
            Assert.Equal(0.5f, pot.Growth);
            Assert.Contains("thirsty", pot.InteractPrompt);

            Use(pot);
            Seconds(3);
            Assert.True(pot.Growth > 0.5f);
        }

        [Fact]
        public void PlantingWithoutSeedsRefusesAndTwoKindsAsk()
        {
            GrowPot pot = PlaceAndHost<GrowPot>("GrowPot1", new Vector3(0.6f, 0.5f, 0.6f));
            Use(pot);
            Assert.Equal(string.Empty, pot.Strain);
            Assert.True(Shown("You have no seeds. Buy some at the Smoke Shack"));

            Inventory().ServerAddSeed("Blue Dream");
            Inventory().ServerAddSeed("Sour Diesel");
            // With two kinds of seed the use opens a list instead of planting. Click picks an
            // entry by its label, and two frames let the choice reach the pot.
            Use(pot);
            Assert.Equal(string.Empty, pot.Strain);
            Click("Sour Diesel");
            Frames(2);
            Assert.Equal("Sour Diesel", pot.Strain);
            // Only the chosen kind is used up.
            Assert.Equal(1, Inventory().CountSeeds("Blue Dream"));
            Assert.False(ValviRo.UI.ListMenuUI.IsOpen);
        }

        // ---- helpers ----

        /// <summary>Moves the day clock on to a time of day, as the admin tool and sleep do, and lets the world catch up.</summary>
        static void SetTime(float timeOfDay)
        {
            SleepClock.Instance.ServerSetTimeOfDay(timeOfDay);
            // Four seconds let the lights, sky, sounds and weather settle after the jump before
            // tests read them.
            Seconds(4);
        }

        /// <summary>A networked prop in front of the spawn point on a placed level, then hosts.</summary>
        T PlaceAndHost<T>(string name, Vector3 size) where T : Component
        {
            Level.Ground();
            Level.Sun();
            // The prop sits six metres ahead of the spawn point, so Face can aim at it straight
            // away.
            T prop = Level.Prop<T>(name, new Vector3(0f, 0f, 6f), size);
            Host();
            return prop;
        }

        /// <summary>Walks up to the pot and presses E.</summary>
        static void Use(GrowPot pot)
        {
            // Aiming 0.3 above the pot's centre keeps the look ray on the pot; one frame lets the
            // interactor act on the press.
            Face(pot.transform.position + Vector3.up * 0.3f);
            Press(Keyboard.current.eKey);
            Frames(1);
        }

        /// <summary>
        /// Quits and starts again on the same saves with the same level placed, then hosts (World's
        /// Restart hosts on an empty level).
        /// </summary>
        T RestartWith<T>(string name, Vector3 size) where T : Component
        {
            Mirror.NetworkManager.singleton.StopHost();
            // One frame lets the host's teardown finish before EmptyWorld resets the scene; the
            // save data is kept for the restart.
            Frames(1);
            EmptyWorld();
            return PlaceAndHost<T>(name, size);
        }

        /// <summary>
        /// Adds a script to an inactive object, sets its serialized fields and wakes it, as a scene
        /// load does.
        /// </summary>
        static T Wake<T>(GameObject inactive, params (string field, object value)[] fields) where T : Component
        {
            T c = inactive.AddComponent<T>();
            foreach (var (field, value) in fields)
                typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, value);
            // Activation runs the component's Awake and OnEnable with the fields already set, as a
            // scene load would.
            inactive.SetActive(true);
            return c;
        }

        static GameObject Named(string name)
        {
            // Inactive objects are included, so the Moon is found while hidden. The first match
            // wins, and null is returned when nothing matches, which makes the helpers below
            // throw.
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (t.name == name) return t.gameObject;
            return null;
        }

        static float Brightness(Color c) => c.r + c.g + c.b;

        static bool Shown(string text) => Screen().Contains(text);

        static PlayerStats Stats() => ValviRo.Avatar.PlayerAvatar.Local.GetComponent<PlayerStats>();

        static PlayerInventory Inventory() => ValviRo.Avatar.PlayerAvatar.Local.GetComponent<PlayerInventory>();

        /// <summary>
        /// particleCount is the number of live particles at this moment.
        /// </summary>
        static int RainDrops() => Named("Rain").GetComponent<ParticleSystem>().particleCount;

        /// <summary>
        /// The stars fade through the alpha of their material's base colour.
        /// </summary>
        static float StarsAlpha() => Named("Stars").GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor("_BaseColor").a;

        static float Volume(string loop) => Named(loop).GetComponent<AudioSource>().volume;

        /// <summary>
        /// Volume.profile returns the volume's own profile instance, not the shared asset.
        /// </summary>
        static VolumeProfile FxProfile(GameObject fx) => fx.GetComponent<Volume>().profile;
    }
}
