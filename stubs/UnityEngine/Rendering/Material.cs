// Stand-in for UnityEngine.Material and MaterialPropertyBlock (part of the UnityEngine stand-in, see
// README): a shader plus the property values, keywords and tags set on it; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Property values keyed by Shader.PropertyToID: floats, colours/vectors, textures.</summary>
    [Serializable]
    internal sealed class PropertyValues
    {
        public Dictionary<int, float> floats = new Dictionary<int, float>();
        public Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool Contains(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        public bool IsEmpty => floats.Count == 0 && vectors.Count == 0 && textures.Count == 0;

        public void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }

        public void CopyFrom(PropertyValues other)
        {
            floats = new Dictionary<int, float>(other.floats);
            vectors = new Dictionary<int, Vector4>(other.vectors);
            textures = new Dictionary<int, Texture>(other.textures);
        }

        internal static Vector4 ToVector(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public class Material : Object
    {
        Shader m_Shader;
        PropertyValues m_Values = new PropertyValues();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        int m_CustomRenderQueue = -1;

        /// <summary>A material on the shader; a null shader is tolerated (the material then declares nothing).</summary>
        public Material(Shader shader) { m_Shader = shader; }

        /// <summary>A copy of the source's shader, values, keywords, tags and name.</summary>
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            CopyPropertiesFromMaterial(source);
            m_Shader = source.m_Shader;
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new PropertyValues();
            m_Values.CopyFrom(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            m_Tags = new Dictionary<string, string>(mat.m_Tags);
            m_CustomRenderQueue = mat.m_CustomRenderQueue;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }

        int MainColorId => m_Shader != null ? m_Shader.mainColorId : Shader.PropertyToID("_Color");
        int MainTextureId => m_Shader != null ? m_Shader.mainTextureId : Shader.PropertyToID("_MainTex");
        // A texture's tiling and offset live in its "<name>_ST" vector, as in Unity.
        int MainTextureST => m_Shader != null ? m_Shader.mainTextureST : Shader.PropertyToID("_MainTex_ST");

        /// <summary>The main colour property (_BaseColor on URP shaders, else _Color).</summary>
        public Color color { get => GetColor(MainColorId); set => SetColor(MainColorId, value); }

        /// <summary>The main texture property (_BaseMap on URP shaders, else _MainTex).</summary>
        public Texture mainTexture { get => GetTexture(MainTextureId); set => SetTexture(MainTextureId, value); }

        public Vector2 mainTextureOffset
        {
            get { Vector4 st = GetVector(MainTextureST); return new Vector2(st.z, st.w); }
            set
            {
                Vector4 st = m_Values.vectors.TryGetValue(MainTextureST, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
                SetVector(MainTextureST, new Vector4(st.x, st.y, value.x, value.y));
            }
        }

        /// <summary>The queue the material renders in: its own when set, else its shader's.</summary>
        public int renderQueue
        {
            get => m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_CustomRenderQueue = value;
        }

        /// <summary>True when the shader declares the property or a value was set on this material.</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Values.Contains(nameID) || (m_Shader != null && m_Shader.properties.ContainsKey(nameID));

        object Default(int id) => m_Shader != null && m_Shader.properties.TryGetValue(id, out object d) ? d : null;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Values.floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) =>
            m_Values.floats.TryGetValue(nameID, out float f) ? f : Default(nameID) is float d ? d : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Values.vectors[nameID] = PropertyValues.ToVector(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => PropertyValues.ToColor(GetVector(nameID));

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Values.vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) =>
            m_Values.vectors.TryGetValue(nameID, out Vector4 v) ? v : Default(nameID) is Vector4 d ? d : Vector4.zero;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Values.textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Values.textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag);
            else m_Tags[tag] = val;
        }

        /// <summary>
        /// The searchFallbacks argument is ignored, and only override tags set on this material are
        /// read, so a tag that only the shader declares gives defaultValue in this stub, unlike
        /// Unity, which also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
            m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;
    }

    /// <summary>Per-renderer overrides of material properties.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public bool isEmpty => values.IsEmpty;
        public void Clear() => values.Clear();

        public void SetFloat(string name, float value) => values.floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values.floats[nameID] = value;
        public float GetFloat(string name) => values.floats.TryGetValue(Shader.PropertyToID(name), out float f) ? f : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values.vectors[nameID] = PropertyValues.ToVector(value);
        public Color GetColor(string name) =>
            values.vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? PropertyValues.ToColor(v) : Color.clear;

        public void SetVector(string name, Vector4 value) => values.vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values.vectors[nameID] = value;
        public Vector4 GetVector(string name) => values.vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? v : Vector4.zero;

        public void SetTexture(string name, Texture value) => values.textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => values.textures.TryGetValue(Shader.PropertyToID(name), out Texture t) ? t : null;
    }
}
