// Stand-in for SeneaL UI's theme fonts: the six font assets its texts are drawn in.
using TMPro;
using UnityEngine;

namespace SeneaLUI.Theme
{
    public static class Fonts
    {
        public static TMP_FontAsset Forum;
        public static TMP_FontAsset Regular;
        public static TMP_FontAsset Medium;
        public static TMP_FontAsset SemiBold;
        public static TMP_FontAsset Bold;
        public static TMP_FontAsset Italic;

        // Set once the fonts above are loaded.
        public static bool Ready;

        // The plug-in loads its fonts when it starts.
        internal static void Load()
        {
            Forum = Make("SeneaL Forum SDF");
            Regular = Make("SeneaL Regular SDF");
            Medium = Make("SeneaL Medium SDF");
            SemiBold = Make("SeneaL SemiBold SDF");
            Bold = Make("SeneaL Bold SDF");
            Italic = Make("SeneaL Italic SDF");
            Ready = true;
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
