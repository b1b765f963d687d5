// Stand-in for the UnityEngine.Rendering enums and RenderPipeline (part of the UnityEngine stand-in,
// see README). Nothing is drawn: render requests are accepted and do nothing.
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10,
    }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public abstract class RenderPipeline
    {
        /// <summary>Every request is accepted.</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => true;

        /// <summary>Renders nothing: the stand-in draws no pixels.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}
