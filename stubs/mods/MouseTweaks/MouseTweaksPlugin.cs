// Stand-in for MouseTweaks' plug-in class: joins the inventory grids through its own Harmony patches.
using BepInEx;
using HarmonyLib;

namespace MouseTweaks
{
    [BepInPlugin("Azumatt.MouseTweaks", "MouseTweaks", "1.0.0")]
    public class MouseTweaksPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Azumatt.MouseTweaks").PatchAll(typeof(MouseTweaksPlugin).Assembly);
        }
    }
}
