// Stand-in for UnityEngine.Font: a font read from a file path (any existing file loads), with its face metrics when it is a TrueType file.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        internal bool _loaded;
        // From the file's 'head' and 'hhea' tables, in font units; 0 when the file has none.
        internal int _unitsPerEm;
        internal int _ascender;
        internal int _descender;
        internal int _lineGap;

        // A path loads that file; a bare name makes an empty font of that name, as in Unity.
        public Font(string name)
        {
            if (string.IsNullOrEmpty(Path.GetDirectoryName(name)))
            {
                this.name = name;
                return;
            }
            this.name = Path.GetFileNameWithoutExtension(name);
            if (!File.Exists(name)) return;
            ReadMetrics(File.ReadAllBytes(name));
            _loaded = true;
        }

        public Material material { get; set; }

        // A loaded font gets its texture and material once characters are asked of it.
        public void RequestCharactersInTexture(string characters)
        {
            if (!_loaded || material != null) return;
            Material made = new Material(Shader.Find("UI/Default Font"));
            made.name = "Font Material";
            made.SetTexture(Shader.PropertyToID("_MainTex"), new Texture2D(256, 256) { name = "Font Texture" });
            material = made;
        }

        private void ReadMetrics(byte[] data)
        {
            if (data.Length < 12) return;
            int tables = U16(data, 4);
            for (int i = 0; i < tables; i++)
            {
                int record = 12 + 16 * i;
                if (record + 16 > data.Length) return;
                string tag = Encoding.ASCII.GetString(data, record, 4);
                int offset = (int)((uint)U16(data, record + 8) << 16 | (uint)U16(data, record + 10));
                if (tag == "head" && offset + 20 <= data.Length) _unitsPerEm = U16(data, offset + 18);
                if (tag == "hhea" && offset + 10 <= data.Length)
                {
                    _ascender = (short)U16(data, offset + 4);
                    _descender = (short)U16(data, offset + 6);
                    _lineGap = (short)U16(data, offset + 8);
                }
            }
        }

        private static int U16(byte[] data, int at) => data[at] << 8 | data[at + 1];
    }
}
