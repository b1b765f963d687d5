// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and uGUI's CanvasScaler and
// GraphicRaycaster (part of the UnityEngine stand-in, see README). Nothing is drawn: a root
// screen-space canvas drives its RectTransform to the screen (1920x1080 divided by the scale factor).
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        float m_ScaleFactor = 1f;

        Canvas() { }

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Drive(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        /// <summary>Set by a CanvasScaler on the same object while it is enabled.</summary>
        public float scaleFactor
        {
            get { Drive(); return m_ScaleFactor; }
            set { m_ScaleFactor = Mathf.Max(0.0001f, value); Drive(); }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.m_Parent; t != null; t = t.m_Parent)
                    if (t.m_GameObject.GetComponent(typeof(Canvas)) != null) return false;
                return true;
            }
        }

        internal override void OnAddedToGameObject() => Drive();
        internal override bool Ticks => true;

        internal override void EngineTick()
        {
            if (!isRootCanvas) return;
            Drive();
            (transform as RectTransform)?.UpdateLocalTree();
        }

        /// <summary>A root screen-space canvas covers the screen: anchors at 0, size = screen / scale, centred, scaled.</summary>
        internal void Drive()
        {
            if (m_GameObject == null || !(transform is RectTransform rt) || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            if (m_GameObject.GetComponent(typeof(CanvasScaler)) is CanvasScaler scaler && !scaler.destroyed)
                m_ScaleFactor = scaler.enabled ? scaler.ComputeScale(m_ScaleFactor) : 1f;
            float s = m_ScaleFactor;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.m_AnchorMin = rt.m_AnchorMax = Vector2.zero;
            rt.m_Pivot = new Vector2(0.5f, 0.5f);
            rt.m_SizeDelta = screen / s;
            rt.m_AnchoredPosition = screen / 2f;
            rt.m_LocalScale = new Vector3(s, s, s);
            rt.m_LocalRotation = Quaternion.identity;
            rt.UpdateLocal();
        }
    }

    /// <summary>Alpha and interaction settings for a UI subtree (read by Selectable.IsInteractable).</summary>
    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        CanvasGroup() { }

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>The per-graphic render data holder; nothing to hold in the stand-in.</summary>
    public sealed class CanvasRenderer : Component
    {
        CanvasRenderer() { }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Apply(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Apply(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Apply(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = Mathf.Clamp01(value); Apply(); } }

        internal override void OnAddedToGameObject() => Apply();

        void Apply() => (m_GameObject?.GetComponent(typeof(Canvas)) as Canvas)?.Drive();

        /// <summary>The canvas scale for the fixed 1920x1080 screen; physical size counts as 1 (no DPI here).</summary>
        internal float ComputeScale(float current)
        {
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize:
                    return m_ScaleFactor;
                case ScaleMode.ScaleWithScreenSize:
                {
                    if (m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f) return current;
                    float sx = Screen.width / m_ReferenceResolution.x, sy = Screen.height / m_ReferenceResolution.y;
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(sx, sy);
                        case ScreenMatchMode.Shrink: return Mathf.Max(sx, sy);
                        default: return MathF.Pow(2f, Mathf.Lerp(MathF.Log2(sx), MathF.Log2(sy), m_MatchWidthOrHeight));
                    }
                }
                default:
                    return 1f;
            }
        }
    }

    /// <summary>
    /// The body is empty, so it finds no hits, while uGUI's GraphicRaycaster raycasts the canvas's
    /// Graphics at pointer positions for the EventSystem.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster { }
}
