// Stand-in for Path of Valheiman's CombatText: floating words such as Evade and Glancing over a character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class CombatText
    {
        // The words shown so far, in order.
        public static readonly List<string> Shown = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(Character target, string word)
        {
            Shown.Add(word);
        }
    }
}
