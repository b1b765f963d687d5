using Mirror;
using UnityEngine;

namespace ValviRo.Phone
{
    /// <summary>The local player's phone: lets the player text the dealer through a server command.</summary>
    public class Phone : NetworkBehaviour
    {
        public static Phone Local { get; private set; }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
        }

        private void OnDestroy()
        {
            // Cleared only if still pointing here, so a newer local phone is not unset.
            if (Local == this) Local = null;
        }

        /// <summary>
        /// Null is sent as empty and turned back into null on the server.
        /// </summary>
        public void RequestTextDealer(string strainId = null) => CmdTextDealer(strainId ?? string.Empty);

        [Command]
        private void CmdTextDealer(string strainId, NetworkConnectionToClient sender = null)
        {
            ValviRo.Dealer.DealerNpc.ServerRequestMeet(sender, string.IsNullOrEmpty(strainId) ? null : strainId, false);
        }
    }
}
