using System;
using System.IO;
using UnityEngine;

namespace ValviRo.Player
{
    /// <summary>
    /// The player's settings: name, avatar preset, volume, ambience, mouse sensitivity and
    /// graphics. Client-local, kept as JSON in the persistent data folder like HouseDecorSave, so
    /// every value survives a restart; each setter applies and saves at once.
    /// </summary>
    public static class GameSettings
    {
        [Serializable]
        class Data
        {
            public string playerName = string.Empty;
            public int preset;
            public float volume = 1f;
            public float ambience = 0.5f;
            public float mouseSensitivity = 1f;
            public int graphics = 2;
            public string lanProbeAddress = "8.8.8.8";
        }

        /// <summary>Null until first use, and that is the signal to load.</summary>
        static Data data;

        static string FilePath => Path.Combine(Application.persistentDataPath, "Settings.json");

        static Data Current
        {
            get
            {
                if (data != null) return data;
                data = new Data();
                try
                {
                    if (File.Exists(FilePath)) data = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath)) ?? new Data();
                }
                catch (Exception ex) { Debug.LogWarning("GameSettings: failed to load: " + ex.Message); }
                // The saved graphics tier is in force from the start.
                QualitySettings.SetQualityLevel(data.graphics, true);
                return data;
            }
        }

        /// <summary>The name typed in the main menu, sent raw; the server sanitises it.</summary>
        public static string PlayerName
        {
            get => Current.playerName;
            set { Current.playerName = value ?? string.Empty; Save(); }
        }

        /// <summary>The chosen avatar preset; the server wraps it into range.</summary>
        public static int Preset
        {
            get => Current.preset;
            set { Current.preset = value; Save(); }
        }

        /// <summary>Master volume 0..1.</summary>
        public static float Volume
        {
            get => Current.volume;
            set { Current.volume = Mathf.Clamp01(value); ApplyVolume(); Save(); }
        }

        /// <summary>Surf, wind and rain 0..1; readers double it, so 0.5 is as recorded.</summary>
        public static float Ambience
        {
            get => Current.ambience;
            set { Current.ambience = Mathf.Clamp01(value); Save(); }
        }

        /// <summary>Look speed multiplier 0.2..3, 1 by default.</summary>
        public static float MouseSensitivity
        {
            get => Current.mouseSensitivity;
            set { Current.mouseSensitivity = Mathf.Clamp(value, 0.2f, 3f); Save(); }
        }

        /// <summary>0 Low, 1 Medium, 2 High; setting it switches the quality level.</summary>
        public static int Graphics
        {
            get => Current.graphics;
            set
            {
                Current.graphics = Mathf.Clamp(value, 0, 2);
                QualitySettings.SetQualityLevel(Current.graphics, true);
                Save();
            }
        }

        /// <summary>
        /// The outside address the pause menu routes toward to learn this machine's LAN address
        /// (nothing is sent); a test or an offline machine points it at 127.0.0.1.
        /// </summary>
        public static string LanProbeAddress
        {
            get => string.IsNullOrEmpty(Current.lanProbeAddress) ? "8.8.8.8" : Current.lanProbeAddress;
            set { Current.lanProbeAddress = value; Save(); }
        }

        /// <summary>Applies the saved volume; the local player calls it when it starts.</summary>
        public static void ApplyVolume() => AudioListener.volume = Volume;

        static void Save()
        {
            try { File.WriteAllText(FilePath, JsonUtility.ToJson(data)); }
            catch (Exception ex) { Debug.LogWarning("GameSettings: failed to save: " + ex.Message); }
        }
    }
}
