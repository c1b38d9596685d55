/*
 * Apply finds the PassiveTree boss star and modifier code by reflection and patches each boss star
 * step with Enter or HallEnter as a prefix and Leave or HallLeave as a finalizer. Together these
 * keep a depth counter that is above zero only while a step runs. A postfix on the star limit
 * getter, Cap, swaps in the boss limit only while that counter is above zero, so the same getter
 * read elsewhere keeps its usual value. A prefix on the modifier fill, Mods, lowers the count for
 * bosses or for any fill made inside a step.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PathOfDranezaFixes;

// Sets Path of Valheiman's star limit while a boss's stars are rolled (other creatures keep the usual limit), and caps
// the number of modifiers a boss gets. 0 stars keeps Path of Valheiman's own limit; -1 modifiers keeps its own count.
internal static class BossStarCap
{
    private const string Section = "Path of Valheiman Bosses";

    private static ConfigEntry<int> _stars;
    private static ConfigEntry<int> _mods;
    /// <summary>
    /// How many patched boss star steps are running; nested steps each add one, and Cap acts only
    /// while this is above zero.
    /// </summary>
    private static int _depth;
    private static bool _toldStars;
    private static bool _toldMods;
    /// <summary>
    /// Set after the first error in Mods; from then on the cap is skipped for the rest of the
    /// session.
    /// </summary>
    private static bool _failed;
    private static ManualLogSource _log;

    internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        _log = log;
        Type rules = AccessTools.TypeByName("PassiveTree.BossStars");
        // Without this type Apply returns before binding, so neither setting appears in the config
        // file.
        if (rules == null) return;

        _stars = config.Bind(Section, "Boss max stars", 5,
            new ConfigDescription(
                "Most stars a boss can get from Path of Valheiman (altar summons, the Great Rune of Awakening, Hall of Oaths and monolith bosses). Other creatures keep Path of Valheiman's Max stars. How often a boss gets stars still follows Path of Valheiman's Boss star chance, Boss two-star chance and Chance of each star above two. 0 = Path of Valheiman's own limit (Max stars). In multiplayer the boss's owner rolls, so give every player the same value. Bosses already in the world keep their stars.",
                new AcceptableValueRange<int>(0, 10)));
        _mods = config.Bind(Section, "Boss max modifiers", 1,
            new ConfigDescription(
                "Most modifiers a boss can get, whatever its stars, Boss modifiers per star and [Path of Valheiman Creature Modifiers] say. -1 = no limit of our own.",
                new AcceptableValueRange<int>(-1, 10)));

        MethodInfo cap = AccessTools.PropertyGetter(rules, "Cap");
        if (cap == null)
        {
            log.LogWarning("Path of Valheiman's boss star limit was not found; Boss max stars does nothing.");
        }
        else
        {
            var enter = new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "Enter"));
            var leave = new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "Leave"));
            // Counts the steps found. Missing ones add 0 and are simply left unpatched, and the
            // hall step below brings the most to 5.
            int steps =
                Wrap(harmony, AccessTools.Method(rules, "Roll", new[] { typeof(Character) }), enter, leave) +
                Wrap(harmony, AccessTools.Method(rules, "Give", new[] { typeof(Character), typeof(int) }), enter, leave) +
                Wrap(harmony, AccessTools.Method(rules, "Stars", Type.EmptyTypes), enter, leave) +
                Wrap(harmony, AccessTools.Method(rules, "Further", new[] { typeof(int) }), enter, leave);

            Type halls = AccessTools.TypeByName("PassiveTree.Encounters.HallMaps.HallMapBossRules");
            MethodInfo hall = halls == null ? null : AccessTools.Method(halls, "Stars", new[] { typeof(Character), typeof(int) });
            if (hall != null)
            {
                // The hall step is only counted as boss when its first argument is a boss, so the
                // hall's other creatures keep the usual limit.
                harmony.Patch(hall, prefix: new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "HallEnter")),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "HallLeave")));
                steps++;
            }
            else log.LogWarning("Path of Valheiman's Hall of Oaths boss stars were not found; Hall of Oaths bosses keep Max stars.");

            // Patched after the steps so the limit getter is wrapped only when at least the limit
            // exists to cap.
            harmony.Patch(cap, postfix: new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "Cap")));
            log.LogInfo("Path of Valheiman boss stars: up to " + StarText() + " (" + steps + " of 5 boss star steps found).");
        }

        Type rarity = AccessTools.TypeByName("PassiveTree.RarityMods");
        MethodInfo fill = rarity == null ? null : AccessTools.Method(rarity, "Fill", new[] { typeof(Character), typeof(int) });
        if (fill == null)
        {
            log.LogWarning("Path of Valheiman's modifier roll was not found; Boss max modifiers does nothing.");
            return;
        }
        var mods = new HarmonyMethod(AccessTools.Method(typeof(BossStarCap), "Mods"));
        // Priority.Last runs this prefix after other prefixes on Fill, so the cap applies to the
        // count they leave behind.
        mods.priority = Priority.Last;
        harmony.Patch(fill, prefix: mods);
        log.LogInfo("Path of Valheiman boss modifiers: at most " + (_mods.Value < 0 ? "Path of Valheiman's own count" : _mods.Value.ToString()) + ".");
    }

    // Patches a boss star step with a prefix and finalizer that mark it as running, so Cap only changes the limit inside it.
    private static int Wrap(Harmony harmony, MethodInfo method, HarmonyMethod prefix, HarmonyMethod finalizer)
    {
        if (method == null) return 0;
        harmony.Patch(method, prefix: prefix, finalizer: finalizer);
        return 1;
    }

    private static string StarText()
    {
        return _stars.Value <= 0 ? "Path of Valheiman's Max stars" : _stars.Value.ToString();
    }

    /// <summary>
    /// __state tells the matching finalizer that this call raised the depth, so each call lowers it
    /// only once.
    /// </summary>
    private static void Enter(out bool __state)
    {
        _depth++;
        __state = true;
    }

    /// <summary>
    /// Finalizers run even when the step throws, so the depth can't stay raised; returning the same
    /// exception rethrows it unchanged, and the zero check keeps the depth from going negative.
    /// </summary>
    private static Exception Leave(bool __state, Exception __exception)
    {
        if (__state && _depth > 0) _depth--;
        return __exception;
    }

    /// <summary>
    /// __0 is the step's first argument; a non-boss leaves the depth and __state alone, so
    /// HallLeave does nothing for it.
    /// </summary>
    private static void HallEnter(Character __0, out bool __state)
    {
        __state = false;
        if (__0 != null && __0.IsBoss())
        {
            _depth++;
            __state = true;
        }
    }

    private static Exception HallLeave(bool __state, Exception __exception)
    {
        return Leave(__state, __exception);
    }

    private static void Cap(ref int __result)
    {
        // Example: with the usual limit at 3 and the setting at 5, reads inside a boss step return
        // 5 and reads outside return 3. A setting of 0, or one equal to the usual limit, changes
        // nothing.
        if (_depth <= 0 || _stars.Value <= 0 || __result == _stars.Value) return;
        if (!_toldStars)
        {
            _toldStars = true;
            _log.LogInfo("Path of Valheiman boss star limit: " + _stars.Value + " instead of " + __result + " (other creatures keep " + __result + ").");
        }
        __result = _stars.Value;
    }

    private static void Mods(Character __0, ref int __1)
    {
        // Only lowers the count; a request already at or under the setting passes through, and -1
        // turns the cap off.
        if (_failed || __0 == null || _mods.Value < 0 || __1 <= _mods.Value) return;
        try
        {
            // A fill inside a boss star step is capped even when IsBoss is false; outside a step
            // only creatures reporting IsBoss are capped.
            if (_depth <= 0 && !__0.IsBoss()) return;
            if (!_toldMods)
            {
                _toldMods = true;
                _log.LogInfo("Path of Valheiman boss modifiers: " + __0.m_name + " gets " + _mods.Value + " instead of " + __1 + ".");
            }
            // __1 is the second argument of Fill, so rewriting it changes the count the fill works
            // with. Example: 3 requested with a setting of 1 becomes 1.
            __1 = _mods.Value;
        }
        catch (Exception e)
        {
            _failed = true;
            _log.LogWarning("Boss max modifiers failed, Path of Valheiman's own count is used: " + e.Message);
        }
    }
}
