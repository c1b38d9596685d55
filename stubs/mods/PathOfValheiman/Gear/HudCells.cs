// Stand-in for Path of Valheiman's HudCells: its cell groups at the bottom of the HUD (tools, food, arrows, purse).
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear
{
    public static class HudCells
    {
        public static RectTransform[] groups;
        // The quiver and arrow group.
        public static int Arrows = 2;

        // Builds the groups under the HUD (again when they went with an earlier HUD), then shows them all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Place(Hud hud)
        {
            if (groups == null || groups[0] == null)
            {
                groups = new RectTransform[4];
                for (int i = 0; i < groups.Length; i++)
                {
                    var go = new GameObject("pt_cells_" + i, typeof(RectTransform));
                    go.transform.SetParent(hud.transform, false);
                    groups[i] = (RectTransform)go.transform;
                }
            }
            foreach (RectTransform group in groups)
            {
                if (group != null) group.gameObject.SetActive(true);
            }
        }

        // The groups go on the HUD when the game's HUD wakes.
        [HarmonyPatch(typeof(Hud), "Awake")]
        public static class Hud_Awake_Cells
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Hud __instance)
            {
                Place(__instance);
            }
        }
    }
}
