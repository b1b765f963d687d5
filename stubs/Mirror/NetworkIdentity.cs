// Mirror replacement (see README): the identity of a networked object (netId, owner, local player).
using System;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] uint m_NetId;
        [NonSerialized] internal NetworkConnectionToClient m_Connection;
        [NonSerialized] internal bool m_IsServer, m_IsClient, m_IsLocalPlayer;
        /// <summary>Found in the world by StartHost, not instantiated: reset, not destroyed, when the server stops.</summary>
        [NonSerialized] internal bool sceneObject;
        [NonSerialized] internal bool startedServer, startedClient;

        public uint netId { get => m_NetId; internal set => m_NetId = value; }
        public NetworkConnectionToClient connectionToClient => m_Connection;
        public bool isServer => m_IsServer;
        public bool isClient => m_IsClient;
        public bool isLocalPlayer => m_IsLocalPlayer;
        public bool isOwned => m_Connection != null && ReferenceEquals(m_Connection, NetworkServer.localConnection);

        internal NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        internal void ResetState()
        {
            m_NetId = 0;
            m_Connection = null;
            m_IsServer = m_IsClient = m_IsLocalPlayer = false;
            startedServer = startedClient = false;
        }

        void OnDestroy()
        {
            // An object destroyed outside NetworkServer.Destroy leaves the spawned tables too.
            if (m_NetId != 0) NetworkServer.Forget(this);
        }
    }
}
