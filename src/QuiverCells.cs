/*
 * Hides one of PassiveTree's HUD cell groups, the quiver and arrow cells, after HudCells.Place
 * lays them out on the Hud. Apply binds the setting and takes the group index from HudCells.Arrows
 * when that static int exists. It then patches Place with a postfix that deactivates that entry of
 * the static groups array.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PathOfDranezaFixes
{
    internal static class QuiverCells
    {
        private static ConfigEntry<bool> _hide;
        private static FieldInfo _groups;
        /// <summary>
        /// Group index used when HudCells.Arrows is missing or not a static int.
        /// </summary>
        private static int _arrows = 2;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _hide = config.Bind("Path of Valheiman", "Hide quiver cells on the HUD", true,
                "Hides Path of Valheiman's quiver and arrow cells at the bottom of the screen. The quiver slot in the inventory stays. Applies at once.");
            var cells = AccessTools.TypeByName("PassiveTree.Gear.HudCells");
            var place = cells != null ? AccessTools.Method(cells, "Place", new[] { typeof(Hud) }) : null;
            _groups = cells != null ? AccessTools.Field(cells, "groups") : null;
            var arrows = cells != null ? AccessTools.Field(cells, "Arrows") : null;
            if (arrows != null && arrows.IsStatic && arrows.FieldType == typeof(int))
                _arrows = (int)arrows.GetValue(null);
            // The index lookup is optional, but without Place or groups there is nothing to patch.
            if (place == null || _groups == null)
            {
                log.LogWarning("Path of Valheiman HUD cells not found; [Path of Valheiman] Hide quiver cells on the HUD is off.");
                return;
            }
            harmony.Patch(place, postfix: new HarmonyMethod(typeof(QuiverCells).GetMethod("PlacePostfix",
                BindingFlags.Static | BindingFlags.NonPublic)));
            log.LogInfo("Path of Valheiman quiver cells follow [Path of Valheiman] Hide quiver cells on the HUD (group " + _arrows + ").");
        }

        private static void PlacePostfix()
        {
            // Runs after each Place call; with the setting off it returns at once.
            if (_hide == null || !_hide.Value)
                return;
            try
            {
                var groups = _groups.GetValue(null) as RectTransform[];
                // The index is checked against the array, so a shorter layout leaves every cell
                // alone.
                if (groups != null && _arrows >= 0 && _arrows < groups.Length && groups[_arrows] != null)
                {
                    GameObject go = groups[_arrows].gameObject;
                    if (go.activeSelf)
                        go.SetActive(false);
                }
            }
            catch (Exception)
            {
                // a changed layout; the cells stay
            }
        }
    }
}
