// Stand-in for Runeheim UI's plug-in class.
using BepInEx;

namespace RuneheimUI
{
    [BepInPlugin("modmaker.runeheimui", "Runeheim UI", "1.0.0")]
    public class RuneheimUIPlugin : BaseUnityPlugin
    {
    }
}
