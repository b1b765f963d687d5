// Stand-in for UnityEngine.Camera, Light, RenderSettings, QualitySettings and Gizmos (part of the UnityEngine stand-in,
// see README). They hold their settings with Unity's defaults; nothing is rendered.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        float m_Aspect = -1f;

        /// <summary>Every camera not yet destroyed, in creation order (Camera.main is asked every frame).</summary>
        static readonly List<Camera> all = new List<Camera>();

        Camera() => all.Add(this);

        internal override void OnEngineDestroy() => all.Remove(this);

        /// <summary>Width over height of the target (the render texture, else the screen) unless set.</summary>
        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                return targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
            }
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = -1f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in all)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>Renders the camera once in Unity; the stand-in draws nothing.</summary>
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        /// <summary>The layers this light lights (all by default).</summary>
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }

        static RenderSettings() => Reset();

        /// <summary>The settings of a new, empty scene (called by EngineLoop.Reset).</summary>
        internal static void Reset()
        {
            skybox = null;
            fog = false;
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        }
    }

    /// <summary>The project's quality levels; the stand-in draws nothing, so a level only records the choice.</summary>
    public static class QualitySettings
    {
        public static string[] names => new[] { "Low", "Medium", "High" };
        static int level = 2;

        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, 2);
        internal static void Reset() => level = 2;
    }

    /// <summary>Editor-only debug drawing: the stand-in has no scene view, so it records the state and draws nothing.</summary>
    public static class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
