/*
 * A configurable key is added to Hunter Legacy's bow secondary-attack check. A postfix can only
 * turn a false result into true.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Hunter Legacy checks its bows' secondary attack in BSU_Util.SecondaryPressedThisFrame.
    // An extra configurable key is added to that check; the keys it already reads keep working.
    internal static class HunterBowKey
    {
        /// <summary>
        /// The default, KeyCode.None, adds no key.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> _key;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _key = config.Bind("Hunter Legacy", "Bow secondary attack key",
                new KeyboardShortcut(KeyCode.None),
                "An extra key for the secondary attack of Hunter Legacy bows, for example " +
                "Mouse3, Mouse4 or Q. The middle mouse button and the game's Secondary Attack " +
                "key keep working. None: no extra key. Applies at once.");

            // If the type or method is missing, the error is logged and nothing is patched, though
            // the setting stays bound.
            Type util = AccessTools.TypeByName("Hunter_Legacy.BSU_Util");
            var pressed = util == null ? null
                : AccessTools.Method(util, "SecondaryPressedThisFrame");
            if (pressed == null)
            {
                log.LogError("Hunter Legacy's bow secondary attack check was not found. " +
                             "[Hunter Legacy] Bow secondary attack key does nothing.");
                return;
            }
            harmony.Patch(pressed,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HunterBowKey), nameof(Pressed))));
            log.LogInfo("Hunter Legacy bows take [Hunter Legacy] Bow secondary attack key.");
        }

        private static void Pressed(ref bool __result)
        {
            // A result that is already true is never changed.
            if (__result || _key == null) return;
            KeyboardShortcut key = _key.Value;
            // The key counts only on the frame IsDown reports it, and only when Plugin.TakesInput
            // also returns true.
            if (key.MainKey != KeyCode.None && key.IsDown() && Plugin.TakesInput()) __result = true;
        }
    }
}
