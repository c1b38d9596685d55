// Stand-in for Multi User Chest's plug-in class.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "Multi User Chest", "1.0.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
    }
}
