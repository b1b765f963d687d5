using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mirror;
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

        /// <summary>Errors and exceptions logged during the test; a test that expects one clears it.</summary>
        protected readonly List<string> Logged = new List<string>();

        /// <summary>Every HudNotice shown since the start (a test clears it where it starts counting).</summary>
        protected readonly List<string> Notices = new List<string>();

        protected World()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "valviro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable(Application.DataPathVariable, DataPath);
            Debug.ConsoleLogs = false;
            EmptyWorld();
            // The pause menu's LAN probe points at this machine in every test.
            ValviRo.Player.GameSettings.LanProbeAddress = "127.0.0.1";
        }

        public virtual void Dispose()
        {
            List<string> logged = new List<string>(Logged);
            EngineLoop.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
            Assert.Empty(logged);
        }

        /// <summary>
        /// An empty world as at a fresh start of the program: the engine's world and the game's
        /// static caches (settings, saves, focus, forced weather) start over; the save folder stays.
        /// </summary>
        protected void EmptyWorld()
        {
            EngineLoop.Reset();
            Application.logMessageReceived += (condition, stack, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                    Logged.Add(type + ": " + condition + "\n" + stack);
            };
            foreach (Type t in new[] { typeof(ValviRo.Player.GameSettings), typeof(ValviRo.World.GrowSave), typeof(ValviRo.World.HouseDecorSave), typeof(ValviRo.Player.HudNotice), typeof(ValviRo.Player.RollingUI), typeof(ValviRo.Bikes.PlayerBikeRider) })
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, null);
            ValviRo.Player.HudNotice.Notified += Notices.Add;
            ValviRo.Economy.SaveKeys.Clear();
            ValviRo.Player.UiFocus.Clear();
            ValviRo.World.WeatherSystem.Forced = null;
        }

        /// <summary>Quits and starts the program again on the same saves, then hosts.</summary>
        protected ValviRo.Avatar.PlayerAvatar Restart()
        {
            NetworkManager.singleton.StopHost();
            Frames(1);
            EmptyWorld();
            return Host();
        }

        /// <summary>A second client joins: its player is spawned on this host, not local.</summary>
        protected static ValviRo.Avatar.PlayerAvatar Join(Vector3 at)
        {
            NetworkConnectionToClient conn = NetworkServer.AddRemoteConnection();
            var other = conn.identity.GetComponent<ValviRo.Avatar.PlayerAvatar>();
            other.GetComponent<ValviRo.Player.PlayerController>().Teleport(at, 180f);
            Frames(1);
            return other;
        }

        /// <summary>
        /// Stands the local player on the ground a distance south of a point, facing north, and
        /// tilts the view onto it with the mouse, as a player walking up to it would.
        /// </summary>
        protected static void Face(Vector3 point, float distance = 1.5f)
        {
            var me = ValviRo.Interaction.PlayerInteractor.Local.GetComponent<ValviRo.Player.PlayerController>();
            me.Teleport(new Vector3(point.x, 0f, point.z - distance), 0f);
            Frames(2);
            Vector3 eye = me.PlayerCamera.transform.position;
            float pitch = Mathf.Atan2(eye.y - point.y, distance) * Mathf.Rad2Deg;
            // Mouse look turns 0.15 degrees a count at the default sensitivity; down is negative.
            UnityEngine.InputSystem.Mouse.current.delta.MoveBy(new Vector2(0f, -(pitch - Mathf.DeltaAngle(0f, me.PlayerCamera.transform.localEulerAngles.x)) / 0.15f));
            Frames(2);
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

        /// <summary>Every text on screen: the active, enabled uGUI texts, one a line.</summary>
        protected static string Screen() => string.Join("\n", System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(), t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)),
            t => t.text));

        /// <summary>Fills a serialized field of a placed prop, as a scene would.</summary>
        protected static T Scene<T>(T prop, string field, object value) where T : Component
        {
            for (Type t = prop.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(prop, value);
                return prop;
            }
            throw new MissingFieldException(prop.GetType().Name, field);
        }

        /// <summary>Holds a key down for the given seconds of game time.</summary>
        protected static void Hold(UnityEngine.InputSystem.KeyControl key, float seconds)
        {
            key.Press();
            Seconds(seconds);
            key.Release();
            Frames(1);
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
