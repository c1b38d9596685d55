// Stand-in for Path of Valheiman's RunicCraft.Defs: which prefabs a Runic Anvil stocks.
using System.Collections.Generic;

namespace PassiveTree.RunicCraft
{
    public static class Defs
    {
        public static readonly HashSet<string> Dust = new HashSet<string> { "AzuriteDust" };
        public static readonly HashSet<string> Alloys = new HashSet<string> { "GlyphAlloy" };

        public static bool Stockable(string prefab)
        {
            return prefab != null && (Dust.Contains(prefab) || Alloys.Contains(prefab));
        }
    }
}
