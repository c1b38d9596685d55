// Stand-in for Runeheim QOL's logistics: its range, the Pull and Store switch, counting and crafting from chests.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneheimQOL
{
    public static class Logistics
    {
        public static ConfigEntry<float> Range;
        public static ConfigEntry<bool> PullStore;

        public static bool PullStoreOn
        {
            get { return PullStore.Value; }
        }

        // What the chests in range hold of the named item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CountNearby(string name, Vector3 pos)
        {
            int count = 0;
            foreach (Container c in Chests.Nearby(pos, Range.Value))
            {
                count += c.GetInventory().CountItems(name);
            }
            return count;
        }

        // Crafting and building from chests: the chests in range give what the bag could not.
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        public static class Consume
        {
            // By item name, what the bag will fall short of.
            public static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier,
                out Dictionary<string, int> __state)
            {
                __state = new Dictionary<string, int>();
                foreach (Piece.Requirement req in requirements)
                {
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }
                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    int owed;
                    __state.TryGetValue(name, out owed);
                    __state[name] = owed + req.GetAmount(qualityLevel) * multiplier;
                }
                foreach (string name in new List<string>(__state.Keys))
                {
                    __state[name] = Math.Max(0, __state[name] - __instance.GetInventory().CountItems(name));
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance, Dictionary<string, int> __state)
            {
                foreach (KeyValuePair<string, int> pair in __state)
                {
                    if (pair.Value > 0)
                    {
                        Chests.Take(pair.Key, pair.Value, __instance.transform.position, Range.Value);
                    }
                }
            }
        }
    }
}
