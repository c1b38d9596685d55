/*
 * Rewrites the modifier count that PassiveTree's RarityMods.Fill is asked for, and can also put
 * modifier names into creature names. Apply finds the PassiveTree types by name, binds the
 * settings and patches the hooks. Prefix and finalizer pairs on RarityRoll.Sync and BossStars.Give
 * record the creature being handled in _syncing and _boss. The prefix on Fill rewrites the
 * requested count only for that creature. The count comes from rolls keyed by the creature's
 * stored seed rather than from a random generator. Reflective calls that throw set a flag, and
 * after that the original behaviour is left alone.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Lets the number of modifiers Path of Valheiman gives a creature follow a minimum, a maximum and a
    /// chance for each modifier in between, instead of its chance per star. While a creature's modifiers
    /// are synced (or a boss's are given), Want sets the count Fill asks for. Off: the count is Path of
    /// Valheiman's. Modifier names can also be written into creature names.
    /// </summary>
    internal static class PovModifierCount
    {
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<int> _min;
        private static ConfigEntry<int> _max;
        private static ConfigEntry<float> _chance;
        private static ConfigEntry<bool> _limit;
        private static ConfigEntry<bool> _bosses;
        private static ConfigEntry<bool> _names;
        private static MethodInfo _modsOn;
        private static MethodInfo _rename;
        private static MethodInfo _modNames;
        /// <summary>
        /// _boss and _syncing are set only between a prefix and its finalizer; Want compares the
        /// creature passed to Fill against them by reference.
        /// </summary>
        private static Character _boss;
        /// <summary>
        /// _toldBoss and _told each allow one info line per session, one for bosses and one for
        /// other creatures.
        /// </summary>
        private static bool _toldBoss;
        /// <summary>
        /// Set after the first exception in Named; from then on HoverName lets the hook run
        /// unchanged and BarheimName stops changing names.
        /// </summary>
        private static bool _nameFailed;
        private static MethodInfo _stars;
        private static MethodInfo _modsFor;
        /// <summary>
        /// Optional: when RarityRoll.Luck is missing, Luck below uses its own hash instead.
        /// </summary>
        private static MethodInfo _luck;
        private static Character _syncing;
        private static bool _told;
        /// <summary>
        /// Set after the first exception in Want, which then leaves every requested count
        /// unchanged.
        /// </summary>
        private static bool _failed;
        private static ManualLogSource _log;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            var rarity = AccessTools.TypeByName("PassiveTree.RarityRoll");
            var mods = AccessTools.TypeByName("PassiveTree.RarityMods");
            var stars = AccessTools.TypeByName("PassiveTree.CreatureStars");
            // Without these three types nothing in this section is bound or patched.
            if (rarity == null || mods == null || stars == null)
                return;
            var sync = AccessTools.Method(rarity, "Sync", new[] { typeof(Character) });
            var fill = AccessTools.Method(mods, "Fill", new[] { typeof(Character), typeof(int) });
            _stars = AccessTools.Method(stars, "Of", new[] { typeof(Character) });
            _modsFor = AccessTools.Method(rarity, "ModsFor", new[] { typeof(int) });
            _luck = AccessTools.Method(rarity, "Luck", new[] { typeof(int), typeof(int) });
            // _luck is not part of this check because Luck has a fallback.
            if (sync == null || fill == null || _stars == null || _modsFor == null)
            {
                log.LogWarning("Path of Valheiman's modifier roll was not found; [Path of Valheiman Creature Modifiers] does nothing.");
                return;
            }
            const string section = "Path of Valheiman Creature Modifiers";
            _on = config.Bind(section, "Own modifier count", false,
                "On: how many modifiers a creature wears follows the settings below instead of Path of Valheiman's Modifier chance per star. Bosses follow it too while Bosses too is on. In multiplayer the creature's owner rolls, so give every player the same values. Creatures already in the world change at their next load.");
            _min = config.Bind(section, "Minimum modifiers", 0,
                new ConfigDescription("Modifiers every creature gets.", new AcceptableValueRange<int>(0, 10)));
            _max = config.Bind(section, "Maximum modifiers", 2,
                new ConfigDescription("Most modifiers one creature can get.", new AcceptableValueRange<int>(0, 10)));
            _chance = config.Bind(section, "Chance of each extra modifier", 0.25f,
                new ConfigDescription("Above the minimum, each modifier up to the maximum is rolled on its own with this chance. 0.25 = one in four.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _limit = config.Bind(section, "Limit to stars", true,
                "On: a creature gets no more modifiers than its stars times Path of Valheiman's Modifiers per star, so a creature without stars gets none, like Star Level System's LimitCreatureModifiersToCreatureStarLevel. The minimum is limited too.");
            _bosses = config.Bind(section, "Bosses too", true,
                "On: bosses get their modifier count from the settings above as well. Path of Valheiman only gives a boss modifiers when it gives it stars (Boss stars), so a boss without stars still gets none. With Limit to stars a boss gets no more than its stars times Boss modifiers per star (at least one per star). Boss max modifiers in [Path of Valheiman Bosses] caps it in every case.");
            _names = config.Bind<bool>(section, "Modifier names in creature names", false,
                "On: a creature's modifiers are written in its name (Swift Armored Greyling), on HP Barheim's enemy and boss bars too, whatever Path of Valheiman's Modifier display says. Off: names stay the creature's own name; the modifiers show only as icons. Applies at once.");
            // The boss is known while Give runs.
            var give = AccessTools.Method(AccessTools.TypeByName("PassiveTree.BossStars"), "Give",
                new[] { typeof(Character), typeof(int) });
            // A finalizer, unlike a postfix, also runs when Give throws, so _boss is cleared even
            // then.
            if (give != null)
                harmony.Patch(give, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "BossEnter")),
                    postfix: null, finalizer: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "BossLeave")));
            else
                log.LogWarning("Path of Valheiman's BossStars.Give was not found; bosses keep Path of Valheiman's modifier count.");
            // The naming patches can fail on their own; the count patches below are applied either
            // way.
            PatchNames(harmony, mods, log);
            // With a prefix and a finalizer, _syncing names the creature only for the length of
            // the Sync call, including when Sync throws.
            harmony.Patch(sync, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "Enter")),
                postfix: null, finalizer: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "Leave")));
            // Want runs before Fill and can change the count Fill asks for through its ref
            // parameter.
            harmony.Patch(fill, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "Want")));
            log.LogInfo("Path of Valheiman modifier count follows [" + section + "] Own modifier count (" + (_on.Value ? "on" : "off") + ").");
        }

        private static void PatchNames(Harmony harmony, Type mods, ManualLogSource log)
        {
            // Rename and Names are looked up by this nested type, so without it both stay null.
            var mod = AccessTools.TypeByName("PassiveTree.RarityMods+Mod");
            _modsOn = AccessTools.Method(mods, "On", new[] { typeof(Character) });
            _rename = mod == null ? null : AccessTools.Method(mods, "Rename", new[] { typeof(string), mod });
            _modNames = mod == null ? null : AccessTools.Method(mods, "Names", new[] { mod });
            // Path of Valheiman's hover name hook.
            var hoverName = AccessTools.Method(AccessTools.TypeByName("PassiveTree.RarityHud+Character_GetHoverName_Rarity"), "Postfix");
            // _modNames is not required: without it Named only uses Rename's result.
            if (_modsOn == null || _rename == null || hoverName == null)
            {
                log.LogWarning("Path of Valheiman's modifier names were not found; Modifier names in creature names does nothing.");
                return;
            }
            // The prefix sits on the hook method itself, so returning false from HoverName keeps
            // the hook's body from running.
            harmony.Patch(hoverName, prefix: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "HoverName")));
            // HP Barheim's bars have their own name hook.
            var barheim = AccessTools.Method(AccessTools.TypeByName("HPBarheim.Compat.StarLevelSystemSupport"), "DisplayName",
                new[] { typeof(Character), typeof(string) });
            // The bar hook is optional; without that type only hover names change.
            if (barheim != null)
                harmony.Patch(barheim, postfix: new HarmonyMethod(AccessTools.Method(typeof(PovModifierCount), "BarheimName")));
        }

        // Replaces Path of Valheiman's hover name hook: modifier names only while the setting is on.
        private static bool HoverName(Character __0, ref string __1)
        {
            // After a naming failure the hook runs as it would unpatched.
            if (_nameFailed)
                return true;
            // __0 and __1 are the hook's first two arguments: the creature and, by ref, its hover
            // name. Players keep their names.
            if (_names.Value && __0 != null && !__0.IsPlayer())
                __1 = Named(__0, __1);
            // The hook is skipped in every other case, so with the setting off it adds nothing to
            // the name.
            return false;
        }

        // HP Barheim's bars name the creature in their own way; puts the modifiers in.
        private static void BarheimName(Character c, string hoverName, ref string __result)
        {
            // Acts only when the bar's result differs from the hover name it was given; an
            // unchanged result passes through.
            if (!_nameFailed && _names.Value && c != null && !c.IsPlayer() && __result != hoverName)
                __result = Named(c, __result);
        }

        private static string Named(Character c, string name)
        {
            try
            {
                // Convert.ToInt64 reads the mask whatever integral or enum type it is boxed as;
                // zero means the creature has no modifiers.
                object mask = _modsOn.Invoke(null, new object[] { c });
                if (mask == null || Convert.ToInt64(mask) == 0)
                    return name;
                // The mask is passed boxed as it came, so its type need not be known here.
                string hover = (string)_rename.Invoke(null, new[] { name, mask });
                string own;
                // The names from Names go in front of the name. For example, "Swift Armored" and
                // "Greyling" give "Swift Armored Greyling". An empty result, or one with a comma,
                // is not used, and Rename's result is returned.
                if (hover == name && _modNames != null)
                {
                    // Rename left the name as it was; build it from the modifier names.
                    own = (string)_modNames.Invoke(null, new[] { mask });
                    if (!string.IsNullOrEmpty(own) && own.IndexOf(',') < 0)
                        hover = own + " " + name;
                }
                return hover;
            }
            catch (Exception ex)
            {
                // Because of the flag this warning appears once; later calls skip naming.
                _nameFailed = true;
                // InnerException is preferred because MethodInfo.Invoke wraps exceptions from the
                // called method in a TargetInvocationException.
                _log.LogWarning("Modifier names in creature names failed, Path of Valheiman's own names are used: " + (ex.InnerException ?? ex).Message);
                return name;
            }
        }

        // BossStars.Give picks a boss's modifiers.
        private static void BossEnter(Character c) { _boss = c; }
        /// <summary>
        /// Returning __exception unchanged lets whatever Give threw propagate, after _boss is
        /// cleared.
        /// </summary>
        private static Exception BossLeave(Exception __exception) { _boss = null; return __exception; }

        // Entered when the creature's modifiers are chosen, left when they are, so the fill that asks
        // how many modifiers can be recognised.
        private static void Enter(Character c) { _syncing = c; }
        /// <summary>
        /// As with BossLeave, _syncing is cleared whether or not Sync threw, and any exception
        /// passes through.
        /// </summary>
        private static Exception Leave(Exception __exception) { _syncing = null; return __exception; }

        /// <summary>
        /// Prefix on RarityMods.Fill(Character, int). want is the count Fill will try to give, and
        /// leaving it alone keeps the caller's count.
        /// </summary>
        private static void Want(Character c, ref int want)
        {
            // A creature counts as a boss only while BossStars.Give runs for it.
            bool boss = c != null && ReferenceEquals(c, _boss);
            // Returns without change when off, after a failure, or when Fill runs outside Sync for
            // this creature, unless it is the boss being given and Bosses too is on.
            if (_failed || !_on.Value || c == null
                || (!ReferenceEquals(c, _syncing) && !(boss && _bosses.Value)))
                return;
            try
            {
                var view = c.GetComponent<ZNetView>();
                var zdo = view == null ? null : view.GetZDO();
                // Without a networked object there is no seed, so the count is left as asked.
                if (zdo == null)
                    return;
                // Each roll below is keyed by this seed and a roll index rather than drawn from a
                // random generator.
                int seed = zdo.GetInt("pt.crar.seed", 0);
                // A boss without a seed rolls on its ZDO id.
                if (boss && seed == 0)
                    seed = zdo.m_uid.GetHashCode();
                // lo is at least 0 and hi at least lo, so a maximum below the minimum gives
                // exactly the minimum: min 3 and max 1 make hi 3 and no rolls.
                int lo = Math.Max(0, _min.Value);
                int hi = Math.Max(lo, _max.Value);
                int got = lo;
                // One roll for each slot between lo and hi, keyed 7001, 7002 and so on. Example:
                // min 1, max 3 and chance 0.25 make two rolls; results 0.1 and 0.6 give got = 2.
                for (int i = 0; i < hi - lo; i++)
                    if (Luck(seed, 7001 + i) < _chance.Value)
                        got++;
                // A boss is capped by the count Fill was called with, and only while Limit to
                // stars is on. Other creatures first gain the ZDO's pt.crar.heirmods value.
                if (boss)
                {
                    // no more than Path of Valheiman's own count for the boss
                    if (_limit.Value)
                        got = Math.Min(got, want);
                }
                else
                    got += zdo.GetInt("pt.crar.heirmods", 0);
                // Non-boss cap: stars come from CreatureStars.Of, with a negative count taken as
                // 0, and RarityRoll.ModsFor turns them into a maximum. Continuing the example: got
                // 2 plus a heirmods value of 1 is 3, and if ModsFor returns 2 the result is 2.
                if (_limit.Value && !boss)
                {
                    int st = (int)_stars.Invoke(null, new object[] { c });
                    int sMax = (int)_modsFor.Invoke(null, new object[] { Math.Max(0, st) });
                    got = Math.Min(got, sMax);
                }
                // Never below zero when it reaches Fill.
                want = Math.Max(0, got);
                if (boss ? !_toldBoss : !_told)
                {
                    if (boss) _toldBoss = true; else _told = true;
                    _log.LogInfo("Path of Valheiman modifier count: " + c.m_name + " gets " + want
                        + " (min " + lo + ", max " + hi + ", chance " + _chance.Value + ").");
                }
            }
            catch (Exception ex)
            {
                // want is written only at the end of the try block, so a throw leaves Fill's
                // original count in place; _failed then keeps Want out of later calls.
                _log.LogWarning("Path of Valheiman modifier count failed, Path of Valheiman's own count is used: "
                    + (ex.InnerException ?? ex).Message);
                _failed = true;
            }
        }

        /// <summary>
        /// Returns a roll for the key pair. The fallback mixes seed and k into 32 bits with
        /// unchecked multiplications and xor-shifts. It then divides by 2^32 for a value from 0 up
        /// to about 1.
        /// </summary>
        private static float Luck(int seed, int k)
        {
            // Path of Valheiman's Luck when found, otherwise the same kind of hash
            if (_luck != null)
                return (float)_luck.Invoke(null, new object[] { seed, k });
            // Here + binds tighter than ^, so k is offset before it is xored with the scaled seed.
            uint h = unchecked((uint)(seed * -1640531535 ^ k + 1663821227));
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846ca68bu;
            h ^= h >> 16;
            return h / 4294967296f;
        }
    }
}
