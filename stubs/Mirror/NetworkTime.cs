// Mirror replacement (see README): the shared network clock. In one process every peer reads the
// same engine clock, so it is the same everywhere.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static double time => Time.unscaledTime;
    }
}
