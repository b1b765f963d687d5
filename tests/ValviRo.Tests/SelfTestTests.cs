/*
 * Builds a small level with four grow pots, four fishing spots and a rolling tray, boots the game
 * and adds the BuildSelfTest component the way the -selftest flag does. It then steps frames until
 * the application asks to quit and checks the report files written under the data path.
 */
using System.IO;
using UnityEngine;
using ValviRo.Dev;
using ValviRo.Interaction;
using ValviRo.Interaction.Tray;
using ValviRo.World;
using Xunit;

namespace ValviRo.Tests
{
    public class SelfTestTests : World
    {
        [Fact]
        public void SelfTestPassesOnAPlacedLevel()
        {
            Level.Ground();
            Level.Sun();
            for (int i = 0; i < 4; i++)
            {
                Level.Prop<GrowPot>("GrowPot" + (i + 1), new Vector3(10f + i * 2f, 0f, 10f), new Vector3(0.6f, 0.5f, 0.6f));
                Level.Prop<FishingSpot>("FishingSpot" + (i + 1), new Vector3(-20f, 0f, 10f + i * 10f), new Vector3(1f, 0.3f, 1f));
            }
            Level.Prop<RollingTray>("RollingTray", new Vector3(0f, 0.8f, 12f), new Vector3(0.6f, 0.05f, 0.4f));
            Boot();
            // What -selftest makes the game do at start.
            new GameObject("BuildSelfTest").AddComponent<BuildSelfTest>();

            // The cap is 60 * 90 = 5400 single frames, and the loop stops early as soon as a quit
            // is requested.
            for (int i = 0; i < 60 * 90 && !Application.QuitRequested; i++) Frames(1);

            string dir = Path.Combine(DataPath, "selftest");
            string report = File.ReadAllText(Path.Combine(dir, "selftest.txt"));
            // The report text is the assertion message, so a run that never quit prints what the
            // self-test logged.
            Assert.True(Application.QuitRequested, report);
            Assert.Contains("errors=0", report);
            Assert.Equal("0", File.ReadAllText(Path.Combine(dir, "done.txt")));
        }
    }
}
