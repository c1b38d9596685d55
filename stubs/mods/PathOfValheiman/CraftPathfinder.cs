// Stand-in for Path of Valheiman's CraftPathfinder: the Field Portal mastery's portal rule and its no-workbench counter.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class CraftPathfinder
    {
        // Above 0, the requirement check asks for no crafting station.
        public static int noWorkbench;

        public static readonly HashSet<string> Portals = new HashSet<string> { "portal_wood", "portal_stone", "portal" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Portal(Piece piece)
        {
            if (piece == null) return false;
            string name = piece.name;
            int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return Portals.Contains(clone >= 0 ? name.Substring(0, clone).Trim() : name);
        }

        // The recipe check reads the counter: the station is out of the piece while the game checks it.
        [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
        public static class Player_HaveRequirements_NoWorkbench
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Piece piece, out CraftingStation __state)
            {
                __state = null;
                if (noWorkbench <= 0 || piece == null || piece.m_craftingStation == null) return;
                __state = piece.m_craftingStation;
                piece.m_craftingStation = null;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Finalizer(Piece piece, CraftingStation __state)
            {
                if (__state != null) piece.m_craftingStation = __state;
            }
        }
    }
}
