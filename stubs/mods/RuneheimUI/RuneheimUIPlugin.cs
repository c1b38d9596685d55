// Stand-in for Runeheim UI's plug-in class: it loads its own fonts when it starts.
using BepInEx;

namespace RuneheimUI
{
    [BepInPlugin("modmaker.runeheimui", "Runeheim UI", "1.0.0")]
    public class RuneheimUIPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Fonts.Load();
        }
    }
}
