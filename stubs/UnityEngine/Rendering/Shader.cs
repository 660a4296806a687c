// Stand-in for Unity's Shader, written from the game's callers: Find returns a named shader (nothing is compiled,
// so isSupported is false and the game takes its fallbacks), PropertyToID gives stable ids, the globals are kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shaders are records cached by name, each with a set of declared property ids. Only the names
    /// in Find's switch get URP's _BaseColor and _BaseMap as their main properties, or a render
    /// queue of 3000. All other shaders keep _Color, _MainTex and a queue of 2000.
    /// </summary>
    public sealed class Shader : Object
    {
        internal const string LitName = "Universal Render Pipeline/Lit";

        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_Names = new List<string>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        private static readonly object s_Lock = new object();

        // The properties the shader declares; HasProperty answers from these (and from what was set).
        internal readonly HashSet<int> properties = new HashSet<int>();
        // The property behind Material.color and Material.mainTexture.
        internal string mainColorName = "_Color";
        internal string mainTextureName = "_MainTex";
        internal int defaultRenderQueue = 2000;

        private Shader(string shaderName) { name = shaderName; }

        public bool isSupported => false;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Lock)
            {
                if (s_Shaders.TryGetValue(name, out var found) && found != null) return found;
                // Any other non-empty name gives a new shader that declares no properties, whereas
                // Unity's Find returns null for a shader it cannot find.
                var shader = new Shader(name);
                switch (name)
                {
                    case LitName:
                    case "Universal Render Pipeline/Simple Lit":
                    case "Universal Render Pipeline/Unlit":
                        shader.mainColorName = "_BaseColor";
                        shader.mainTextureName = "_BaseMap";
                        shader.Declare("_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Smoothness", "_Glossiness",
                            "_Metallic", "_EmissionColor", "_EmissionMap", "_BumpMap", "_BumpScale", "_Cutoff",
                            "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite",
                            "_Cull", "_AlphaClip", "_BlendModePreserveSpecular", "_SpecColor", "_QueueOffset");
                        break;
                    case "Sprites/Default":
                        shader.defaultRenderQueue = 3000;
                        shader.Declare("_MainTex", "_Color", "_RendererColor");
                        break;
                    case "UI/Default":
                        shader.defaultRenderQueue = 3000;
                        shader.Declare("_MainTex", "_Color");
                        break;
                }
                s_Shaders[name] = shader;
                return shader;
            }
        }

        private void Declare(params string[] names)
        {
            foreach (var n in names) properties.Add(PropertyToID(n));
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_Lock)
            {
                if (s_Ids.TryGetValue(name, out int id)) return id;
                id = s_Names.Count + 1;
                s_Names.Add(name);
                s_Ids[name] = id;
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (s_Lock) return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : null;
        }

        public static void SetGlobalFloat(int nameID, float value) { lock (s_Lock) s_Globals[nameID] = value; }
        public static void SetGlobalColor(int nameID, Color value) { lock (s_Lock) s_Globals[nameID] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { lock (s_Lock) s_Globals[nameID] = value; }
    }
}
