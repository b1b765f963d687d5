using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ValviRo.Admin
{
    /// <summary>
    /// Gates the in-game admin panel.
    ///
    /// This is a client-side check only: it shows the panel on machines whose
    /// salted device identifier hash is listed, and does not secure anything
    /// a client sends.
    ///
    /// Grant or revoke by editing OwnerHashes.
    /// </summary>
    public static class AdminAccess
    {
        /// <summary>
        /// Every entry in OwnerHashes is built with this prefix, so changing it invalidates the
        /// whole list.
        /// </summary>
        private const string Salt = "wg-admin-v1|";

        // SHA256("wg-admin-v1|<deviceUniqueIdentifier>"), hex, lower case.
        private static readonly string[] OwnerHashes =
        {
            "0d1b7be97a4e7a73ebb7a18c2dfd3f435093c4d449b35a01ec015c1e9a6cb710",
        };

        private static bool? cached;

        public static bool IsOwnerMachine
        {
            get
            {
                // Computed once per process; null means not yet computed, and later identifier
                // changes are ignored.
                if (cached == null) cached = Compute();
                return cached.Value;
            }
        }

        private static bool Compute()
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(
                        Encoding.UTF8.GetBytes(Salt + SystemInfo.deviceUniqueIdentifier));

                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    // Lower-case two-digit hex, giving 64 characters for 32 bytes, to match the
                    // list format exactly.
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    string device = sb.ToString();

                    foreach (string h in OwnerHashes)
                        if (device == h) return true;
                }
            }
            catch
            {
                // No device identifier on some platforms.
            }

            // Any failure, including a missing identifier, falls through to not being an owner.
            return false;
        }
    }
}
