// Colliders of the primitives of the UnityEngine stand-in (see README): every primitive gets a
// BoxCollider sized like Unity's own collider for it (the queries work on world AABBs anyway).
namespace UnityEngine
{
    internal static partial class Primitives
    {
        static partial void AddCollider(GameObject go, PrimitiveType type)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
        }
    }
}
