/*
 * Lets HP Barheim's compatibility class work with a creature modifier enum whose underlying type
 * is wider than int. Apply finds both mods' types and members by reflection and patches Bind,
 * ReadMask, Sprites and, if present, ParseList, but only when the enum is not int-based and every
 * required member exists. HP Barheim's methods pass masks as int, so each distinct 64-bit mask is
 * interned into a small int id, and Sprites turns that id back into the mask to build icons. Built
 * sprite arrays are cached per icon set and id. An error during reflection calls goes through
 * Fail, which switches the module off and marks the compatibility class not ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Path of Valheiman's creature modifier mask is wider than the 32 bits HP Barheim expects.
    // This module teaches HP Barheim to read the 64 bit mask and to draw Path of Valheiman's
    // own creature modifier icons.
    internal static class BarheimPovIcons
    {
        private static ManualLogSource _log;
        private static MethodInfo _on;       // RarityMods.On(Character)
        private static MethodInfo _each;     // RarityMods.Each(E)
        private static MethodInfo _icon;     // RarityMods.Icon(E)
        private static MethodInfo _tile;     // UiKit.Tile(index)
        private static MethodInfo _getPov;   // ModifierIconSprite.GetPov(name)
        private static MethodInfo _maybe;    // IconRegistry.Maybe(iconName)
        private static MethodInfo _iconSet;  // PathOfValheimanModifiers.IconSet
        private static FieldInfo _byGroupField;
        private static FieldInfo _tried;
        private static FieldInfo _ready;
        private static Type _modType;
        /// <summary>
        /// _told limits the first-icons log line to one message. Once Fail sets _failed, it is
        /// never cleared, and ReadMask and Sprites then return empty results.
        /// </summary>
        private static bool _told;
        private static bool _failed;
        /// <summary>
        /// Ids maps each 64-bit mask to its id, and Masks maps an id back to its mask. Entries are
        /// only ever added, never removed.
        /// </summary>
        private static readonly Dictionary<long, int> Ids = new Dictionary<long, int>();
        /// <summary>
        /// Slot 0 holds mask 0, so id 0 means "no modifiers" and real masks start at id 1.
        /// </summary>
        private static readonly List<long> Masks = new List<long> { 0 };
        /// <summary>
        /// Index 0 caches sprites for icon set 0, where HP Barheim's own sprites are tried first.
        /// Index 1 caches sprites for any other icon set.
        /// </summary>
        private static readonly Dictionary<int, Sprite[]>[] Cache = { new Dictionary<int, Sprite[]>(), new Dictionary<int, Sprite[]>() };

        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            var compat = AccessTools.TypeByName("HPBarheim.Compat.PathOfValheimanModifiers");
            var rarityMods = AccessTools.TypeByName("PassiveTree.RarityMods");
            var iconMap = AccessTools.TypeByName("PassiveTree.IconMap");
            var uiKit = AccessTools.TypeByName("PassiveTree.UI.UiKit");
            // If either type is missing, Apply returns without logging and without setting _log.
            if (compat == null || rarityMods == null) return;
            _log = log;
            _on = AccessTools.Method(rarityMods, "On", new[] { typeof(Character) });
            _modType = _on == null ? null : _on.ReturnType;
            if (_modType == null || !_modType.IsEnum)
            {
                log.LogWarning("Path of Valheiman's creature modifiers were not found; HP Barheim's modifier icons stay as they are.");
                return;
            }
            // An int-based enum already fits HP Barheim's int mask, so nothing is patched.
            if (Enum.GetUnderlyingType(_modType) == typeof(int))
            {
                log.LogInfo("Path of Valheiman's creature modifiers fit HP Barheim again; its own modifier icons are used.");
                return;
            }
            _each = AccessTools.Method(rarityMods, "Each", new[] { _modType });
            _icon = AccessTools.Method(rarityMods, "Icon", new[] { _modType });
            _tile = uiKit == null ? null : AccessTools.Method(uiKit, "Tile", new[] { typeof(int) });
            _byGroupField = iconMap == null ? null : AccessTools.Field(iconMap, "ByGroup");
            _getPov = AccessTools.Method("HPBarheim.Hud.ModifierIconSprite:GetPov", new[] { typeof(string) });
            _maybe = AccessTools.Method("PassiveTree.UI.IconRegistry:Maybe", new[] { typeof(string) });
            _iconSet = AccessTools.PropertyGetter(compat, "IconSet");
            _tried = AccessTools.Field(compat, "_tried");
            _ready = AccessTools.Field(compat, "_ready");
            var tryBind = AccessTools.Method(compat, "Bind");
            var readMask = AccessTools.Method(compat, "ReadMask", new[] { typeof(Character) });
            var sprites = AccessTools.Method(compat, "Sprites");
            var parse = AccessTools.Method(compat, "ParseList");
            // parse is not part of this check. ParseList is patched only when the method is found.
            if (_each == null || _icon == null || _tile == null || _byGroupField == null
                || _iconSet == null || _tried == null || _ready == null
                || tryBind == null || readMask == null || sprites == null)
            {
                log.LogWarning("HP Barheim's or Path of Valheiman's modifier parts were not found; HP Barheim's modifier icons stay off.");
                return;
            }
            // Each handler is a prefix that returns false, so Harmony skips the original method.
            harmony.Patch(tryBind, new HarmonyMethod(AccessTools.Method(typeof(BarheimPovIcons), nameof(Bind))));
            harmony.Patch(readMask, new HarmonyMethod(AccessTools.Method(typeof(BarheimPovIcons), nameof(ReadMask))));
            harmony.Patch(sprites, new HarmonyMethod(AccessTools.Method(typeof(BarheimPovIcons), nameof(Sprites))));
            if (parse != null)
                harmony.Patch(parse, new HarmonyMethod(AccessTools.Method(typeof(BarheimPovIcons), nameof(ParseList))));
            log.LogInfo("HP Barheim reads Path of Valheiman's " + Enum.GetNames(_modType).Length
                + " creature modifiers (64 bit) and draws their icons.");
        }

        private static int Intern(long mask)
        {
            // Example: the first nonzero mask gets id 1 and the next distinct mask gets id 2.
            // Asking for the first mask again returns 1.
            if (mask == 0) return 0;
            int id;
            if (!Ids.TryGetValue(mask, out id))
            {
                id = Masks.Count;
                Masks.Add(mask);
                Ids[mask] = id;
            }
            return id;
        }

        // Marks HP Barheim's compatibility binding as tried; it stays ready unless this module has failed.
        private static bool Bind()
        {
            _tried.SetValue(null, true);
            // Ready stays true only while no fault has occurred.
            _ready.SetValue(null, !_failed);
            return false;
        }

        private static bool ReadMask(Character c, ref int __result)
        {
            __result = 0;
            if (c == null || _failed) return false;
            try
            {
                // __result is the interned id, not the raw bits. Sprites later looks the bits up
                // through Masks when HP Barheim passes this id back. If the call throws, __result
                // stays 0.
                __result = Intern(Convert.ToInt64(_on.Invoke(null, new object[] { c })));
            }
            catch (Exception e)
            {
                Fail(e);
            }
            return false;
        }

        private static bool ParseList(string list, ref int mask, ref int __result)
        {
            mask = 0;
            __result = 0;
            // Names may be separated by commas, semicolons or spaces and are matched
            // case-insensitively. Unknown names throw inside Enum.Parse and are skipped.
            if (string.IsNullOrEmpty(list)) return false;
            long bits = 0;
            var parts = list.Split(new[] { ',', ';', ' ' });
            foreach (var raw in parts)
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;
                try
                {
                    var bit = Convert.ToInt64(Enum.Parse(_modType, name, true));
                    // A value counts only if it is a single bit that is not already set. Zero
                    // values, combined values and repeats therefore add nothing: "Fast, fast"
                    // yields a count of 1.
                    if (bit != 0 && (bit & (bit - 1)) == 0 && (bits & bit) == 0)
                    {
                        bits |= bit;
                        __result++;
                    }
                }
                catch (Exception)
                {
                }
            }
            // mask receives the id of the collected bits, and __result the number of distinct
            // bits.
            mask = Intern(bits);
            return false;
        }

        private static bool Sprites(int mask, Sprite[] buf, ref int total, ref int __result)
        {
            total = 0;
            __result = 0;
            // Only ids from 1 to Masks.Count - 1 are valid, so id 0 and ids that were never
            // interned return zero.
            if (mask <= 0 || mask >= Masks.Count || buf == null || _failed) return false;
            int set = 0;
            try
            {
                // If reading IconSet throws, the first icon set (index 0) is used.
                set = (int)_iconSet.Invoke(null, null) == 0 ? 0 : 1;
            }
            catch (Exception)
            {
            }
            Sprite[] sprites;
            // A cached array is rebuilt if any of its sprites has been destroyed.
            if (!Cache[set].TryGetValue(mask, out sprites) || Destroyed(sprites))
            {
                sprites = Build(Masks[mask], set == 0);
                // Empty results are not cached, so a later call tries to resolve them again.
                if (sprites.Length > 0) Cache[set][mask] = sprites;
            }
            // total reports all available sprites, while __result reports how many fit into buf.
            // For example, 5 sprites and a buffer of 3 give total 5 and a result of 3.
            total = sprites.Length;
            int n = Math.Min(sprites.Length, buf.Length);
            for (int i = 0; i < n; i++) buf[i] = sprites[i];
            __result = n;
            return false;
        }

        // Unity may have destroyed icon sprites while the scenes changed.
        private static bool Destroyed(Sprite[] list)
        {
            // Unity's overloaded == treats a destroyed Sprite as null.
            foreach (var s in list)
                if (s == null) return true;
            return false;
        }

        // Modifier icons in bit order, up to 32. HP Barheim's own modifier sprite first, then the
        // icon registry by name, the icon map tile last; only what really resolves.
        private static Sprite[] Build(long mask, bool own)
        {
            var list = new List<Sprite>();
            try
            {
                var byGroup = _byGroupField.GetValue(null) as Dictionary<string, int>;
                // Each enumerates the single modifiers set in the mask; their icons are gathered
                // in the order it returns them.
                var each = _each.Invoke(null, new object[] { Enum.ToObject(_modType, mask) }) as IEnumerable;
                if (each == null) return list.ToArray();
                foreach (var bit in each)
                {
                    if (list.Count >= 32) break;
                    Sprite s = null;
                    if (own && _getPov != null)
                        s = _getPov.Invoke(null, new object[] { bit.ToString() }) as Sprite;
                    // The icon name is fetched only when no own sprite was found, and it feeds
                    // both fallbacks below.
                    var name = s == null ? _icon.Invoke(null, new object[] { bit }) as string : null;
                    if (s == null && _maybe != null && !string.IsNullOrEmpty(name))
                        s = _maybe.Invoke(null, new object[] { name }) as Sprite;
                    if (s == null && byGroup != null && !string.IsNullOrEmpty(name))
                    {
                        int slot;
                        if (byGroup.TryGetValue(name, out slot))
                            s = _tile.Invoke(null, new object[] { slot }) as Sprite;
                    }
                    // Modifiers whose icon does not resolve are dropped, so later icons move up
                    // into their positions.
                    if (s != null) list.Add(s);
                }
                if (!_told && list.Count > 0)
                {
                    _told = true;
                    _log.LogInfo("HP Barheim draws Path of Valheiman modifier icons (first: "
                        + Enum.ToObject(_modType, mask) + ").");
                }
            }
            catch (Exception e)
            {
                // After an error, the icons collected so far are still returned.
                Fail(e);
            }
            return list.ToArray();
        }

        // After a fault, HP Barheim's compatibility class is marked as not ready.
        private static void Fail(Exception e)
        {
            // Only the first error is logged and acted on.
            if (_failed) return;
            _failed = true;
            _ready.SetValue(null, false);
            _log.LogWarning("HP Barheim's Path of Valheiman modifier icons are switched off after an error: "
                + (e.InnerException ?? e).Message);
        }
    }
}
