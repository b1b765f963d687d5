// Mirror replacement (see README): the client half. Only the host's own client exists in this
// process; joining another machine needs a real transport, so StartClient without a host here ends
// as a disconnect.
using System.Collections.Generic;
using System.Linq;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static NetworkIdentity localPlayer =>
            NetworkServer.localConnection != null ? NetworkServer.localConnection.identity : null;

        /// <summary>The host's client starts: it sees every object the server has spawned so far.</summary>
        internal static void ConnectHost()
        {
            active = true;
            isConnected = true;
            foreach (NetworkIdentity identity in NetworkServer.spawned.Values.ToArray()) HostSpawn(identity);
        }

        internal static void HostSpawn(NetworkIdentity identity)
        {
            spawned[identity.netId] = identity;
            identity.m_IsClient = true;
            if (identity.startedClient) return;
            identity.startedClient = true;
            foreach (NetworkBehaviour b in identity.Behaviours) NetworkServer.Send(b, b.OnStartClient);
            if (identity.isLocalPlayer)
                foreach (NetworkBehaviour b in identity.Behaviours) NetworkServer.Send(b, b.OnStartLocalPlayer);
        }

        internal static void HostUnspawn(NetworkIdentity identity)
        {
            if (!identity.startedClient) return;
            identity.startedClient = false;
            foreach (NetworkBehaviour b in identity.Behaviours)
            {
                if (identity.isLocalPlayer) NetworkServer.Send(b, b.OnStopLocalPlayer);
                NetworkServer.Send(b, b.OnStopClient);
            }
            identity.m_IsClient = false;
            Forget(identity);
        }

        internal static void Forget(NetworkIdentity identity)
        {
            if (spawned.TryGetValue(identity.netId, out NetworkIdentity s) && ReferenceEquals(s, identity)) spawned.Remove(identity.netId);
        }

        /// <summary>The host's client stops: every object it saw stops on the client side.</summary>
        internal static void Disconnect()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
                if (identity != null) HostUnspawn(identity);
            spawned.Clear();
            active = false;
            isConnected = false;
        }

        internal static void ResetState()
        {
            spawned.Clear();
            active = false;
            isConnected = false;
        }
    }
}
