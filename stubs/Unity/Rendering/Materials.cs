// Stand-in for the Unity engine (not Unity's code): rendering, shaders, materials and property blocks, written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // No shader is compiled here: Shader.Find hands out one Shader object per name, so every shader the game
    // asks for is found and its normal path runs.
    public sealed class Shader : Object
    {
        /// <summary>
        /// Shaders, materials and property blocks only store values by property ID, and no shader
        /// declares properties. A material therefore knows only what was set on it, plus the white
        /// _Color it gets at creation, while Unity reads each property's existence and default
        /// value from the shader.
        /// </summary>
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader() { }

        public bool isSupported => true;

        // Sprites, UI and text draw in the transparent queue, everything else in the geometry queue.
        public int renderQueue =>
            name.StartsWith("Sprites/") || name.StartsWith("UI/") || name.StartsWith("GUI/") ? 3000 : 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            byName[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            // IDs count up from 1 in the order names are first asked for, unlike Unity's, so the
            // number for a name depends on call order and can differ between runs.
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    // The property values of a material or block, keyed by Shader.PropertyToID. Colours and vectors share one
    // store, ints are kept as floats, as the engine does.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        internal bool IsEmpty => floats.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        internal bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);

        internal void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }

        internal void CopyFrom(PropertySheet other)
        {
            Clear();
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
        }

        internal Color GetColor(int id) => vectors.TryGetValue(id, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        internal void SetColor(int id, Color c) => vectors[id] = new Vector4(c.r, c.g, c.b, c.a);
        internal float GetFloat(int id) => floats.TryGetValue(id, out var f) ? f : 0f;
        internal Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : default;
        internal Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

        internal readonly PropertySheet sheet = new PropertySheet();
        readonly Dictionary<int, Vector4> scaleOffset = new Dictionary<int, Vector4>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        Shader shaderValue;
        int queue = -1;

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader), "Material: the shader is null");
            shaderValue = shader;
            sheet.SetColor(ColorId, new Color(1f, 1f, 1f, 1f));
        }

        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source), "Material: the source material is null");
            name = source.name;
            shaderValue = source.shaderValue;
            sheet.CopyFrom(source.sheet);
            foreach (var p in source.scaleOffset) scaleOffset[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var p in source.tags) tags[p.Key] = p.Value;
            queue = source.queue;
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get => queue >= 0 ? queue : shaderValue ? shaderValue.renderQueue : 2000;
            set => queue = value;
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexId); set => SetTextureScale(MainTexId, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexId); set => SetTextureOffset(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True only for a property set on this material, unlike Unity, where it is true for any
        /// property the shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(int nameID) => sheet.Has(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => sheet.SetColor(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => sheet.GetColor(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => sheet.vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => sheet.GetVector(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float reads 0 here, where Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(int nameID) => sheet.GetFloat(nameID);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => sheet.textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => sheet.GetTexture(nameID);

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value)
        {
            var st = ScaleOffset(nameID);
            scaleOffset[nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { var st = ScaleOffset(nameID); return new Vector2(st.x, st.y); }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            var st = ScaleOffset(nameID);
            scaleOffset[nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { var st = ScaleOffset(nameID); return new Vector2(st.z, st.w); }

        Vector4 ScaleOffset(int id) => scaleOffset.TryGetValue(id, out var st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) tags.Remove(tag);
            else tags[tag] = val;
        }

        /// <summary>
        /// searchFallbacks is ignored and only override tags are found, whereas Unity also reads
        /// the tags of the shader's subshaders and, when asked, of its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
            tags.TryGetValue(tag, out var v) ? v : defaultValue;

        // Nothing is drawn, so every pass is ready.
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new PropertySheet();

        public bool isEmpty => sheet.IsEmpty;
        public void Clear() => sheet.Clear();

        public void SetColor(string name, Color value) => sheet.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => sheet.SetColor(nameID, value);
        public Color GetColor(string name) => sheet.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => sheet.GetColor(nameID);

        public void SetFloat(string name, float value) => sheet.floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => sheet.floats[nameID] = value;
        public float GetFloat(string name) => sheet.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => sheet.GetFloat(nameID);
    }
}
