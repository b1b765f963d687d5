using Mirror;
using UnityEngine;

namespace ValviRo.Tests
{
    /// <summary>
    /// Places what a level would hold, as a scene would: no scene is written, so tests put the
    /// ground, the sun and the props down themselves. Networked props get a NetworkIdentity and
    /// are spawned by the server on StartHost like scene objects.
    /// </summary>
    public static class Level
    {
        public static GameObject Ground(float size = 400f)
        {
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.transform.localScale = new Vector3(size, 1f, size);
            return ground;
        }

        public static Light Sun()
        {
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            return sun;
        }

        /// <summary>A prop with a box collider of the given size standing on the point.</summary>
        public static T Prop<T>(string name, Vector3 position, Vector3 size, bool networked = true) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            if (networked) go.AddComponent<NetworkIdentity>();
            return go.AddComponent<T>();
        }
    }
}
