// Stand-in for Path of Valheiman's plug-in class: it joins the game through its own Harmony patches.
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PathOfValheiman : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("treextr.pathofvalheiman").PatchAll(typeof(PathOfValheiman).Assembly);
        }
    }
}
