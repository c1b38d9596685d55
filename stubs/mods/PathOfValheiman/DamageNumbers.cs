// Stand-in for Path of Valheiman's DamageNumbers: restyles each new damage text of the game in its own colour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class DamageNumbers
    {
        public static string Colour = "#FFB347";

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        public static class Paint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(DamageText __instance, List<DamageText.WorldTextInstance> ___m_worldTexts)
            {
                if (___m_worldTexts == null || ___m_worldTexts.Count == 0) return;
                DamageText.WorldTextInstance last = ___m_worldTexts[___m_worldTexts.Count - 1];
                last.m_text = "<color=" + Colour + ">" + last.m_text + "</color>";
            }
        }
    }
}
