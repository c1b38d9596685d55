/*
 * Apply binds the settings, looks up the PassiveTree loot types, fields and methods by reflection,
 * and patches the gear reward method with Cut as a prefix. On each drop, Cut checks the drop's
 * source, asks TargetOf for a biome and hands the pool to Pool. Pool groups the items through
 * BiomeOf, which first reads the overrides and then a crafting-level cache kept per ObjectDB
 * instance. All state is static, and Apply must run before the first drop because Cut relies on
 * the delegates and fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes;

// Cuts Path of Valheiman's gear drop pool down to the items of the drop's biome: the place of the kill or chest, or the
// biome of the creature's level. An item's biome is an override naming the item, or the biome of its Path of Valheiman
// crafting level. If no gear of that biome is in the pool and "Lower biome when none" is on, the nearest lower biome's
// items are used; otherwise the usual pool. The pool is cut on every drop, so changing the settings applies at once.
internal static class BiomeGear
{
    private const string Section = "PoV Biome Gear";

    /// <summary>
    /// Bound in Apply before the reflection lookup, so the settings exist even when the patch is
    /// never installed.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<BiomeSource> _from;
    private static ConfigEntry<bool> _chests;
    private static ConfigEntry<bool> _lower;
    private static ConfigEntry<string> _overrides;
    private static ConfigEntry<bool> _logDrops;
    private static ManualLogSource _log;

    /// <summary>
    /// Drop sources Cut acts on; any other source string leaves the pool untouched, and chest
    /// sources count only while "Chests too" is on.
    /// </summary>
    private static readonly HashSet<string> KillSources = new HashSet<string> { "creature", "elite", "boss" };
    private static readonly HashSet<string> ChestSources = new HashSet<string> { "chest", "dungeon-chest" };

    // The biomes gear can be cut to, easiest first.
    private static readonly Heightmap.Biome[] Ladder =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
        Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    // Accepted names, lower case with spaces and separators dropped; Turkish spellings are folded to English ones.
    private static readonly Dictionary<string, Heightmap.Biome> Names = new Dictionary<string, Heightmap.Biome>
    {
        ["meadows"] = Heightmap.Biome.Meadows, ["cayir"] = Heightmap.Biome.Meadows,
        ["blackforest"] = Heightmap.Biome.BlackForest, ["forest"] = Heightmap.Biome.BlackForest, ["karaorman"] = Heightmap.Biome.BlackForest,
        ["swamp"] = Heightmap.Biome.Swamp, ["bataklik"] = Heightmap.Biome.Swamp,
        ["mountain"] = Heightmap.Biome.Mountain, ["mountains"] = Heightmap.Biome.Mountain, ["dag"] = Heightmap.Biome.Mountain, ["daglar"] = Heightmap.Biome.Mountain,
        ["plains"] = Heightmap.Biome.Plains, ["ova"] = Heightmap.Biome.Plains, ["ovalar"] = Heightmap.Biome.Plains,
        ["mistlands"] = Heightmap.Biome.Mistlands, ["sisli"] = Heightmap.Biome.Mistlands, ["sislitopraklar"] = Heightmap.Biome.Mistlands, ["sisdiyari"] = Heightmap.Biome.Mistlands,
        ["ashlands"] = Heightmap.Biome.AshLands, ["kul"] = Heightmap.Biome.AshLands, ["kuldiyari"] = Heightmap.Biome.AshLands, ["kultopraklari"] = Heightmap.Biome.AshLands,
        ["deepnorth"] = Heightmap.Biome.DeepNorth, ["kuzey"] = Heightmap.Biome.DeepNorth, ["derinkuzey"] = Heightmap.Biome.DeepNorth,
    };

    /// <summary>
    /// KillPlace reads the context's Biome field first; CreationLevel is not a value, and either
    /// way a missing or unlisted place falls back to the level.
    /// </summary>
    internal enum BiomeSource { KillPlace, CreatureLevel }

    // Path of Valheiman's gear drop reflection, found once in Apply.
    private static FieldInfo _ctxSource;
    private static FieldInfo _ctxBiome;
    private static FieldInfo _ctxLevel;
    /// <summary>
    /// Static PassiveTree methods bound as delegates in Apply, so each drop avoids reflection
    /// invoke costs; Delegate.CreateDelegate with no target needs static methods with exactly these
    /// signatures.
    /// </summary>
    private static Func<string, int> _craftLevel;
    private static Func<int, Heightmap.Biome> _biomeAt;
    private static Func<Heightmap.Biome, int> _biomeLevel;

    // Each item's biome from its crafting level, kept per ObjectDB.
    private static readonly Dictionary<string, Heightmap.Biome> ItemBiomes = new Dictionary<string, Heightmap.Biome>();
    /// <summary>
    /// The ObjectDB the ItemBiomes cache was filled for; when ObjectDB.instance changes, BiomeOf
    /// clears the cache so a new game recomputes every item.
    /// </summary>
    private static ObjectDB _itemBiomesOf;

    /// <summary>
    /// The current override map is replaced whole by ReadOverrides, never edited in place.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> _overrideMap = new Dictionary<string, Heightmap.Biome>();
    /// <summary>
    /// Starts null, so the first ReadOverrides call always parses, even for an empty setting.
    /// </summary>
    private static string _overrideText;
    /// <summary>
    /// The ObjectDB whose biome table was last logged, which limits LogTable to one line per game.
    /// </summary>
    private static ObjectDB _tableOf;
    /// <summary>
    /// Set after the first failure so a repeating error is logged only once; later failed drops
    /// still fall back silently.
    /// </summary>
    private static bool _warned;

    internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        _log = log;
        _enabled = config.Bind(Section, "Enabled", false,
            "Path of Valheiman equipment drops follow the biome: a creature drops only weapons, armour, shields and accessories of its biome (Meadows gear in the Meadows, Black Forest gear in the Black Forest, and so on). How often gear drops, its rarity and its properties stay Path of Valheiman's own; materials, food, currency, gems, rings from the ring roll and unique items are not changed. Each player rolls their own drops on their own computer, so this works for every player who has it on. Applies at once.");
        _from = config.Bind(Section, "Biome from", BiomeSource.KillPlace,
            "KillPlace: the biome where the creature died, so a troll killed in the Meadows drops Meadows gear. CreatureLevel: the biome whose level band the creature's Path of Valheiman level falls in, so that troll drops Black Forest gear, a raid drops the gear of the biome it came from, and creatures near a biome's far edge after its boss can drop the next biome's gear. A kill at sea always uses the creature's level.");
        _chests = config.Bind(Section, "Chests too", true,
            "Gear from world and dungeon chests follows the chest's biome too. Off: chests keep Path of Valheiman's usual pool.");
        _lower = config.Bind(Section, "Lower biome when none", true,
            "When no gear of that biome may drop for you yet (Path of Valheiman's Equipment drop gate holds it back until its recipe is open), drop gear of the nearest biome below it. Off: drop from Path of Valheiman's usual pool in that case.");
        _overrides = config.Bind(Section, "Item biomes", "",
            "Sets the biome of single items, as Prefab:Biome pairs split by commas, such as SwordIron:Swamp, ArmorWolfChest:Mountain. Biome names: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, or Cayir, KaraOrman, Bataklik, Dag, Ova, Sisli, Kul, Kuzey. An item without an entry takes the biome of its Path of Valheiman crafting level: the highest biome among its crafting station and materials. Applies at once.");
        _logDrops = config.Bind(Section, "Log drops", false,
            "Writes each gear drop's biome and pool size to the BepInEx log, and once per game the number of items in each biome.");

        // Every lookup is null-guarded in a chain, so one missing type leaves all later lookups
        // null and the check below turns the feature off instead of throwing.
        var loot = AccessTools.TypeByName("PassiveTree.Loot.LootDrops");
        var ctx = loot == null ? null : AccessTools.Inner(loot, "Context");
        var gear = loot == null ? null : AccessTools.Method(loot, "GearReward");
        var levels = AccessTools.TypeByName("PassiveTree.Loot.CraftLevel");
        var biomes = AccessTools.TypeByName("PassiveTree.BiomeLevels");
        var craft = levels == null ? null : AccessTools.Method(levels, "OfPrefab", new[] { typeof(string) });
        var atLevel = biomes == null ? null : AccessTools.Method(biomes, "BiomeAt", new[] { typeof(int) });
        var atBiome = biomes == null ? null : AccessTools.Method(biomes, "Of", new[] { typeof(Heightmap.Biome) });
        _ctxSource = ctx == null ? null : AccessTools.Field(ctx, "Source");
        _ctxBiome = ctx == null ? null : AccessTools.Field(ctx, "Biome");
        _ctxLevel = ctx == null ? null : AccessTools.Field(ctx, "Level");
        // All seven members are needed; without any one of them Cut would fail on every drop, so
        // nothing is patched.
        if (gear == null || craft == null || atLevel == null || atBiome == null || _ctxSource == null || _ctxBiome == null || _ctxLevel == null)
        {
            log.LogWarning("Path of Valheiman's gear drop code was not found (written for 6.0.1). Biome gear drops are off.");
            return;
        }
        _craftLevel = (Func<string, int>)Delegate.CreateDelegate(typeof(Func<string, int>), craft);
        _biomeAt = (Func<int, Heightmap.Biome>)Delegate.CreateDelegate(typeof(Func<int, Heightmap.Biome>), atLevel);
        _biomeLevel = (Func<Heightmap.Biome, int>)Delegate.CreateDelegate(typeof(Func<Heightmap.Biome, int>), atBiome);

        // Harmony matches Cut's parameters to the target's by name, so ctx and pool must match the
        // reward method's own parameter names; ref on pool lets the prefix swap the list the
        // original method then rolls from.
        harmony.Patch(gear, prefix: new HarmonyMethod(typeof(BiomeGear).GetMethod(nameof(Cut), BindingFlags.Static | BindingFlags.NonPublic)));
        log.LogInfo("Biome gear drops ready (" + (_enabled.Value ? "on" : "off") + ").");
    }

    // Cuts the gear pool down to the drop's biome, in place.
    private static void Cut(object ctx, ref List<GameObject> pool)
    {
        // The enabled check runs on every drop rather than once at patch time, which is why
        // turning the setting off applies at once.
        if (!_enabled.Value || ctx == null || pool == null || pool.Count == 0) return;
        try
        {
            string source = _ctxSource.GetValue(ctx) as string;
            // A null or unknown source, such as one from a chest while "Chests too" is off, keeps
            // the usual pool.
            if (source == null || (!KillSources.Contains(source) && !(_chests.Value && ChestSources.Contains(source)))) return;

            Heightmap.Biome target = TargetOf(ctx);
            if (target == Heightmap.Biome.None) return;
            // Runs before the cut so the per-game table is written on the first qualifying drop.
            LogTable();

            Heightmap.Biome chosen;
            List<GameObject> kept = Pool(pool, target, out chosen);
            // Example log: "Biome gear drop (creature): Swamp -> BlackForest, 40 -> 6 items." when
            // the Swamp had no gear and the lower fallback was used.
            if (_logDrops.Value)
                _log.LogInfo("Biome gear drop (" + source + "): " + target + " -> " + (kept == null ? "usual pool" : chosen.ToString()) + ", " + pool.Count + " -> " + (kept == null ? pool.Count : kept.Count) + " items.");
            // A null result from Pool means the usual pool, so the argument is left as it came in.
            if (kept != null) pool = kept;
        }
        catch (Exception e)
        {
            if (_warned) return;
            _warned = true;
            _log.LogWarning("Biome gear drops failed; this drop uses Path of Valheiman's usual pool: " + e);
        }
    }

    // The drop's biome: the place of the drop, or else the biome of the creature's level.
    private static Heightmap.Biome TargetOf(object ctx)
    {
        Heightmap.Biome target = Heightmap.Biome.None;
        // A place that fails to parse, such as the sea, returns None here, and the next line falls
        // back to the level.
        if (_from.Value == BiomeSource.KillPlace) target = Parse(_ctxBiome.GetValue(ctx) as string);
        if (target == Heightmap.Biome.None) target = _biomeAt((int)_ctxLevel.GetValue(ctx));
        // Limits the result to the biomes in Ladder; anything else, including a level biome
        // outside it, makes Cut leave the pool alone.
        return Array.IndexOf(Ladder, target) >= 0 ? target : Heightmap.Biome.None;
    }

    private static Heightmap.Biome Parse(string name)
    {
        if (string.IsNullOrEmpty(name)) return Heightmap.Biome.None;
        try
        {
            // Case-insensitive enum parse; a name that isn't a member throws ArgumentException,
            // which is caught below and read as None.
            Heightmap.Biome b = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name, true);
            return Array.IndexOf(Ladder, b) >= 0 ? b : Heightmap.Biome.None;
        }
        catch (ArgumentException) { return Heightmap.Biome.None; }
    }

    // The pool with only the items of the biome, or the nearest lower non-empty pool, or null for the usual pool.
    private static List<GameObject> Pool(List<GameObject> pool, Heightmap.Biome target, out Heightmap.Biome chosen)
    {
        chosen = target;
        // Groups the pool by item biome in one pass, so both the exact match and the fallback
        // search reuse the same grouping.
        var by = new Dictionary<Heightmap.Biome, List<GameObject>>();
        foreach (GameObject item in pool)
        {
            // Null entries are skipped, so they never reach the returned list.
            if (item == null) continue;
            Heightmap.Biome b = BiomeOf(item.name);
            List<GameObject> list;
            if (!by.TryGetValue(b, out list)) by[b] = list = new List<GameObject>();
            list.Add(item);
        }
        {
            List<GameObject> exact;
            // Any group found holds at least one item, so an exact match is never empty.
            if (by.TryGetValue(target, out exact)) return exact;
        }
        if (!_lower.Value) return null;
        // The fallback takes the group with the highest biome level not above the target's.
        // Example: target level 4 with groups at levels 1 and 3 picks the level 3 group, and if
        // every group is above 4, found stays null and the usual pool is used.
        int want = _biomeLevel(target);
        int best = int.MinValue;
        List<GameObject> found = null;
        foreach (KeyValuePair<Heightmap.Biome, List<GameObject>> e in by)
        {
            int level = _biomeLevel(e.Key);
            // Strict "<=" keeps the first group seen when two share a level, and that depends on
            // dictionary order.
            if (level > want || level <= best) continue;
            best = level;
            found = e.Value;
            chosen = e.Key;
        }
        return found;
    }

    // The biome an item's pool is cut to: an override, else the biome of its crafting level.
    private static Heightmap.Biome BiomeOf(string prefab)
    {
        // Checked on every item, so an edited "Item biomes" value takes effect from the next drop.
        ReadOverrides();
        Heightmap.Biome b;
        // Overrides are looked up before the cache, so they win even over biomes already cached;
        // prefab keys match case-sensitively.
        if (_overrideMap.TryGetValue(prefab, out b)) return b;
        if (_itemBiomesOf != ObjectDB.instance)
        {
            ItemBiomes.Clear();
            _itemBiomesOf = ObjectDB.instance;
        }
        if (!ItemBiomes.TryGetValue(prefab, out b))
        {
            // The crafting level is turned into a biome by the same level-to-biome method TargetOf
            // uses, so items and creatures are banded alike.
            b = _biomeAt(_craftLevel(prefab));
            ItemBiomes[prefab] = b;
        }
        return b;
    }

    // Reads the "Item biomes" setting again when it changes.
    private static void ReadOverrides()
    {
        string text = _overrides.Value ?? "";
        // A plain string compare, so the setting is parsed again only when its text changes, and a
        // bad pair is warned about once per change.
        if (text == _overrideText) return;
        _overrideText = text;
        var map = new Dictionary<string, Heightmap.Biome>();
        // Commas and semicolons both split pairs, and empty pieces from doubled or trailing
        // separators are dropped.
        string[] pairs = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs)
        {
            int at = pair.IndexOf(':');
            // A pair with no colon, or one that starts with a colon, is skipped without a warning.
            if (at <= 0) continue;
            string prefab = pair.Substring(0, at).Trim();
            Heightmap.Biome b;
            // Example: "SwordIron : Swamp" gives prefab "SwordIron" and Plain gives "swamp", which
            // maps to Swamp. A repeated prefab keeps the last pair.
            if (prefab.Length > 0 && Names.TryGetValue(Plain(pair.Substring(at + 1)), out b)) map[prefab] = b;
            else _log.LogWarning("Item biomes: could not read \"" + pair.Trim() + "\".");
        }
        // Swapped in only once it is fully built, so BiomeOf never sees a half-filled map.
        _overrideMap = map;
    }

    // Lower case without spaces, with Turkish letters folded to their English ones.
    private static string Plain(string s)
    {
        // Example: "Kara Orman" becomes "karaorman" and "Black-Forest" becomes "blackforest", both
        // matching Names keys.
        var sb = new StringBuilder();
        foreach (char c in s.Trim().ToLowerInvariant())
        {
            switch (c)
            {
                // Spaces, hyphens, underscores and the combining dot above are dropped, so
                // spellings that carry that mark after lower-casing still match.
                case ' ': case '-': case '_': case '̇': continue;
                case 'ç': sb.Append('c'); continue;
                case 'ğ': sb.Append('g'); continue;
                case 'ı': sb.Append('i'); continue;
                case 'ö': sb.Append('o'); continue;
                case 'ş': sb.Append('s'); continue;
                case 'ü': sb.Append('u'); continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    // Once per game, with "Log drops" on: how many gear items each biome gets.
    private static void LogTable()
    {
        // The guard also keeps the table from being logged before a game's ObjectDB exists.
        if (!_logDrops.Value || ObjectDB.instance == null || _tableOf == ObjectDB.instance) return;
        _tableOf = ObjectDB.instance;
        var loot = AccessTools.TypeByName("PassiveTree.Loot.LootDrops");
        var candidates = loot == null ? null : AccessTools.Method(loot, "GearCandidates");
        if (candidates == null) return;
        // Invokes the PassiveTree candidate list as a static method with the two arguments shown.
        // Anything other than a list returns quietly.
        var pool = candidates.Invoke(null, new object[] { null, true }) as List<GameObject>;
        if (pool == null) return;
        var count = new Dictionary<Heightmap.Biome, int>();
        foreach (GameObject item in pool)
        {
            if (item == null) continue;
            // Uses BiomeOf, so the counts reflect the current overrides and fill the same cache
            // the drops use.
            Heightmap.Biome b = BiomeOf(item.name);
            int n;
            count.TryGetValue(b, out n);
            count[b] = n + 1;
        }
        var sb = new StringBuilder("Biome gear items:");
        // Only Ladder biomes are printed, each with 0 when absent. Items whose biome falls outside
        // Ladder are counted but not shown.
        foreach (Heightmap.Biome b in Ladder)
        {
            int n;
            count.TryGetValue(b, out n);
            sb.Append(' ').Append(b).Append(' ').Append(n).Append(',');
        }
        // Strips the comma left after the last biome, e.g. "... DeepNorth 2," becomes "...
        // DeepNorth 2".
        _log.LogInfo(sb.ToString().TrimEnd(','));
    }
}
