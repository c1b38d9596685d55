// Stand-in for Path of Valheiman's RarityMods: the modifiers a creature wears, a 64-bit mask per creature.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace PassiveTree
{
    public static class RarityMods
    {
        [Flags]
        public enum Mod : long
        {
            None = 0,
            Swift = 1L << 0,
            Hardy = 1L << 1,
            Burning = 1L << 2,
            Freezing = 1L << 3,
            Shocking = 1L << 4,
            Venomous = 1L << 5,
            Vampiric = 1L << 6,
            Regenerating = 1L << 33,
            Armored = 1L << 40,
            Warded = 1L << 62,
        }

        // Modifier display: names in the hover name, or icons only; a setting of the mod.
        public static ConfigEntry<bool> NamesInHover;

        private static readonly Dictionary<Character, Mod> Worn = new Dictionary<Character, Mod>();

        // Puts want different modifiers on the creature, picked by its seed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Mod Fill(Character c, int want)
        {
            ZDO zdo = Zdo(c);
            int seed = zdo == null ? 0 : zdo.GetInt(RarityRoll.SeedKey, 0);
            var pool = new List<Mod>(Each((Mod)(-1L)));
            Mod mask = Mod.None;
            for (int i = 0; i < want && pool.Count > 0; i++)
            {
                int pick = Math.Min(pool.Count - 1, (int)(RarityRoll.Luck(seed, 200 + i) * pool.Count));
                mask |= pool[pick];
                pool.RemoveAt(pick);
            }
            Worn[c] = mask;
            return mask;
        }

        public static Mod On(Character c)
        {
            Mod mask;
            return c != null && Worn.TryGetValue(c, out mask) ? mask : Mod.None;
        }

        // The declared modifiers in the mask, one bit each.
        public static IEnumerable<Mod> Each(Mod mask)
        {
            foreach (Mod m in (Mod[])Enum.GetValues(typeof(Mod)))
            {
                if (m != Mod.None && (mask & m) == m)
                    yield return m;
            }
        }

        public static int Count(Mod mask)
        {
            return new List<Mod>(Each(mask)).Count;
        }

        public static string Names(Mod mask)
        {
            return string.Join(", ", new List<Mod>(Each(mask)).ConvertAll(m => m.ToString()).ToArray());
        }

        public static string Rename(string name, Mod mask)
        {
            if (!NamesInHover.Value || mask == Mod.None) return name;
            return Names(mask).Replace(",", "") + " " + name;
        }

        public static string Icon(Mod mod)
        {
            return mod.ToString().ToLowerInvariant();
        }

        internal static ZDO Zdo(Character c)
        {
            ZNetView view = c == null ? null : c.GetComponent<ZNetView>();
            return view == null ? null : view.GetZDO();
        }
    }
}
