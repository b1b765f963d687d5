using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Mirror;

namespace ValviRo.Economy
{
    /// <summary>
    /// Maps each live connection to one save key. A key may belong to only one connection at a
    /// time.
    /// </summary>
    public static class SaveKeys
    {
        // The save key claimed by each connection, by connection id.
        static readonly Dictionary<int, string> byConnection = new Dictionary<int, string>();

        // The id to use for this connection, for the rest of its life.
        // A client that reports an id already in use by someone else gets an empty one rather than silently
        // overwriting that someone else's save.
        public static string Claim(NetworkConnectionToClient conn, string reportedId)
        {
            if (conn == null) return string.Empty;
            // A connection keeps its first key, so reporting a different id later can't switch it
            // onto someone else's save.
            if (byConnection.TryGetValue(conn.connectionId, out string already)) return already;
            string cleaned = Clean(reportedId);
            // Duplicate check runs on the cleaned form, so two raw ids that clean or hash to the
            // same key still collide. The empty key is exempt, so many connections may hold it at
            // once.
            if (cleaned.Length > 0 && byConnection.ContainsValue(cleaned)) cleaned = string.Empty;
            // An empty result is stored too, so a refused connection stays refused until Release.
            byConnection[conn.connectionId] = cleaned;
            return cleaned;
        }

        public static void Release(NetworkConnectionToClient conn)
        {
            // Frees the key so a later connection can claim it. Must run on disconnect, or the key
            // stays blocked.
            if (conn != null) byConnection.Remove(conn.connectionId);
        }

        public static void Clear() { byConnection.Clear(); }

        // Letters, digits, - and _ pass through untouched so a logged-in player's key stays readable
        // when you're looking at the folder. Anything else, or anything longer than 96 characters, gets
        // hashed, because an id with a slash in it would put a player's state somewhere other than their
        // own directory, and an overlong one would blow a filename limit.
        public static string Clean(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            // The length test comes first so an overlong id skips the character scan and goes
            // straight to hashing.
            bool tame = id.Length <= 96;
            for (int i = 0; tame && i < id.Length; i++)
            {
                char c = id[i];
                tame = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
            }
            if (tame) return id;

            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
            // SHA-256 gives 32 bytes, which is 64 hex characters. With the prefix that makes 65,
            // under the 96 limit, and it matches the capacity given here.
            var sb = new StringBuilder("h", 65); // a letter first, so the directory isn't all hex
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
