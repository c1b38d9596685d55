// Stand-in for Runeheim UI's own fonts (named rhui_...), used while the game language is English.
using TMPro;
using UnityEngine;

namespace RuneheimUI
{
    public static class Fonts
    {
        public static TMP_FontAsset heading;
        public static TMP_FontAsset body;
        public static TMP_FontAsset bold;

        // The plug-in loads its fonts when it starts.
        internal static void Load()
        {
            heading = Make("rhui_Cinzel SDF");
            body = Make("rhui_EBGaramond SDF");
            bold = Make("rhui_EBGaramond Bold SDF");
        }

        // A font asset with its atlas and the material that draws it.
        private static TMP_FontAsset Make(string name)
        {
            TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            Texture2D atlas = new Texture2D(512, 512);
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            font.material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            return font;
        }
    }
}
