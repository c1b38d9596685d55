// Stand-in for Quick Stack Store's plug-in class: binds the area range its modules use and joins the game through its Harmony patches.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store Sort Trash Restock", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> AreaRange;

        private void Awake()
        {
            AreaRange = Config.Bind("General", "Area range", 10f,
                "How far, in metres, quick stack and restock reach chests.");
            new Harmony("goldenrevolver.quick_stack_store").PatchAll(typeof(QuickStackStorePlugin).Assembly);
        }
    }
}
