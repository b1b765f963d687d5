// Stand-in for Unity's LayerMask (part of the UnityEngine stand-in, see README).
using System;

namespace UnityEngine
{
    /// <summary>A 32-bit layer mask, interchangeable with int.</summary>
    [Serializable]
    public struct LayerMask : IEquatable<LayerMask>
    {
        [SerializeField] private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public bool Equals(LayerMask o) => m_Mask == o.m_Mask;
        public override bool Equals(object other) => other is LayerMask m && Equals(m);
        public override int GetHashCode() => m_Mask;
        public override string ToString() => m_Mask.ToString();
    }
}
