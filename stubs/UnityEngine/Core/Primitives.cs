// Primitive meshes of the UnityEngine stand-in (see README). Placeholder until the rendering part lands.
namespace UnityEngine
{
    internal static class Primitives
    {
        internal static GameObject Create(PrimitiveType type) => throw new System.NotImplementedException();
    }
}
