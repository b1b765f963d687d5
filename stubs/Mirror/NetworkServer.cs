// Mirror replacement (see README): the server half of host mode. Spawning gives an object its netId,
// lists it in both spawned tables and runs OnStartServer, then (with the host's client up)
// OnStartClient and, for the host's player, OnStartLocalPlayer.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        static uint nextNetId = 1;
        static int nextConnectionId = 1;

        public static bool active { get; internal set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        static NetworkServer()
        {
            EngineLoop.Resetting += Reset;
        }

        internal static void Listen()
        {
            // Here listening only sets active, and no transport is started, so remote peers come
            // in only through AddRemoteConnection; Mirror's own Listen also starts the transport's
            // server.
            active = true;
        }

        internal static NetworkConnectionToClient AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0, true);
            connections[0] = localConnection;
            return localConnection;
        }

        /// <summary>
        /// Stand-in API: a second client joins (in one process, for tests): the manager's
        /// OnServerConnect then OnServerAddPlayer run, so a non-local player is spawned for it.
        /// </summary>
        public static NetworkConnectionToClient AddRemoteConnection()
        {
            if (!active) throw new System.InvalidOperationException("The server is not active.");
            var conn = new NetworkConnectionToClient(nextConnectionId++, false);
            connections[conn.connectionId] = conn;
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null)
            {
                manager.OnServerConnect(conn);
                conn.isReady = true;
                manager.OnServerReady(conn);
                if (manager.autoCreatePlayer) manager.OnServerAddPlayer(conn);
            }
            return conn;
        }

        /// <summary>The connection leaves: the manager's OnServerDisconnect runs (which destroys its player by default).</summary>
        internal static void RemoveConnection(NetworkConnectionToClient conn)
        {
            if (!connections.ContainsKey(conn.connectionId)) return;
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null) manager.OnServerDisconnect(conn);
            else DestroyPlayerForConnection(conn);
            connections.Remove(conn.connectionId);
            if (ReferenceEquals(conn, localConnection)) localConnection = null;
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
                if (ReferenceEquals(identity.connectionToClient, conn)) Destroy(identity.gameObject);
            conn.identity = null;
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to " + player);
                return false;
            }
            conn.identity = identity;
            identity.m_Connection = conn;
            identity.m_IsLocalPlayer = ReferenceEquals(conn, localConnection) && NetworkClient.active;
            Spawn(player, conn);
            return true;
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj);
                return;
            }
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId)) return;
            if (ownerConnection != null) identity.m_Connection = ownerConnection;
            if (!obj.activeSelf) obj.SetActive(true);
            identity.netId = nextNetId++;
            identity.m_IsServer = true;
            spawned[identity.netId] = identity;
            if (!identity.startedServer)
            {
                identity.startedServer = true;
                foreach (NetworkBehaviour b in identity.Behaviours) Send(b, b.OnStartServer);
            }
            if (NetworkClient.active) NetworkClient.HostSpawn(identity);
        }

        /// <summary>Spawns every active NetworkIdentity in the world that is not spawned yet (the scene's objects).</summary>
        public static void SpawnObjects()
        {
            foreach (NetworkIdentity identity in Object.FindObjectsByType<NetworkIdentity>())
            {
                if (identity.netId != 0 || identity.transform.parent != null && identity.transform.parent.GetComponentInParent<NetworkIdentity>() != null) continue;
                identity.sceneObject = true;
                Spawn(identity.gameObject);
            }
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && identity.netId != 0) Unspawn(identity);
            Object.Destroy(obj);
        }

        /// <summary>OnStopClient (host) and OnStopServer, then the object leaves both tables.</summary>
        internal static void Unspawn(NetworkIdentity identity)
        {
            NetworkClient.HostUnspawn(identity);
            if (identity.startedServer)
            {
                identity.startedServer = false;
                foreach (NetworkBehaviour b in identity.Behaviours) Send(b, b.OnStopServer);
            }
            Forget(identity);
            identity.ResetState();
        }

        internal static void Forget(NetworkIdentity identity)
        {
            if (spawned.TryGetValue(identity.netId, out NetworkIdentity s) && ReferenceEquals(s, identity)) spawned.Remove(identity.netId);
            NetworkClient.Forget(identity);
        }

        internal static void Shutdown()
        {
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
                if (!conn.isLocal) RemoveConnection(conn);
            if (localConnection != null) RemoveConnection(localConnection);
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                bool scene = identity.sceneObject;
                Unspawn(identity);
                if (!scene) Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
            connections.Clear();
            localConnection = null;
            active = false;
        }

        internal static void Send(NetworkBehaviour b, System.Action callback)
        {
            try { callback(); }
            catch (System.Exception e) { Debug.LogException(e, b); }
        }

        static void Reset()
        {
            active = false;
            localConnection = null;
            connections.Clear();
            spawned.Clear();
            NetworkClient.ResetState();
        }
    }
}
