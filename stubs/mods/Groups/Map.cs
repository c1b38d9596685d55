// Stand-in for Groups' Map: colours the names over group members' health bars.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Groups
{
    public static class Map
    {
        // The colour of each character's name on its health bar.
        public static readonly Dictionary<Character, Color> NameColors = new Dictionary<Character, Color>();

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        public static class ColorNames
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Character c, Dictionary<Character, EnemyHud.HudData> ___m_huds)
            {
                if (!(c is Player player))
                    return;
                EnemyHud.HudData hud = ___m_huds[c];
                NameColors[hud.m_character] = GroupsPlugin.Members.Contains(player.GetPlayerName()) ? GroupsPlugin.FriendlyNameColor.Value : Color.white;
            }
        }
    }
}
