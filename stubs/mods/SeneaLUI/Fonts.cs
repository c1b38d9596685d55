// Stand-in for SeneaL UI's theme fonts: the six font assets its texts are drawn in.
using TMPro;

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
            Forum = ModFont.Load("SeneaL Forum SDF");
            Regular = ModFont.Load("SeneaL Regular SDF");
            Medium = ModFont.Load("SeneaL Medium SDF");
            SemiBold = ModFont.Load("SeneaL SemiBold SDF");
            Bold = ModFont.Load("SeneaL Bold SDF");
            Italic = ModFont.Load("SeneaL Italic SDF");
            Ready = true;
        }
    }
}
