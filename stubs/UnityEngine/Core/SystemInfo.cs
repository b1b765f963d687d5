// Stand-in for UnityEngine.SystemInfo, Cursor and Screen (part of the UnityEngine stand-in, see README).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string deviceId;

        /// <summary>A hash of the machine's id (or its name and user), the same on every run on this machine.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (deviceId != null) return deviceId;
                string seed = null;
                foreach (string f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f)) { seed = File.ReadAllText(f).Trim(); break; }
                if (string.IsNullOrEmpty(seed)) seed = Environment.MachineName + "/" + Environment.UserName;
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes("device:" + seed));
                deviceId = Convert.ToHexString(hash).ToLowerInvariant();
                return deviceId;
            }
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>The stand-in's screen: a fixed 1920 x 1080 window.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
