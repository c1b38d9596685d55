// Stand-in for Path of Valheiman's CreatureStars: the stars each creature has.
using System.Collections.Generic;

namespace PassiveTree
{
    public static class CreatureStars
    {
        private static readonly Dictionary<Character, int> Stars = new Dictionary<Character, int>();

        public static int Of(Character c)
        {
            int n;
            return c != null && Stars.TryGetValue(c, out n) ? n : 0;
        }

        public static void Set(Character c, int stars)
        {
            Stars[c] = stars;
        }
    }
}
