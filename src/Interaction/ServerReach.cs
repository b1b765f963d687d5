using Mirror;
using UnityEngine;

namespace ValviRo.Interaction
{
    /// <summary>
    /// Server-side range check for client-requested interactions: a command is
    /// only honoured when the sender's player object is within reach of the
    /// target point.
    /// </summary>
    public static class ServerReach
    {
        public const float Default = 8f;

        /// <summary>
        /// A missing connection or a sender with no player object always fails the check.
        /// </summary>
        public static bool Near(NetworkConnectionToClient sender, Vector3 point, float maxDistance = ServerReach.Default)
        {
            if (sender == null || sender.identity == null) return false;

            Vector3 offset = sender.identity.transform.position - point;
            // Squared distances avoid a square root; with the default 8 the limit is 64.
            return offset.sqrMagnitude <= maxDistance * maxDistance;
        }
    }
}
