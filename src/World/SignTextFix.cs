using UnityEngine;

namespace ValviRo.World
{
    /// <summary>
    /// Puts every shop sign's TextMesh on a dedicated sign-text shader. Runs after the scene has
    /// loaded, so the signs are already built.
    /// </summary>
    public static class SignTextFix
    {
        private static Material shared;
        private static Font font;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Apply()
        {
            var shader = Shader.Find("ValviRo/SignText");
            // With no sign shader the signs keep their current materials.
            if (shader == null) return;

            foreach (var text in Object.FindObjectsByType<TextMesh>(FindObjectsInactive.Include))
            {
                // Only TextMesh objects whose parent name starts with "Sign_" are changed.
                if (text.transform.parent == null || !text.transform.parent.name.StartsWith("Sign_")) continue;
                if (shared == null)
                {
                    // The font of the first sign found is used for the shared material and the
                    // rebuild check, so every sign should share it.
                    font = text.font;
                    // The font replaces its atlas texture whenever it rebuilds it, so the material
                    // is pointed at the new one on every rebuild.
                    shared = new Material(shader) { mainTexture = font.material.mainTexture };
                    Font.textureRebuilt += OnRebuilt;
                }
                text.GetComponent<MeshRenderer>().sharedMaterial = shared;
            }
        }

        private static void OnRebuilt(Font f)
        {
            // Rebuilds of other fonts are ignored.
            if (f == font && shared != null) shared.mainTexture = f.material.mainTexture;
        }
    }
}
