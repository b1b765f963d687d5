// Mirror replacement (see README): the base of every networked script.
using System;
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkIdentity identity;

        public NetworkIdentity netIdentity => identity != null ? identity : (identity = GetComponentInParent<NetworkIdentity>(true));
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        /// <summary>
        /// Mirror also has OnStartAuthority and OnStopAuthority, which this stub lacks.
        /// </summary>
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
    }
}
