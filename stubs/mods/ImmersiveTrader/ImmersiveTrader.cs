// Stand-in for ImmersiveTrader's plug-in class; its armour sets are in ImmersiveTrader.Armor and join the game through its Harmony patch.
using BepInEx;
using HarmonyLib;

namespace ImmersiveTrader
{
    [BepInPlugin("p0kahontazz.immersivetrader", "ImmersiveTrader", "1.0.0")]
    public class ImmersiveTraderPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("p0kahontazz.immersivetrader").PatchAll(typeof(ImmersiveTraderPlugin).Assembly);
        }
    }
}
