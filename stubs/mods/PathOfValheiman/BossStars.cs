// Stand-in for Path of Valheiman's BossStars: rolls a boss's stars under the star limit and gives them with their modifiers.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace PassiveTree
{
    public static class BossStars
    {
        // Max stars and Boss modifiers per star; the chances are settings.
        public static int MaxStars = 3;
        public static ConfigEntry<float> StarChance;
        public static ConfigEntry<float> TwoStarChance;
        public static ConfigEntry<float> AboveTwoChance;
        public static int ModsPerStar = 1;
        public static System.Random Dice = new System.Random();

        internal static void Bind(ConfigFile config)
        {
            StarChance = config.Bind("Bosses", "Boss star chance", 0.5f, "Chance that a boss gets a star.");
            TwoStarChance = config.Bind("Bosses", "Boss two-star chance", 0.3f, "Chance that a boss with a star gets a second.");
            AboveTwoChance = config.Bind("Bosses", "Chance of each star above two", 0.2f, "Chance of each further star, up to Max stars.");
        }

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
            if (Cap < 1 || Dice.NextDouble() >= StarChance.Value) return 0;
            if (Cap < 2 || Dice.NextDouble() >= TwoStarChance.Value) return 1;
            return Further(2);
        }

        // Adds a star for each roll in a row under the chance above two, up to the limit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Further(int n)
        {
            while (n < Cap && Dice.NextDouble() < AboveTwoChance.Value)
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
