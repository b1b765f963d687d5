// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter and LineRenderer (part of the UnityEngine
// stand-in, see README): material slots with Unity's shared/instance rules and world-space bounds.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        bool m_ReceiveShadows = true;
        /// <summary>The per-renderer instances that .material/.materials made (or were given), by slot.</summary>
        [NonSerialized] Material[] m_Instances = Array.Empty<Material>();
        [NonSerialized] PropertyValues m_PropertyBlock;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        /// <summary>The first material slot, shared with whoever else uses that material.</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        /// <summary>A copy of the slots: changing it does nothing until it is assigned back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>This renderer's own copy of the first material, made on first access (named "... (Instance)").</summary>
        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set { sharedMaterial = value; Own(0, value); }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_Materials.Length; i++) Own(i, m_Materials[i]);
            }
        }

        Material Instance(int slot)
        {
            Material shared = m_Materials[slot];
            if (shared == null) return null;
            if (slot < m_Instances.Length && ReferenceEquals(m_Instances[slot], shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            m_Materials[slot] = copy;
            Own(slot, copy);
            return copy;
        }

        void Own(int slot, Material m)
        {
            if (m_Instances.Length <= slot) Array.Resize(ref m_Instances, slot + 1);
            m_Instances[slot] = m;
        }

        /// <summary>The world-space box around what the renderer draws.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_PropertyBlock = null; return; }
            m_PropertyBlock = new PropertyValues();
            m_PropertyBlock.CopyFrom(properties.values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.values.Clear();
            if (m_PropertyBlock != null) dest.values.CopyFrom(m_PropertyBlock);
        }

        public bool HasPropertyBlock() => m_PropertyBlock != null;

        /// <summary>The axis-aligned world box of a local box under a transform matrix.</summary>
        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            var we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>The MeshFilter's mesh bounds through the transform; a point at the position without a mesh.</summary>
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? ToWorld(mesh.bounds, transform.localToWorldMatrix) : base.bounds;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        [NonSerialized] Mesh m_Instance;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        /// <summary>This filter's own copy of the mesh, made on first access; assigning sets it as its own.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null || ReferenceEquals(m_Mesh, m_Instance)) return m_Mesh;
                var copy = (Mesh)m_Mesh.CloneAsset();
                copy.name = m_Mesh.name + " Instance";
                return m_Mesh = m_Instance = copy;
            }
            set => m_Mesh = m_Instance = value;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        float m_WidthMultiplier = 1f, m_StartWidth = 1f, m_EndWidth = 1f;
        bool m_UseWorldSpace = true;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }

        /// <summary>The box around the points (in world space, or moved there by the transform), grown by the line's width.</summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 P(int i) => m_UseWorldSpace ? m_Positions[i] : m.MultiplyPoint3x4(m_Positions[i]);
                var b = new Bounds(P(0), Vector3.zero);
                for (int i = 1; i < m_Positions.Length; i++) b.Encapsulate(P(i));
                b.Expand(Math.Max(m_StartWidth, m_EndWidth) * m_WidthMultiplier);
                return b;
            }
        }
    }
}
