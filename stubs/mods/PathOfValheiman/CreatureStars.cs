// Stand-in for Path of Valheiman's CreatureStars: the stars each creature has, given when it spawns.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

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

        // A creature that spawns gets stars from its level, then its modifiers; a boss gets its boss stars, and
        // modifiers only with them. Its spawner sets the level after it wakes, so this waits a frame.
        [HarmonyPatch(typeof(Character), "Awake")]
        public static class Character_Awake_Stars
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Character __instance)
            {
                if (!__instance.IsPlayer()) __instance.StartCoroutine(Spawned(__instance));
            }

            private static IEnumerator Spawned(Character c)
            {
                yield return null;
                Set(c, c.GetLevel() - 1);
                if (c.IsBoss()) BossStars.Roll(c);
                else RarityRoll.Sync(c);
            }
        }
    }
}
