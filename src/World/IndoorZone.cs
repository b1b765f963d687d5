using System.Collections.Generic;
using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Marks a box in a scene as "indoors". Enabled zones register themselves so consumers can poll
    /// whether a world point is inside any of them. Pure data holder.
    /// </summary>
    public class IndoorZone : MonoBehaviour
    {
        static readonly List<IndoorZone> zones = new List<IndoorZone>();

        [SerializeField] Vector3 size = new Vector3(8f, 3f, 8f); // local space, centered on the transform

        /// <summary>The box's size in local space.</summary>
        public Vector3 Size { get => size; set => size = value; }

        /// <summary>
        /// Registration depends on enable state, so a disabled zone never counts in Contains.
        /// </summary>
        void OnEnable() => zones.Add(this);
        void OnDisable() => zones.Remove(this);

        /// <summary>True if the world point lies inside this zone's box.</summary>
        public bool ContainsPoint(Vector3 world)
        {
            // Local space means rotation and scale apply. Size is in unscaled local units, so a
            // parent scale of 2 doubles the box.
            Vector3 l = transform.InverseTransformPoint(world);
            Vector3 h = size * 0.5f;
            // Faces are inclusive, so a point exactly on the boundary counts as inside.
            return Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.y) <= h.y && Mathf.Abs(l.z) <= h.z;
        }

        /// <summary>True if any registered (enabled) IndoorZone contains the point — for polling consumers.</summary>
        public static bool Contains(Vector3 world)
        {
            // This is a linear scan over every enabled zone. Overlapping zones are fine, and the
            // first hit returns.
            for (int i = 0; i < zones.Count; i++) if (zones[i].ContainsPoint(world)) return true;
            return false;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.5f);
            Gizmos.DrawWireCube(Vector3.zero, size);
        }
    }
}
