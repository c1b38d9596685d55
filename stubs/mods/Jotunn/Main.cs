// Stand-in for Jotunn's plug-in class: its managers join the game through its own Harmony patches.
using BepInEx;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.jotunn.jotunn").PatchAll(typeof(Main).Assembly);
        }
    }
}
