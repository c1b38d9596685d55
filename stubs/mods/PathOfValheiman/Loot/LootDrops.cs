// Stand-in for Path of Valheiman's Loot.LootDrops: the gear a kill or chest drops, picked from a pool.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class LootDrops
    {
        public class Context
        {
            // "creature", "elite", "boss", "chest", "dungeon-chest", ...
            public string Source;
            public string Biome;
            public int Level;
        }

        public static System.Random Rng = new System.Random();

        // One prefab from the pool, or null for an empty pool.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject GearReward(Context ctx, List<GameObject> pool)
        {
            if (ctx == null || pool == null || pool.Count == 0) return null;
            return pool[Rng.Next(pool.Count)];
        }

        // The items that may drop as gear: every ObjectDB item with a crafting level (the stand-in gates none, so all changes nothing).
        public static List<GameObject> GearCandidates(Player player, bool all)
        {
            var pool = new List<GameObject>();
            if (ObjectDB.instance == null) return pool;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go != null && CraftLevel.OfPrefab(go.name) > 0) pool.Add(go);
            }
            return pool;
        }
    }
}
