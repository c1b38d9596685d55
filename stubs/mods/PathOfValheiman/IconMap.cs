// Stand-in for Path of Valheiman's IconMap: icon name to tile of its icon atlas.
using System.Collections.Generic;

namespace PassiveTree
{
    public static class IconMap
    {
        public static readonly Dictionary<string, int> ByGroup = new Dictionary<string, int>();

        static IconMap()
        {
            // The modifier icons sit on the atlas in modifier order.
            foreach (RarityMods.Mod m in RarityMods.Each((RarityMods.Mod)(-1L)))
                ByGroup[RarityMods.Icon(m)] = ByGroup.Count;
        }
    }
}
