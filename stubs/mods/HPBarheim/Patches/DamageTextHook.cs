// Stand-in for HP Barheim's hook on the game's damage texts: it takes numbers for its own pool.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Patches
{
    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    public static class DamageTextHook
    {
        public class Hit
        {
            public Character Target;
            public Vector3 Pos;
            public string TypeName;
            public float Value;
            public bool MySelf;
        }

        // Numbers taken from the game, shown by DamageNumberManager on its next update.
        public static readonly List<Hit> Pending = new List<Hit>();

        // Where AddInworldText keeps each argument, read from its parameter names.
        private static int _iType = Index("type");
        private static int _iPos = Index("pos");
        private static int _iText = Index("text");
        private static int _iMySelf = Index("mySelf");

        private static int Index(string name)
        {
            var parameters = AccessTools.Method(typeof(DamageText), "AddInworldText").GetParameters();
            return Array.FindIndex(parameters, p => p.Name == name);
        }

        // Returning false takes the number from the game: HP Barheim shows it instead.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(object[] __args)
        {
            float value;
            if (!(__args[_iText] is string text) || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            var pos = (Vector3)__args[_iPos];
            bool mySelf = _iMySelf >= 0 && (bool)__args[_iMySelf];
            string typeName = __args[_iType].ToString();
            Character target = mySelf ? Player.m_localPlayer : Nearest(pos);
            if (!ShouldHandle(target, typeName))
                return true;
            Pending.Add(new Hit { Target = target, Pos = pos, TypeName = typeName, Value = value, MySelf = mySelf });
            return false;
        }

        // HP Barheim's own check for numbers, apart from the bars': tamed ones only with ShowForTamed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldHandle(Character target, string typeName)
        {
            return target != null && (HPConfig.ShowForTamed.Value || !target.IsTamed());
        }

        // The character the number stands over: the nearest one within 3 m.
        private static Character Nearest(Vector3 pos)
        {
            Character best = null;
            float bestDistance = 3f;
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                float distance = Vector3.Distance(c.transform.position, pos);
                if (c != Player.m_localPlayer && distance <= bestDistance)
                {
                    best = c;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
