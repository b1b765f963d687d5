using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Networking;
using ValviRo.Player;
using ValviRo.UI;
using ValviRo.World;
using Xunit;
using Object = UnityEngine.Object;

namespace ValviRo.Tests
{
    /// <summary>The engine rules the game rests on, each seen through the game's own code.</summary>
    public class EngineTests : World
    {
        static int Count<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include).Length;

        [Fact]
        public void BootstrapsBuildEachPanelOnceAndQuitEndsTheRun()
        {
            Boot();
            // AddComponent ran Awake before returning: the menu is built before any frame.
            Assert.NotNull(MainMenuController.Instance);
            Boot();
            Frames(1);
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, new[] { Count<MainMenuController>(), Count<NetworkManager>(), Count<PauseMenu>(),
                Count<PlayerHud>(), Count<PhotoMode>(), Count<WeatherSystem>(), Count<SkyController>(), Count<PreviewStage>() });
            Assert.Single(Object.FindObjectsByType<Button>(), b => b.GetComponentInChildren<Text>().text == "Host a game");

            Click("Quit");
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void PreviewStageIsBuiltOnceHiddenAndRebuiltAfterItIsDestroyed()
        {
            Level.Ground();
            Host();
            // Hosting hid the menu (OnDisable), which put the stage it showed the look on away.
            PreviewStage stage = PreviewStage.Instance;
            Assert.False(stage.gameObject.activeSelf);

            stage.ShowModel(GearModels.BuildPreview(GearDatabase.Get("lighter_zippo")));
            FlameFlicker flicker = stage.GetComponentInChildren<FlameFlicker>();
            Frames(2);
            Assert.Single(stage.GetComponentsInChildren<Camera>(true));
            // Start took the flame's scale before the first Update scaled from it.
            Assert.True(flicker.flame.localScale.y > 0.005f);
            Assert.Equal(0.8f, flicker.light.intensity);

            Object.Destroy(stage.gameObject);
            Assert.True(stage != null);
            Frames(1);
            Assert.True(stage == null && flicker == null);
            PreviewStage fresh = PreviewStage.Instance;
            Assert.False(fresh.gameObject.activeSelf);
            MainMenuController.Show();
            Assert.True(fresh.gameObject.activeSelf && fresh.Texture != null);
        }

        [Fact]
        public void FadeRunsItsWorkAtBlackAndAFailingWorkIsLoggedWhileFramesGoOn()
        {
            Image Cover() => Object.FindObjectsByType<Image>(FindObjectsInactive.Include).Single(i => i.name == "Cover");
            int ranAt = -1;
            float alpha = 0f;
            ScreenFade.Transition(() =>
            {
                ranAt = Time.frameCount;
                alpha = Cover().color.a;
            }, 0.25f);
            ScreenFade.Transition(() => ranAt = -2);
            Assert.True(ScreenFade.IsRunning);
            Frames(8);
            // Part way in: partly dark, the work not run yet.
            Assert.Equal(-1, ranAt);
            Assert.InRange(Cover().color.a, 0.2f, 0.8f);
            Frames(32);
            // 0.25 s of fade at 1/60 s a frame, then the work, at full black; the second call was
            // dropped; then the cover fades back out.
            Assert.InRange(ranAt, 15, 16);
            Assert.Equal(1f, alpha);
            Assert.False(ScreenFade.IsRunning);
            Assert.Equal(0f, Cover().color.a);

            ScreenFade.Transition(() => throw new InvalidOperationException("the bus broke down"), 0.25f);
            Frames(30);
            // The routine stopped at the throw (the fade stays black); the frames went on.
            Assert.True(ScreenFade.IsRunning);
            Assert.Contains(Logged, l => l.StartsWith("Exception: InvalidOperationException: the bus broke down"));
            Logged.Clear();
        }

        [Fact]
        public void HouseDecorComesBackAfterARestart()
        {
            Host();
            HouseDecorSave.Set("loft", 2);
            Restart();
            Assert.Equal(2, HouseDecorSave.Get("loft"));
        }
    }
}
