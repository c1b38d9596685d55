// Stand-in for Path of Valheiman's Conveniences: its crafting from Runic Chests after the game took what the bag had.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Conveniences
    {
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        public static class Player_ConsumeResources_Chests
        {
            public class Bill
            {
                // What the recipe asks, by item name.
                public Dictionary<string, int> Need = new Dictionary<string, int>();
                // The bag's count of each item before the game took its part.
                public Dictionary<string, int> Before = new Dictionary<string, int>();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier,
                out Bill __state)
            {
                __state = new Bill();
                if (requirements == null) return;
                var bag = __instance.GetInventory();
                foreach (var req in requirements)
                {
                    if (req == null || req.m_resItem == null) continue;
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    int need;
                    __state.Need.TryGetValue(name, out need);
                    __state.Need[name] = need + req.GetAmount(qualityLevel) * multiplier;
                    __state.Before[name] = bag.CountItems(name);
                }
            }

            // Whatever the bag did not give is taken from the Runic Chests in range, nearest first.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Finalizer(Player __instance, Bill __state)
            {
                if (__instance == null || __state == null) return;
                var bag = __instance.GetInventory();
                foreach (var need in __state.Need)
                {
                    int before;
                    __state.Before.TryGetValue(need.Key, out before);
                    int rest = need.Value - (before - bag.CountItems(need.Key));
                    if (rest > 0) FromChests(__instance.transform.position, need.Key, rest);
                }
            }

            private static void FromChests(Vector3 at, string name, long rest)
            {
                foreach (var store in Nearby.Stores(RuneChest.Store.All, at, RuneChest.Range))
                {
                    if (rest <= 0) break;
                    if (!store.Recovery) rest -= store.Take(store.KeyOf(name), rest);
                }
            }
        }
    }
}
