// Stand-in for Path of Valheiman's Loot.CraftLevel: each item's crafting level, from its station and materials.
using System;
using System.Collections.Generic;

namespace PassiveTree.Loot
{
    public static class CraftLevel
    {
        // The biome each crafting station and material is first had in, by prefab name.
        private static readonly Dictionary<string, Heightmap.Biome> Sources = new Dictionary<string, Heightmap.Biome>
        {
            ["piece_workbench"] = Heightmap.Biome.Meadows, ["Wood"] = Heightmap.Biome.Meadows,
            ["forge"] = Heightmap.Biome.BlackForest, ["Bronze"] = Heightmap.Biome.BlackForest,
            ["Iron"] = Heightmap.Biome.Swamp,
            ["Silver"] = Heightmap.Biome.Mountain, ["WolfPelt"] = Heightmap.Biome.Mountain,
            ["BlackMetal"] = Heightmap.Biome.Plains, ["LinenThread"] = Heightmap.Biome.Plains,
            ["BlackCore"] = Heightmap.Biome.Mistlands, ["Eitr"] = Heightmap.Biome.Mistlands,
            ["FlametalNew"] = Heightmap.Biome.AshLands,
        };

        // The level where the band of the highest biome among the station and materials of the item's recipe in
        // ObjectDB starts; 0 for an item with no recipe, or none of known biome.
        public static int OfPrefab(string prefab)
        {
            Recipe recipe = ObjectDB.instance == null ? null
                : ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == prefab);
            if (recipe == null) return 0;
            int level = recipe.m_craftingStation == null ? 0 : LevelOf(recipe.m_craftingStation.name);
            foreach (Piece.Requirement req in recipe.m_resources)
                if (req.m_resItem != null) level = Math.Max(level, LevelOf(req.m_resItem.name));
            return level;
        }

        private static int LevelOf(string source)
        {
            Heightmap.Biome biome;
            return Sources.TryGetValue(source, out biome) ? BiomeLevels.Of(biome) : 0;
        }
    }
}
