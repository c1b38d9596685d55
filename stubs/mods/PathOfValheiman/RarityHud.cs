// Stand-in for Path of Valheiman's RarityHud: puts a creature's modifiers into its hover name.
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class RarityHud
    {
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        public static class Character_GetHoverName_Rarity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Character __instance, ref string __result)
            {
                RarityMods.Mod mask = RarityMods.On(__instance);
                if (mask != RarityMods.Mod.None)
                    __result = RarityMods.Rename(__result, mask);
            }
        }
    }
}
