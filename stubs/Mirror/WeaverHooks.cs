// Mirror replacement (see README): the runtime half of the weaving step; woven game code calls these.
using System.Collections.Generic;

namespace Mirror
{
    public static class WeaverHooks
    {
        /// <summary>The connection a Command runs for: the object's owner, else the host's own connection.</summary>
        public static NetworkConnectionToClient CommandSender(NetworkBehaviour behaviour) =>
            behaviour.connectionToClient ?? NetworkServer.localConnection;

        /// <summary>A TargetRpc runs in this process only when its target is the host's local connection.</summary>
        public static bool TargetRpcRuns(NetworkBehaviour behaviour, NetworkConnection target)
        {
            target ??= behaviour.connectionToClient;
            return target != null && NetworkClient.active && ReferenceEquals(target, NetworkServer.localConnection);
        }

        /// <summary>A ClientRpc runs on the host's client, unless it skips the owner and the host owns the object.</summary>
        public static bool ClientRpcRuns(NetworkBehaviour behaviour, bool includeOwner)
        {
            if (!includeOwner && NetworkServer.localConnection != null
                && ReferenceEquals(behaviour.connectionToClient, NetworkServer.localConnection)) return false;
            return true;
        }

        /// <summary>A [Server] method called while the server is not active warns (a [ServerCallback] one does not).</summary>
        public static void ServerInactive(string method) =>
            UnityEngine.Debug.LogWarning("[Server] function '" + method + "' called when server was not active");

        public static bool SyncVarChanged<T>(T oldValue, T newValue) => !EqualityComparer<T>.Default.Equals(oldValue, newValue);
    }
}
