// Stand-in for Path of Valheiman's plug-in class: binds its settings, loads its fonts, joins the game through its own Harmony patches and ticks its passives.
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PathOfValheiman : BaseUnityPlugin
    {
        private void Awake()
        {
            BossStars.Bind(Config);
            RarityMods.NamesInHover = Config.Bind("Creatures", "Modifier names in hover", true,
                "Creature names start with the names of their modifiers; off shows only their icons.");
            UiKit.Load();
            new Harmony("treextr.pathofvalheiman").PatchAll(typeof(PathOfValheiman).Assembly);
        }

        // The map sharing passive looks for players nearby every frame.
        private void Update()
        {
            Cartography.Tick();
        }
    }
}
