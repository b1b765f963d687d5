// Mirror replacement (see README): the network manager. StartHost runs the server and the host's
// client in this process; StartClient without a host here ends as a client disconnect, because
// reaching another machine needs a real transport.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public bool autoCreatePlayer = true;
        public string networkAddress = "localhost";
        public Transport transport;

        public bool isNetworkActive => NetworkServer.active || NetworkClient.active;

        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Destroy(gameObject);
                return;
            }
            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            Transport.active = transport;
        }

        public virtual void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        // ---- starting and stopping ----

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            if (transport != null) Transport.active = transport;
            NetworkServer.Listen();
            OnStartServer();
            NetworkServer.AddLocalConnection();
            NetworkClient.ConnectHost();
            OnStartHost();
            OnStartClient();
            NetworkServer.SpawnObjects();
            NetworkConnectionToClient local = NetworkServer.localConnection;
            OnServerConnect(local);
            OnClientConnect();
        }

        public void StartServer()
        {
            // Here a server that is already running makes this return silently, whereas Mirror's
            // StartServer logs a "Server already started." warning before returning.
            if (NetworkServer.active) return;
            if (transport != null) Transport.active = transport;
            NetworkServer.Listen();
            OnStartServer();
            NetworkServer.SpawnObjects();
        }

        public void StartClient()
        {
            if (NetworkClient.active) return;
            NetworkClient.active = true;
            OnStartClient();
            StartCoroutine(ConnectToRemote());
        }

        /// <summary>No transport reaches another machine from here, so the attempt fails like a timed-out connect.</summary>
        IEnumerator ConnectToRemote()
        {
            yield return null;
            if (!NetworkClient.active || NetworkClient.isConnected) yield break;
            Debug.LogWarning("Could not connect to " + networkAddress + ": no transport in this build reaches another machine.");
            OnClientDisconnect();
            StopClient();
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopClient()
        {
            if (!NetworkClient.active) return;
            bool host = NetworkServer.active && NetworkClient.isConnected;
            NetworkClient.Disconnect();
            OnStopClient();
            if (host && NetworkServer.localConnection != null) NetworkServer.RemoveConnection(NetworkServer.localConnection);
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
        }

        // ---- callbacks a game's manager overrides ----

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }

        /// <summary>
        /// Only the ready flag is set here. Mirror's default calls NetworkServer.SetClientReady,
        /// which also spawns the server's objects for that connection.
        /// </summary>
        public virtual void OnServerReady(NetworkConnectionToClient conn) { conn.isReady = true; }

        /// <summary>Default: the connection's player objects are destroyed.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        /// <summary>Default: an instance of playerPrefab becomes the connection's player.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            Transform start = GetStartPosition();
            GameObject player = start != null
                ? Instantiate(playerPrefab, start.position, start.rotation)
                : Instantiate(playerPrefab, Vector3.zero, Quaternion.identity);
            player.name = playerPrefab.name + " [connId=" + conn.connectionId + "]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        /// <summary>
        /// This always gives null unless overridden, so default players appear at the origin.
        /// Mirror's version chooses among registered NetworkStartPosition objects.
        /// </summary>
        public virtual Transform GetStartPosition() => null;

        /// <summary>Default: the host's client is ready and asks for its player.</summary>
        public virtual void OnClientConnect()
        {
            // The host's client gets ready and adds its player by calling the server callbacks on
            // the local connection directly. Mirror's default instead goes through NetworkClient,
            // which sends ready and add-player messages.
            NetworkConnectionToClient local = NetworkServer.localConnection;
            if (local == null) return;
            OnServerReady(local);
            if (autoCreatePlayer) OnServerAddPlayer(local);
        }

        public virtual void OnClientDisconnect() { }
    }
}
