// Stand-in for the Unity engine: shaders and materials (named values only, nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1,
        EmissiveIsBlack = 4
    }

    /// <summary>A shader known by name. The game's own shader is loaded from the start; an asset bundle
    /// brings its own copies of the shaders its materials use. Shader.Find finds a loaded one.</summary>
    public sealed class Shader : Object
    {
        /// <summary>The game draws with the HD render pipeline's lit shader.</summary>
        private static readonly List<Shader> loaded = new List<Shader> { new Shader("HDRP/Lit") };

        internal readonly List<string> passes = new List<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Every loaded shader runs here: nothing is drawn.</summary>
        public bool isSupported => true;

        /// <summary>The render queue materials with this shader use unless they set their own.</summary>
        internal int renderQueue { get; private set; } = 2000;

        /// <summary>The loaded shader of that name, or null.</summary>
        public static Shader Find(string name)
        {
            loaded.RemoveAll(s => s == null);
            return loaded.FirstOrDefault(s => s.name == name);
        }

        /// <summary>A bundle's own copy of a shader. It becomes findable only when no loaded shader has
        /// that name already (so Shader.Find keeps finding the game's copy).</summary>
        internal static Shader Load(string name, int renderQueue, IEnumerable<string> passNames)
        {
            var shader = new Shader(name) { renderQueue = renderQueue };
            if (passNames != null) shader.passes.AddRange(passNames);
            if (Find(name) == null) loaded.Add(shader);
            return shader;
        }
    }

    /// <summary>A shader plus named property values (colours and textures), keywords and a render queue.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly List<string> keywords = new List<string>();
        private int customQueue = -1;

        /// <summary>A bundle's material.</summary>
        internal Material(string name, Shader shader)
        {
            this.name = name;
            this.shader = shader;
        }

        /// <summary>A copy of another material: its shader, values, keywords and render queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.AddRange(source.keywords);
            customQueue = source.customQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }

        /// <summary>The material's own queue when set, otherwise the shader's.</summary>
        public int renderQueue
        {
            get => customQueue >= 0 ? customQueue : shader != null ? shader.renderQueue : 2000;
            set => customQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public string[] shaderKeywords => keywords.ToArray();

        public int passCount => shader != null ? shader.passes.Count : 0;

        public string GetPassName(int pass) => shader != null && pass >= 0 && pass < shader.passes.Count ? shader.passes[pass] : "";

        /// <summary>True when the shader has a pass of that name.</summary>
        public bool GetShaderPassEnabled(string passName) => shader != null && shader.passes.Contains(passName);

        /// <summary>True when the material holds a value of that name.</summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
    }
}
