// Stand-in for UnityEngine.RectTransform (part of the UnityEngine stand-in, see README): anchors,
// pivot, sizeDelta and anchoredPosition with Unity's relations; rect is computed from the parent's
// rect (a root canvas is driven to the screen). localPosition follows anchoredPosition.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition = Vector2.zero;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        /// <summary>sizeDelta as last set through the API (not by a layout group): a layout child's own size.</summary>
        internal Vector2 m_OwnSize = new Vector2(100f, 100f);

        RectTransform() { }

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set { m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set { m_AnchorMax = value; Changed(); } }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set { m_Pivot = value; Changed(); } }
        public Vector2 anchoredPosition { get { Sync(); return m_AnchoredPosition; } set { m_AnchoredPosition = value; Changed(); } }

        public Vector2 sizeDelta
        {
            get { Sync(); return m_SizeDelta; }
            set { m_SizeDelta = m_OwnSize = value; Changed(); }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get { Sync(); return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta = m_OwnSize = m_SizeDelta - offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed();
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get { Sync(); return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta = m_OwnSize = m_SizeDelta + offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed();
            }
        }

        /// <summary>The rectangle in local space: origin at the pivot, size from the parent's rect and the anchors.</summary>
        public Rect rect
        {
            get
            {
                Sync();
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Sync();
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentSize()[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            Sync();
            SetEdge(edge, inset, size);
            m_OwnSize = m_SizeDelta;
            Changed();
        }

        /// <summary>Collapses the anchors on one side of the parent; used by the layout groups too.</summary>
        internal void SetEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            m_AnchorMin[axis] = m_AnchorMax[axis] = end ? 1f : 0f;
            m_SizeDelta[axis] = size;
            m_AnchoredPosition[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
        }

        // ---- internals: computed from the fields, without Sync ----

        internal Vector2 Size() => Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;

        internal Vector2 ParentSize() => m_Parent is RectTransform p ? p.Size() : Vector2.zero;

        /// <summary>Writes localPosition from anchoredPosition: parent rect corner + anchor reference point + anchoredPosition.</summary>
        internal void UpdateLocal()
        {
            Vector2 r = Vector2.zero;
            if (m_Parent is RectTransform p)
            {
                Vector2 ps = p.Size();
                r.x = ps.x * (Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x) - p.m_Pivot.x);
                r.y = ps.y * (Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y) - p.m_Pivot.y);
            }
            m_LocalPosition = new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal void UpdateLocalTree()
        {
            UpdateLocal();
            foreach (Transform c in m_Children)
                if (c is RectTransform rc) rc.UpdateLocalTree();
        }

        void Changed()
        {
            if (m_GameObject != null) UpdateLocalTree();
        }

        /// <summary>Before a read: drives the root canvas above and lays out the layout groups above this rect.</summary>
        void Sync()
        {
            if (LayoutGroup.s_Building || m_GameObject == null) return;
            Canvas topCanvas = null;
            Transform topGroup = null;
            for (Transform t = this; t != null; t = t.m_Parent)
                foreach (Component c in t.m_GameObject.components)
                {
                    if (c is Canvas cv && !cv.destroyed) topCanvas = cv;
                    else if (t != this && c is LayoutGroup g && g.isActiveAndEnabled) topGroup = t;
                }
            topCanvas?.Drive();
            if (topGroup != null) LayoutGroup.RebuildTree(topGroup);
            UpdateLocal();
        }
    }

    /// <summary>Stand-in for UnityEngine.RectOffset: padding of a layout group.</summary>
    [Serializable]
    public class RectOffset
    {
        [SerializeField] int m_Left, m_Right, m_Top, m_Bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }

        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;
    }
}
