using UnityEngine;

namespace ValviRo.World
{
    /// <summary>Where the built shop sits, kept so that everything placed afterwards can use it.</summary>
    public class ShopInfo : MonoBehaviour
    {
        public Vector3 origin;
        public float yaw;
        public float width, depth, height;
        /// <summary>
        /// Height of the floor surface above the origin.
        /// </summary>
        public float floorTop = 0.1f;
        public float extra;
        public float doorWidth = 1.5f;
        public float doorX;
    }
}
