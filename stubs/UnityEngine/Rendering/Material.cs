// Stand-in for Unity's Material, written from the game's callers: a property store (colours, floats, vectors,
// textures) with keywords and render queue. HasProperty answers for the properties the shader declares and those set.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Shader m_Shader;
        private readonly Dictionary<int, object> m_Values;
        private readonly HashSet<string> m_Keywords;
        private readonly Dictionary<string, string> m_Tags;
        private readonly HashSet<string> m_DisabledPasses;
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            m_Values = new Dictionary<int, object>();
            m_Keywords = new HashSet<string>();
            m_Tags = new Dictionary<string, string>();
            m_DisabledPasses = new HashSet<string>();
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values = new Dictionary<int, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
            m_DisabledPasses = new HashSet<string>(source.m_DisabledPasses);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            name = source.name;
        }

        private int MainColorId => Shader.PropertyToID(m_Shader != null ? m_Shader.mainColorName : "_Color");
        private int MainTextureId => Shader.PropertyToID(m_Shader != null ? m_Shader.mainTextureName : "_MainTex");
        private int MainTextureSTId => Shader.PropertyToID((m_Shader != null ? m_Shader.mainTextureName : "_MainTex") + "_ST");

        public Color color
        {
            get => GetColor(MainColorId);
            set => SetColor(MainColorId, value);
        }

        public Texture mainTexture
        {
            get => m_Values.TryGetValue(MainTextureId, out var v) ? v as Texture : null;
            set => m_Values[MainTextureId] = value;
        }

        public Vector2 mainTextureScale
        {
            get { var st = MainST; return new Vector2(st.x, st.y); }
            set { var st = MainST; m_Values[MainTextureSTId] = new Vector4(value.x, value.y, st.z, st.w); }
        }

        public Vector2 mainTextureOffset
        {
            get { var st = MainST; return new Vector2(st.z, st.w); }
            set { var st = MainST; m_Values[MainTextureSTId] = new Vector4(st.x, st.y, value.x, value.y); }
        }

        private Vector4 MainST => m_Values.TryGetValue(MainTextureSTId, out var v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.defaultRenderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => (m_Shader != null && m_Shader.properties.Contains(nameID)) || m_Values.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (m_Values.TryGetValue(nameID, out var v))
            {
                if (v is Color c) return c;
                if (v is Vector4 w) return new Color(w.x, w.y, w.z, w.w);
            }
            // A declared colour that was never set reads as the shader's default: white, but black emission.
            if (m_Shader != null && m_Shader.properties.Contains(nameID))
                return Shader.IDToName(nameID) == "_EmissionColor" ? Color.black : Color.white;
            return new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;

        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) m_DisabledPasses.Remove(passName); else m_DisabledPasses.Add(passName);
        }

        // Nothing is drawn: no pass can be activated.
        public bool SetPass(int pass) => false;
    }
}
