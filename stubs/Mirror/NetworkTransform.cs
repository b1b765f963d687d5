// Mirror replacement (see README): transform sync. In one process every peer sees the same
// transform, so only the teleport command does work.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        /// <summary>Moves the object on the server and so, in one process, for everyone.</summary>
        [Command]
        public void CmdTeleport(Vector3 destination, Quaternion rotation)
        {
            transform.SetPositionAndRotation(destination, rotation);
        }
    }

    public class NetworkTransformReliable : NetworkTransformBase { }
}
