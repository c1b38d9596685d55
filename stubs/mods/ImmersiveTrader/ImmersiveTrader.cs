// Stand-in for ImmersiveTrader's plug-in class; its armour sets are in ImmersiveTrader.Armor.
using BepInEx;

namespace ImmersiveTrader
{
    [BepInPlugin("p0kahontazz.immersivetrader", "ImmersiveTrader", "1.0.0")]
    public class ImmersiveTraderPlugin : BaseUnityPlugin
    {
    }
}
