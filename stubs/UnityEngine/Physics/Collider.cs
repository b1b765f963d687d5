// Stand-in for UnityEngine.Collider and BoxCollider (part of the UnityEngine stand-in, see README).
// Physics queries and CharacterController.Move work on each collider's world AABB.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>Every live collider, for the queries (registered on construction, so clones count too).</summary>
        internal static readonly List<Collider> all = new List<Collider>();

        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;

        protected Collider() => all.Add(this);

        /// <summary>Colliders are Components with their own flag in Unity, not Behaviours.</summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        /// <summary>World AABB; empty (zero) when the collider is disabled or its object inactive, as in Unity.</summary>
        public Bounds bounds => IsLive ? WorldBounds() : default;

        internal bool IsLive => !destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        /// <summary>The local box; the base collider has none (a point at the pivot).</summary>
        internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.zero; }

        /// <summary>World AABB of the transformed local box (what its 8 transformed corners span).</summary>
        internal virtual Bounds WorldBounds()
        {
            LocalBox(out Vector3 c, out Vector3 s);
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 h = s * 0.5f;
            var e = new Vector3(
                Mathf.Abs(m.m00) * h.x + Mathf.Abs(m.m01) * h.y + Mathf.Abs(m.m02) * h.z,
                Mathf.Abs(m.m10) * h.x + Mathf.Abs(m.m11) * h.y + Mathf.Abs(m.m12) * h.z,
                Mathf.Abs(m.m20) * h.x + Mathf.Abs(m.m21) * h.y + Mathf.Abs(m.m22) * h.z);
            return new Bounds(m.MultiplyPoint3x4(c), 2f * e);
        }

        internal override void OnEngineDestroy() => all.Remove(this);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override void LocalBox(out Vector3 center, out Vector3 size) { center = m_Center; size = m_Size; }
    }
}
