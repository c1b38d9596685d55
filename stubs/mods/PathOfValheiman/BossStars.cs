// Stand-in for Path of Valheiman's BossStars: rolls a boss's stars under the star limit and gives them with their modifiers.
using System;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class BossStars
    {
        // Max stars, Boss star chance, Boss two-star chance, Chance of each star above two, Boss modifiers per star.
        public static int MaxStars = 3;
        public static float StarChance = 0.5f;
        public static float TwoStarChance = 0.3f;
        public static float AboveTwoChance = 0.2f;
        public static int ModsPerStar = 1;
        public static System.Random Dice = new System.Random();

        public static int Cap
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return MaxStars; }
        }

        // A boss appears: its stars are rolled and given.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Roll(Character c)
        {
            if (c == null || !c.IsBoss()) return 0;
            int n = Stars();
            return n > 0 ? Give(c, n) : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Stars()
        {
            if (Cap < 1 || Dice.NextDouble() >= StarChance) return 0;
            if (Cap < 2 || Dice.NextDouble() >= TwoStarChance) return 1;
            return Further(2);
        }

        // Adds a star for each roll in a row under the chance above two, up to the limit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Further(int n)
        {
            while (n < Cap && Dice.NextDouble() < AboveTwoChance)
                n++;
            return Math.Min(n, Cap);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Give(Character c, int n)
        {
            n = Math.Max(0, Math.Min(n, Cap));
            CreatureStars.Set(c, n);
            RarityMods.Fill(c, n * ModsPerStar);
            return n;
        }
    }
}
