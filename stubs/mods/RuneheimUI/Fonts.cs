// Stand-in for Runeheim UI's own fonts (named rhui_...), used while the game language is English.
using TMPro;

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
            heading = ModFont.Load("rhui_Cinzel SDF");
            body = ModFont.Load("rhui_EBGaramond SDF");
            bold = ModFont.Load("rhui_EBGaramond Bold SDF");
        }
    }
}
