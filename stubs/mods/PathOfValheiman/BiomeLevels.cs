// Stand-in for Path of Valheiman's BiomeLevels: the level band each biome of its ladder starts at.
using System;

namespace PassiveTree
{
    public static class BiomeLevels
    {
        public static readonly Heightmap.Biome[] Ladder =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        // Level where each ladder biome's band starts, in ladder order.
        public static readonly int[] Start = { 1, 10, 20, 30, 40, 50, 60, 70 };

        public static Heightmap.Biome BiomeAt(int level)
        {
            if (level <= 0) return Heightmap.Biome.None;
            for (int i = Ladder.Length - 1; i > 0; i--)
                if (level >= Start[i]) return Ladder[i];
            return Ladder[0];
        }

        // 0 for a biome off the ladder.
        public static int Of(Heightmap.Biome biome)
        {
            int i = Array.IndexOf(Ladder, biome);
            return i < 0 ? 0 : Start[i];
        }
    }
}
