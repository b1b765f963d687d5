using Mirror;

namespace ValviRo.Economy
{
    /// <summary>Small list helpers used by the joint and loadout sync code.</summary>
    internal static class JointListExtensions
    {
        /// <summary>
        /// Searching from the end finds the most recently added copy; returns -1 when the value is
        /// absent.
        /// </summary>
        public static int FindLastIndex(this SyncList<string> list, string value)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == value)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
