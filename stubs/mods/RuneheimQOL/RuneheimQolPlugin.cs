// Stand-in for Runeheim QOL's plug-in class: binds the settings its logistics read and patches crafting from chests on.
using BepInEx;
using HarmonyLib;

namespace RuneheimQOL
{
    [BepInPlugin("daytreee.runeheimqol", "Runeheim QOL", "1.0.0")]
    public class RuneheimQolPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logistics.Range = Config.Bind("Logistics", "Range", 20f,
                "How far, in metres, chests are used for crafting, building, Pull and Store.");
            Logistics.PullStore = Config.Bind("Logistics", "Pull and Store", true,
                "The Pull and Store buttons of the inventory.");
            new Harmony("daytreee.runeheimqol").PatchAll(typeof(RuneheimQolPlugin).Assembly);
        }
    }
}
