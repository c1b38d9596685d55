// Stand-in for Warrior's Glory's plug-in class: its items join the game through its ItemManager.
using BepInEx;
using HarmonyLib;

namespace WarriorsGlory
{
    [BepInPlugin("Dreanegade.Warrior_Glory", "Warrior's Glory", "1.0.0")]
    public class WarriorsGloryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Dreanegade.Warrior_Glory").PatchAll(typeof(WarriorsGloryPlugin).Assembly);
        }
    }
}
