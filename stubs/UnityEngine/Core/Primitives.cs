// Primitive meshes of the UnityEngine stand-in (see README). Placeholder until the rendering part lands;
// the physics part implements AddCollider in Physics/Primitives.Physics.cs.
namespace UnityEngine
{
    internal static partial class Primitives
    {
        internal static GameObject Create(PrimitiveType type) => throw new System.NotImplementedException();

        static partial void AddCollider(GameObject go, PrimitiveType type);
    }
}
