using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValviRo.Tests
{
    /// <summary>
    /// The engine is one world per process: every test starts from an empty world, a fresh save
    /// folder and a clean clock, and steps frames itself.
    /// </summary>
    [Collection("World")]
    public abstract class World : IDisposable
    {
        protected readonly string DataPath;

        protected World()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "valviro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable(Application.DataPathVariable, DataPath);
            Debug.ConsoleLogs = false;
            EngineLoop.Reset();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }

        /// <summary>Runs the game's scene-load bootstraps, as the player does at start.</summary>
        protected static void Boot() => EngineLoop.Boot(typeof(ValviRo.UI.GameInfo).Assembly);

        protected static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame();
        }

        protected static void Seconds(float s) => EngineLoop.Run(s);

        /// <summary>Clicks the active button whose label contains the text, as a player would.</summary>
        protected static void Click(string label)
        {
            foreach (UnityEngine.UI.Button b in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>())
            {
                UnityEngine.UI.Text t = b.GetComponentInChildren<UnityEngine.UI.Text>();
                if (t != null && t.text.Contains(label)) { b.Click(); return; }
            }
            throw new Xunit.Sdk.XunitException("No button labelled " + label);
        }

        /// <summary>Presses a key for one frame.</summary>
        protected static void Press(UnityEngine.InputSystem.KeyControl key)
        {
            key.Press();
            Frames(1);
            key.Release();
            Frames(1);
        }

        /// <summary>Starts the game from the main menu with Host, as a player does, and waits for the local player.</summary>
        protected static ValviRo.Avatar.PlayerAvatar Host()
        {
            Boot();
            Frames(1);
            Click("Host a game");
            Frames(2);
            return ValviRo.Avatar.PlayerAvatar.Local;
        }
    }
}
