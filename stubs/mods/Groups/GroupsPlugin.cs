// Stand-in for Groups' plug-in class: the local player's group, whose members' names it colours.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Groups
{
    [BepInPlugin("org.bepinex.plugins.groups", "Groups", "1.0.0")]
    public class GroupsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<Color> FriendlyNameColor;

        // Names of the players in the local player's group.
        public static readonly HashSet<string> Members = new HashSet<string>();

        private void Awake()
        {
            FriendlyNameColor = Config.Bind("2 - Display", "Name color for group members", new Color(0f, 1f, 0f, 1f), "Colour of group members' names.");
            new Harmony("org.bepinex.plugins.groups").PatchAll(typeof(GroupsPlugin).Assembly);
        }
    }
}
