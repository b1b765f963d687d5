// Mirror replacement (see README): connections. The host's own client is NetworkServer.localConnection;
// a test can add remote ones with NetworkServer.AddRemoteConnection. No bytes travel.
namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;

        /// <summary>The player object of this connection, once added.</summary>
        public NetworkIdentity identity { get; internal set; }

        public bool isReady { get; internal set; }

        public virtual string address => "localhost";

        protected NetworkConnection(int connectionId) { this.connectionId = connectionId; }

        public abstract void Disconnect();

        public override string ToString() => "connection(" + connectionId + ")";
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        internal readonly bool isLocal;

        internal NetworkConnectionToClient(int connectionId, bool isLocal) : base(connectionId) { this.isLocal = isLocal; }

        /// <summary>Drops the connection: a remote one leaves the server, the host's own stops the host.</summary>
        public override void Disconnect()
        {
            if (isLocal)
            {
                if (NetworkManager.singleton != null) NetworkManager.singleton.StopHost();
                return;
            }
            NetworkServer.RemoveConnection(this);
        }
    }
}
