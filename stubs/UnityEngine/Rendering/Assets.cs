// Stand-in for UnityEngine.TextMesh, Font, Resources (including the built-in font), Terrain/TerrainData and the SceneManagement
// namespace (part of the UnityEngine stand-in, see README). The game ships no Resources assets and
// no terrain, so those lookups come back empty.
using System;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        Material m_Material;
        Texture2D m_Texture;

        /// <summary>Raised after a dynamic font replaced its glyph atlas texture.</summary>
        public static event Action<Font> textureRebuilt;

        public Font() { }
        public Font(string name) { this.name = name; }

        /// <summary>The font's material ("GUI/Text Shader") holding its glyph atlas as the main texture.</summary>
        public Material material
        {
            get
            {
                if (m_Material == null)
                {
                    m_Texture ??= new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
                    m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = m_Texture };
                }
                return m_Material;
            }
            set => m_Material = value;
        }

        internal static void RaiseTextureRebuilt(Font font) => textureRebuilt?.Invoke(font);
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>No Resources folder ships with the game: always null.</summary>
        public static T Load<T>(string path) where T : Object => null;

        /// <summary>No Resources folder ships with the game: always an empty array, never null.</summary>
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();

        static Font builtinFont;

        /// <summary>Unity's built-in assets: the legacy runtime font ("LegacyRuntime.ttf"); anything else is null.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T).IsAssignableFrom(typeof(Font)) && (path == "LegacyRuntime.ttf" || path == "Arial.ttf"))
                return (T)(Object)(builtinFont != null ? builtinFont : builtinFont = new Font("LegacyRuntime"));
            Debug.LogError("The resource " + path + " could not be loaded from the resource file!");
            return null;
        }
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }

    /// <summary>A flat terrain: the world has none, so activeTerrain is null unless a test adds one.</summary>
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        /// <summary>The first active, enabled terrain in the world, or null.</summary>
        public static Terrain activeTerrain
        {
            get
            {
                foreach (Terrain t in EngineLoop.FindObjects<Terrain>(false))
                    if (t.isActiveAndEnabled) return t;
                return null;
            }
        }

        /// <summary>Height of the surface above the terrain's own position; flat, so always 0.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The stand-in runs a single scene built by code.</summary>
    public struct Scene
    {
        public string name => "Main";
        public bool isLoaded => true;
        public int buildIndex => 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
