// Stand-in for uGUI's auto layout: LayoutElement, LayoutGroup and the horizontal and vertical
// layout groups (part of the UnityEngine stand-in, see README). The groups place their active
// children every frame, and before any RectTransform value below them is read, with Unity's rules.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>True while layout runs, so RectTransform reads made by it do not start another.</summary>
        internal static bool s_Building;

        [SerializeField] RectOffset m_Padding = new RectOffset();

        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
        public RectTransform rectTransform => transform as RectTransform;

        // The group's own layout sizes (it is a layout source for its parent group, priority 0).
        public float minWidth => Totals(0).min;
        public float preferredWidth => Totals(0).preferred;
        public float flexibleWidth => Totals(0).flexible;
        public float minHeight => Totals(1).min;
        public float preferredHeight => Totals(1).preferred;
        public float flexibleHeight => Totals(1).flexible;
        public int layoutPriority => 0;

        internal abstract (float min, float preferred, float flexible) Totals(int axis);
        internal abstract void SetLayout();

        internal override bool Ticks => true;

        internal override void EngineTick()
        {
            if (!isActiveAndEnabled) return;
            for (Transform t = transform.m_Parent; t != null; t = t.m_Parent)
                foreach (Component c in t.m_GameObject.components)
                    if (c is LayoutGroup g && g.isActiveAndEnabled) return; // laid out from the top group
            RebuildTree(transform);
        }

        /// <summary>Lays out every active group in the subtree, parents before children.</summary>
        internal static void RebuildTree(Transform root)
        {
            if (s_Building) return;
            s_Building = true;
            try { Rebuild(root); }
            finally { s_Building = false; }
        }

        static void Rebuild(Transform t)
        {
            if (!t.m_GameObject.activeInHierarchy) return;
            foreach (Component c in t.m_GameObject.components.ToArray())
                if (c is LayoutGroup g && g.isActiveAndEnabled && t is RectTransform) g.SetLayout();
            foreach (Transform child in t.m_Children.ToArray()) Rebuild(child);
        }

        /// <summary>The children that take part: active RectTransforms without an enabled ignoreLayout LayoutElement.</summary>
        internal List<RectTransform> RectChildren()
        {
            var list = new List<RectTransform>();
            foreach (Transform child in transform.m_Children)
            {
                if (!(child is RectTransform rt) || !child.m_GameObject.activeInHierarchy) continue;
                bool ignore = false;
                foreach (Component c in child.m_GameObject.components)
                    if (c is LayoutElement le && le.isActiveAndEnabled && le.ignoreLayout) ignore = true;
                if (!ignore) list.Add(rt);
            }
            return list;
        }

        internal float AlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        /// <summary>Start of the content along an axis when it needs requiredSpaceWithoutPadding, by childAlignment.</summary>
        internal float StartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float surplus = rectTransform.Size()[axis] - required;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * AlignmentOnAxis(axis);
        }

        /// <summary>Places a child from the left or top edge, keeping its size when size is null.</summary>
        internal static void SetChildAlongAxis(RectTransform child, int axis, float pos, float? size = null)
        {
            child.SetEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size ?? child.m_SizeDelta[axis]);
            child.UpdateLocalTree();
        }

        /// <summary>
        /// A child's min, preferred and flexible size, as LayoutUtility gives them: the highest-priority enabled
        /// LayoutElement or layout group with a value (min and flexible default to 0). With no preferred or min
        /// value at all, the child's own sizeDelta is its preferred size (Unity would use an Image's sprite size).
        /// </summary>
        internal static (float min, float preferred, float flexible) ChildSizes(RectTransform child, int axis)
        {
            float min = Property(child, axis, 0, out bool hasMin);
            float preferred = Property(child, axis, 1, out bool hasPreferred);
            float flexible = Property(child, axis, 2, out _);
            if (!hasPreferred && !hasMin) preferred = child.m_OwnSize[axis];
            return (min, Mathf.Max(min, preferred), flexible);
        }

        static float Property(RectTransform child, int axis, int kind, out bool found)
        {
            float value = 0f;
            int maxPriority = int.MinValue;
            found = false;
            foreach (Component c in child.m_GameObject.components)
            {
                float v;
                int priority;
                if (c is LayoutElement le && le.isActiveAndEnabled)
                {
                    priority = le.layoutPriority;
                    v = kind == 0 ? (axis == 0 ? le.minWidth : le.minHeight)
                      : kind == 1 ? (axis == 0 ? le.preferredWidth : le.preferredHeight)
                      : (axis == 0 ? le.flexibleWidth : le.flexibleHeight);
                }
                else if (c is LayoutGroup g && g.isActiveAndEnabled)
                {
                    priority = 0;
                    var totals = g.Totals(axis);
                    v = kind == 0 ? totals.min : kind == 1 ? totals.preferred : totals.flexible;
                }
                else continue;
                if (priority < maxPriority || v < 0f) continue;
                if (priority > maxPriority) { value = v; maxPriority = priority; }
                else if (v > value) value = v;
                found = true;
            }
            return value;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        internal override void SetLayout()
        {
            SetChildrenAlongAxis(0);
            SetChildrenAlongAxis(1);
        }

        (float min, float preferred, float flexible) GetChildSizes(RectTransform child, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            (float min, float preferred, float flexible) s = control ? ChildSizes(child, axis)
                : (child.m_SizeDelta[axis], child.m_SizeDelta[axis], 0f);
            if (expand) s.flexible = Mathf.Max(s.flexible, 1f);
            return s;
        }

        /// <summary>Along the stacking axis the sizes add up with spacing; across it the largest child counts.</summary>
        internal override (float min, float preferred, float flexible) Totals(int axis)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            var children = RectChildren();
            foreach (RectTransform child in children)
            {
                // Child scale is never applied. uGUI's childScaleWidth and childScaleHeight
                // options, which are off by default there, would multiply these sizes by the
                // child's localScale.
                var (min, preferred, flexible) = GetChildSizes(child, axis);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            return (totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible);
        }

        void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.Size()[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float alignment = AlignmentOnAxis(axis);
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            var children = RectChildren();
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (RectTransform child in children)
                {
                    var (min, preferred, flexible) = GetChildSizes(child, axis);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - child.m_SizeDelta[axis]) * alignment);
                }
                return;
            }

            var totals = Totals(axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0f;
            float surplus = size - totals.preferred;
            if (surplus > 0f)
            {
                if (totals.flexible == 0f) pos = StartOffset(axis, totals.preferred - (axis == 0 ? padding.horizontal : padding.vertical));
                else if (totals.flexible > 0f) flexMultiplier = surplus / totals.flexible;
            }
            float minMaxLerp = 0f;
            if (totals.min != totals.preferred) minMaxLerp = Mathf.Clamp01((size - totals.min) / (totals.preferred - totals.min));
            // Children are placed in hierarchy order only. uGUI's reverseArrangement option, which
            // lays them out from the last child, has no counterpart here.
            foreach (RectTransform child in children)
            {
                var (min, preferred, flexible) = GetChildSizes(child, axis);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.m_SizeDelta[axis]) * alignment);
                pos += childSize + spacing;
            }
        }
    }

    /// <summary>Stacks the children top to bottom.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    /// <summary>Places the children left to right.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }
}
