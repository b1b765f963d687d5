// Stand-in for UnityEngine.Shader (part of the UnityEngine stand-in, see README): shaders are known by
// name (the built-in ones the game asks for, plus every `Shader "Name"` in a *.shader file shipped
// under the application folder) and carry their declared properties with defaults; nothing compiles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static Dictionary<string, Shader> known;

        /// <summary>Declared properties and their defaults (a float, a Vector4 for colours/vectors, or null for textures).</summary>
        internal readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        internal int mainColorId, mainTextureId, mainTextureST;

        public int renderQueue { get; private set; } = 2000;

        Shader(string name) { this.name = name; }

        /// <summary>
        /// This stub hands out ids as 1, 2, 3 and so on, in the order names are first asked for.
        /// Unity's ids are other numbers that can differ between runs, so code should compare ids
        /// within a run but never store them.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        /// <summary>The shader of that name, or a real null when no such shader is in the build.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            return Known().TryGetValue(name, out Shader s) && s ? s : null;
        }

        public bool HasProperty(string name) => properties.ContainsKey(PropertyToID(name));

        // ---- the library ----

        // Unity's and URP's built-in shaders the game uses: "name=default" with a number, a 4-tuple, or "tex".
        const string UrpSurface = "_Surface=0 _Blend=0 _AlphaClip=0 _SrcBlend=1 _DstBlend=0 _ZWrite=1 _Cull=2 _Cutoff=0.5 _QueueOffset=0 ";
        static readonly (string name, int queue, string props)[] builtIns =
        {
            ("Universal Render Pipeline/Lit", 2000, UrpSurface + "_BaseMap=tex _BaseColor=1,1,1,1 _MainTex=tex _Color=1,1,1,1 _WorkflowMode=1 " +
                "_Smoothness=0.5 _GlossMapScale=0 _SmoothnessTextureChannel=0 _Metallic=0 _MetallicGlossMap=tex _SpecColor=0.2,0.2,0.2,1 " +
                "_SpecGlossMap=tex _SpecularHighlights=1 _EnvironmentReflections=1 _BumpScale=1 _BumpMap=tex _Parallax=0.005 _ParallaxMap=tex " +
                "_OcclusionStrength=1 _OcclusionMap=tex _EmissionColor=0,0,0,1 _EmissionMap=tex _ReceiveShadows=1"),
            ("Universal Render Pipeline/Unlit", 2000, UrpSurface + "_BaseMap=tex _BaseColor=1,1,1,1 _MainTex=tex _Color=1,1,1,1"),
            ("Universal Render Pipeline/Particles/Unlit", 3000, UrpSurface + "_BaseMap=tex _BaseColor=1,1,1,1 _MainTex=tex _Color=1,1,1,1 " +
                "_BumpMap=tex _EmissionColor=0,0,0,1 _EmissionMap=tex _ColorMode=0 _FlipbookBlending=0 _SoftParticlesEnabled=0 " +
                "_SoftParticlesNearFadeDistance=0 _SoftParticlesFarFadeDistance=1 _CameraFadingEnabled=0 _CameraNearFadeDistance=1 " +
                "_CameraFarFadeDistance=2 _DistortionEnabled=0 _DistortionStrength=1 _DistortionBlend=0.5"),
            ("Sprites/Default", 3000, "_MainTex=tex _Color=1,1,1,1 PixelSnap=0 _RendererColor=1,1,1,1 _Flip=1,1,1,1 _AlphaTex=tex _EnableExternalAlpha=0"),
            ("GUI/Text Shader", 3000, "_MainTex=tex _Color=1,1,1,1"),
        };

        static Dictionary<string, Shader> Known()
        {
            if (known != null) return known;
            var all = new Dictionary<string, Shader>();
            foreach (var (name, queue, props) in builtIns)
            {
                var s = new Shader(name) { renderQueue = queue };
                foreach (string token in props.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = token.IndexOf('=');
                    string value = token.Substring(eq + 1);
                    s.properties[PropertyToID(token.Substring(0, eq))] = value == "tex" ? null : ParseValue(value);
                }
                s.PickMainProperties(null, null);
                all[name] = s;
            }
            foreach (Shader s in ScanShaderFiles()) all[s.name] = s;
            return known = all;
        }

        void PickMainProperties(string mainColor, string mainTexture)
        {
            mainColorId = PropertyToID(mainColor ?? (HasProperty("_BaseColor") ? "_BaseColor" : "_Color"));
            mainTexture ??= HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
            mainTextureId = PropertyToID(mainTexture);
            mainTextureST = PropertyToID(mainTexture + "_ST");
        }

        static object ParseValue(string s)
        {
            s = s.Trim().Trim('(', ')');
            string[] parts = s.Split(',');
            if (parts.Length == 1)
                return float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : (object)null;
            var v = new float[4];
            for (int i = 0; i < 4 && i < parts.Length; i++)
                float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            return new Vector4(v[0], v[1], v[2], v[3]);
        }

        // ---- *.shader files ----

        static readonly Regex comments = new Regex(@"//[^\n]*|/\*.*?\*/", RegexOptions.Singleline);
        static readonly Regex shaderName = new Regex("\\bShader\\s+\"([^\"]+)\"");
        static readonly Regex propertiesStart = new Regex(@"\bProperties\s*\{");
        static readonly Regex property = new Regex(
            "^\\s*((?:\\[[^\\]]*\\]\\s*)*)([A-Za-z_][A-Za-z0-9_]*)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*([A-Za-z0-9_]+)\\s*(?:\\([^)]*\\))?\\s*\\)\\s*=\\s*(.*)$",
            RegexOptions.Multiline);
        static readonly Regex queueTag = new Regex("\"Queue\"\\s*=\\s*\"(\\w+)\\s*([+-]\\s*\\d+)?\"");

        static IEnumerable<Shader> ScanShaderFiles()
        {
            string[] files;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            try { files = Directory.GetFiles(AppContext.BaseDirectory, "*.shader", options); }
            catch (Exception e) { Debug.LogWarning("Shader scan failed: " + e.Message); yield break; }
            foreach (string file in files)
            {
                Shader s = null;
                try { s = Parse(File.ReadAllText(file)); }
                catch (Exception e) { Debug.LogWarning("Could not read shader " + file + ": " + e.Message); }
                if (s != null) yield return s;
            }
        }

        internal static Shader Parse(string source)
        {
            string text = comments.Replace(source, "");
            Match m = shaderName.Match(text);
            if (!m.Success) return null;
            var s = new Shader(m.Groups[1].Value);
            string mainColor = null, mainTexture = null;
            Match p = propertiesStart.Match(text, m.Index + m.Length);
            if (p.Success)
            {
                int start = p.Index + p.Length, depth = 1, i = start;
                for (; i < text.Length && depth > 0; i++)
                    depth += text[i] == '{' ? 1 : text[i] == '}' ? -1 : 0;
                string block = text.Substring(start, Math.Max(0, i - 1 - start));
                foreach (Match pm in property.Matches(block))
                {
                    string attrs = pm.Groups[1].Value, name = pm.Groups[2].Value, type = pm.Groups[3].Value;
                    bool isTexture = type == "2D" || type == "3D" || type == "Cube" || type == "2DArray" || type == "CubeArray" || type == "Any";
                    s.properties[PropertyToID(name)] = isTexture ? null : ParseValue(pm.Groups[4].Value);
                    if (attrs.Contains("MainColor")) mainColor = name;
                    if (attrs.Contains("MainTexture")) mainTexture = name;
                }
            }
            Match q = queueTag.Match(text);
            if (q.Success)
            {
                int baseQueue = q.Groups[1].Value switch
                {
                    "Background" => 1000, "AlphaTest" => 2450, "Transparent" => 3000, "Overlay" => 4000, _ => 2000,
                };
                int offset = 0;
                if (q.Groups[2].Success) int.TryParse(q.Groups[2].Value.Replace(" ", ""), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset);
                s.renderQueue = baseQueue + offset;
            }
            s.PickMainProperties(mainColor, mainTexture);
            return s;
        }
    }
}
