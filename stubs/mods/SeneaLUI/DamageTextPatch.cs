// Stand-in for SeneaL UI's damage-number styling, a postfix on the game's DamageText.AddInworldText.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SeneaLUI.Patches
{
    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    public static class DamageTextPatch
    {
        private static readonly FieldInfo WorldTexts = AccessTools.Field(typeof(DamageText), "m_worldTexts");

        // Every world text this postfix styled, in order; styling one twice shows here twice.
        public static readonly List<object> Styled = new List<object>();

        // The text just added is the last one in the list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(DamageText __instance)
        {
            IList texts = WorldTexts.GetValue(__instance) as IList;
            if (texts != null && texts.Count > 0)
            {
                Styled.Add(texts[texts.Count - 1]);
            }
        }
    }
}
