// Stand-in for Path of Valheiman's Loot.CraftLevel: each item's crafting level, from its station and materials.
using System.Collections.Generic;

namespace PassiveTree.Loot
{
    public static class CraftLevel
    {
        public static readonly Dictionary<string, int> Levels = new Dictionary<string, int>();

        // 0 for an item with no crafting level.
        public static int OfPrefab(string prefab)
        {
            int level;
            return prefab != null && Levels.TryGetValue(prefab, out level) ? level : 0;
        }
    }
}
