using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValviRo.Avatar;
using ValviRo.Economy;
using ValviRo.Interaction.Tray;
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

        ValviRo.Avatar.PlayerAvatar HostOnGround(float size = 400f)
        {
            Level.Ground(size);
            PlayerAvatar me = Host();
            Notices.Clear();
            return me;
        }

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
            HostOnGround();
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
            int ranAt = -1;
            float alpha = 0f;
            ScreenFade.Transition(() =>
            {
                ranAt = Time.frameCount;
                alpha = Object.FindObjectsByType<Image>().Single(i => i.name == "Cover").color.a;
            }, 0.25f);
            ScreenFade.Transition(() => ranAt = -2);
            Frames(40);
            // 0.25 s of fade at 1/60 s a frame, then the work, at full black; the second call was dropped.
            Assert.InRange(ranAt, 15, 16);
            Assert.Equal(1f, alpha);
            Assert.False(ScreenFade.IsRunning);

            ScreenFade.Transition(() => throw new InvalidOperationException("the bus broke down"), 0.25f);
            Frames(30);
            // The routine stopped at the throw (the fade stays black); the frames went on.
            Assert.True(ScreenFade.IsRunning);
            Assert.Contains(Logged, l => l.StartsWith("Exception: InvalidOperationException: the bus broke down"));
            Logged.Clear();
        }

        [Fact]
        public void PhotoKeysActOncePerPressAndF12WritesAPng()
        {
            HostOnGround();
            Canvas hud = UiFactory.Overlay;
            // F9 held for two frames hides the HUD once.
            Keyboard.current.f9Key.Press();
            Frames(2);
            Keyboard.current.f9Key.Release();
            Frames(1);
            Assert.False(hud.enabled);
            Press(Keyboard.current.f9Key);
            Assert.True(hud.enabled);

            Press(Keyboard.current.f12Key);
            Assert.Contains("Photo saved to Pictures/ValviRo", Notices);
            byte[] png = File.ReadAllBytes(PhotoMode.LastPhotoPath);
            File.Delete(PhotoMode.LastPhotoPath);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png.Take(8));
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
            Assert.Equal(new byte[] { 0, 0, 7, 128, 0, 0, 4, 56 }, png.Skip(16).Take(8));   // 1920 x 1080
        }

        [Fact]
        public void PlayerLandsAndRSetsACopyOfTheTrayTemplateOnTheGroundAhead()
        {
            PlayerAvatar me = HostOnGround(10f);
            me.GetComponent<PlayerController>().Teleport(new Vector3(0f, 3f, 0f), 0f);
            Seconds(1.5f);
            Assert.Equal(0f, me.transform.position.y, 2);

            Press(Keyboard.current.rKey);
            RollingTray tray = Object.FindAnyObjectByType<RollingTray>();
            GameObject template = NetworkManager.singleton.spawnPrefabs[0];
            Assert.True(tray.gameObject != template && !template.activeSelf && tray.netId != 0);
            Assert.Equal(new Vector3(0f, 0.016f, 1.6f), tray.transform.position);
            Assert.Same(template.transform.Find("Board").GetComponent<Renderer>().sharedMaterial,
                tray.transform.Find("Board").GetComponent<Renderer>().sharedMaterial);
            Press(Keyboard.current.rKey);

            // 1.6 m ahead of the ground's edge the ray down finds nothing.
            me.GetComponent<PlayerController>().Teleport(new Vector3(0f, 0f, 4.5f), 0f);
            Frames(2);
            Press(Keyboard.current.rKey);
            Assert.Equal("No flat spot to set the tray down here.", Notices.Last());
        }

        [Fact]
        public void WalletStashAndDecorComeBackAfterARestart()
        {
            PlayerAvatar me = HostOnGround();
            me.GetComponent<PlayerEconomy>().ServerAddMoney(120);
            var inv = me.GetComponent<PlayerInventory>();
            inv.ServerAddJoint("Blue Dream");
            inv.ServerAddWeed("Sour Diesel", 2.5f);
            HouseDecorSave.Set("loft", 2);

            me = Restart();
            Frames(1);
            Assert.Contains(Object.FindObjectsByType<Text>(), t => t.text == "$120");
            inv = me.GetComponent<PlayerInventory>();
            Assert.Equal(1, inv.JointCount);
            Assert.Equal(2.5f, inv.GramsOf("Sour Diesel"));
            Assert.Equal(2, HouseDecorSave.Get("loft"));
            // The save folder follows UNITY_PERSISTENT_DATA_PATH; the key is this machine's id.
            Assert.True(File.Exists(Path.Combine(DataPath, "PlayerWallets", SaveKeys.Clean(SystemInfo.deviceUniqueIdentifier) + ".json")));
        }
    }
}
