// Stand-in for UnityEngine.Application (part of the UnityEngine stand-in, see README). Saves go to
// the user's data folder, or where the UNITY_PERSISTENT_DATA_PATH environment variable points.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Environment variable that moves persistentDataPath.</summary>
        public const string DataPathVariable = "UNITY_PERSISTENT_DATA_PATH";

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static string productName { get; internal set; } = "Game";
        public static string companyName { get; internal set; } = "DefaultCompany";
        public static string version { get; internal set; } = "1.0";

        /// <summary>True once Quit was called; the player's loop stops on it.</summary>
        public static bool QuitRequested { get; private set; }

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(DataPathVariable);
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                        Environment.SpecialFolderOption.Create), "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
        }

        /// <summary>Lets the player name the build (Unity reads this from the project settings).</summary>
        public static void SetBuildInfo(string product, string company, string buildVersion)
        {
            productName = product;
            companyName = company;
            version = buildVersion;
        }

        internal static void Log(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);

        internal static void ResetForTests()
        {
            logMessageReceived = null;
            quitting = null;
            QuitRequested = false;
        }
    }
}
