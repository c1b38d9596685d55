// Stand-in for Southsil Armor's plug-in class: its items join the game through its ItemManager.
using BepInEx;
using HarmonyLib;

namespace SouthsilArmor
{
    [BepInPlugin("southsil.SouthsilArmor", "Southsil Armor", "1.0.0")]
    public class SouthsilArmorPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("southsil.SouthsilArmor").PatchAll(typeof(SouthsilArmorPlugin).Assembly);
        }
    }
}
