// Stand-in for Path of Valheiman's RarityRoll: how many modifiers a creature gets, rolled from the seed on its ZDO.
using System;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class RarityRoll
    {
        public const string SeedKey = "pt.crar.seed";
        public const string HeirKey = "pt.crar.heirmods";
        // Modifier chance per star, and most modifiers per star.
        public static float ChancePerStar = 0.5f;
        public static int ModsPerStar = 1;
        public static System.Random Dice = new System.Random();

        // Rolls the creature's modifiers and puts them on it; returns the count asked for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Sync(Character c)
        {
            ZDO zdo = RarityMods.Zdo(c);
            if (zdo == null) return 0;
            int seed = zdo.GetInt(SeedKey, 0);
            if (seed == 0)
            {
                // First sync: modifiers the creature already wears are kept as inherited ones.
                seed = Dice.Next(1, int.MaxValue);
                zdo.Set(SeedKey, seed);
                zdo.Set(HeirKey, RarityMods.Count(RarityMods.On(c)));
            }
            int stars = Math.Max(0, CreatureStars.Of(c));
            int want = 0;
            for (int i = 0; i < stars; i++)
            {
                if (Luck(seed, 100 + i) < ChancePerStar)
                    want++;
            }
            want = Math.Min(want + zdo.GetInt(HeirKey, 0), ModsFor(stars));
            RarityMods.Fill(c, want);
            return want;
        }

        public static int ModsFor(int stars)
        {
            return stars * ModsPerStar;
        }

        // The same seed and key always give the same number in [0, 1).
        public static float Luck(int seed, int key)
        {
            uint h = unchecked((uint)seed * 2654435761u ^ (uint)key * 40503u);
            h ^= h >> 13;
            h = unchecked(h * 0x5bd1e995u);
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }
}
