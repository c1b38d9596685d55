// Stand-in for UnityEngine.Shader and Material: named shader property ids and a material's properties and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
            }
            return id;
        }

        // Every shader name is known here; one Shader per name.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it cannot find, which this stub never
            // does.
            if (!_shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                _shaders[name] = shader;
            }
            return shader;
        }
    }

    // A property exists once the material holds a value for it.
    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, float> p in source._floats) _floats[p.Key] = p.Value;
            foreach (KeyValuePair<int, Color> p in source._colors) _colors[p.Key] = p.Value;
            foreach (KeyValuePair<int, Texture> p in source._textures) _textures[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(int nameID) => _floats.ContainsKey(nameID) || _colors.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color v) ? v : new Color(0f, 0f, 0f, 0f);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture v) ? v : null;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }
}
