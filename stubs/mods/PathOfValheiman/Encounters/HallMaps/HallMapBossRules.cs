// Stand-in for Path of Valheiman's HallMapBossRules: stars of the creatures a Hall of Oaths map spawns.
using System;
using System.Runtime.CompilerServices;

namespace PassiveTree.Encounters.HallMaps
{
    public static class HallMapBossRules
    {
        // The map asks for n stars; the star limit holds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Stars(Character c, int n)
        {
            int got = Math.Max(0, Math.Min(n, BossStars.Cap));
            CreatureStars.Set(c, got);
            return got;
        }
    }
}
