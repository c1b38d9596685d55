// Stand-in for Path of Valheiman's Tunables: named numbers that tweak its pieces.
using System.Collections.Generic;

namespace PassiveTree
{
    public static class Tunables
    {
        public static readonly Dictionary<string, float> Values = new Dictionary<string, float>();

        // 0 for a name that is not set.
        public static float Of(string name)
        {
            float v;
            return name != null && Values.TryGetValue(name, out v) ? v : 0f;
        }
    }
}
