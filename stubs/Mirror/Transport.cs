// Mirror replacement (see README): the transport slot. No bytes travel in one process, so a
// transport here only carries its settings.
using UnityEngine;

namespace Mirror
{
    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
    }
}

namespace kcp2k
{
    /// <summary>The KCP transport's settings; joining another machine needs the real transport (see README).</summary>
    public class KcpTransport : Mirror.Transport
    {
        public ushort Port = 7777;
    }
}
