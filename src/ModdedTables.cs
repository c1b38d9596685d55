/*
 * Makes modded crafting tables count for Path of Valheiman's professions. A config string maps
 * table prefab names to profession flags. A postfix on CraftEquipment.Of adds a table's flags to
 * the result when the recipe's item counts as equipment. An optional postfix on
 * CraftAttributes.ChestsFor lets recipes at a table that lists Smith or Tanner follow the
 * EquipmentChests property. The class also puts named materials into Path of Valheiman's own Hides
 * and Metals sets, and records which ones it inserted so that switching off removes only those.
 * Apply must run before any of this works, and both settings re-apply when changed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Crafting gear made at another mod's table counts as equipment of Path of
    /// Valheiman's professions, so that profession's nodes apply there, and materials
    /// made at a table that counts for Smith or Tanner use nearby chests like at the
    /// Forge when Nearby Chests (equipment) is taken.
    /// </summary>
    internal static class ModdedTables
    {
        internal const string ArtisanMasteryGuid = "Dreanegade.Artisan_Mastery";

        private const EquipmentProfessions Smith = EquipmentProfessions.Smith;
        private const EquipmentProfessions Tanner = EquipmentProfessions.Tanner;
        /// <summary>
        /// Each entry is prefab=professions. "HunterTable_DO=Tanner+Smith" parses to Tanner |
        /// Smith.
        /// </summary>
        private const string DefaultTables = "HunterTable_DO=Tanner+Smith, ArtisanWorkshop_DO=Smith, WarriorForge_DO=Smith";
        /// <summary>
        /// Inserted into Path of Valheiman's Hides set while the option is on.
        /// </summary>
        private static readonly string[] TannerMaterials =
        {
            "LeatherResined_DO", "LeatherGreased_DO", "LeatherSapped_DO", "LeatherTarred_DO",
            "LeatherCharred_DO", "LeatherFrosted_DO", "CoarseThread_DO", "EternalBowstring_DO",
        };

        /// <summary>
        /// Inserted into Path of Valheiman's Metals set while the option is on.
        /// </summary>
        private static readonly string[] SmithMaterials =
        {
            "FittingsBronze_DO", "FittingsIron_DO", "FittingsSilver_DO", "FittingsBlackmetal_DO", "FittingsFlametal_DO",
        };

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _tables;
        /// <summary>
        /// Ordinal comparison, so a prefab name must match its case exactly. ReadTables rebuilds
        /// the map from scratch.
        /// </summary>
        private static readonly Dictionary<string, EquipmentProfessions> Stations =
            new Dictionary<string, EquipmentProfessions>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only the names this class actually inserted, so names already in the sets are
        /// never removed.
        /// </summary>
        private static readonly List<string> AddedHides = new List<string>();
        private static readonly List<string> AddedMetals = new List<string>();
        /// <summary>
        /// Item names already logged by AddStation, so each item is reported once until the table
        /// list changes.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Live sets read from Path of Valheiman's static fields and edited in place.
        /// </summary>
        private static HashSet<string> _hides;
        private static HashSet<string> _metals;
        private static Func<ItemDrop.ItemData.SharedData, bool> _isEquipment;
        private static Func<bool> _equipmentChests;
        private static Action _invalidate;
        private static ManualLogSource _log;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Path of Valheiman", "Modded tables in professions", true,
                "Gear made at the modded crafting tables in [Path of Valheiman] Modded table professions counts as "
                + "equipment of those Path of Valheiman professions, so their nodes apply there (for Smith: "
                + "durability, extra quality level, material save, salvage, forged-by bonuses and Smith work). "
                + "Materials made at a table that counts for Smith or Tanner use nearby chests like at the Forge "
                + "when Nearby Chests (equipment) is taken. Hunter Legacy's leathers, Coarse "
                + "Thread and Eternal Bowstring count as Tanner materials, and its fittings as Smith materials, "
                + "wherever they are used. The other materials of a recipe still give their own professions. "
                + "Applies at once.");
            _tables = config.Bind<string>("Path of Valheiman", "Modded table professions",
                DefaultTables,
                "Crafting table prefab = Path of Valheiman professions (Smith, Tanner, Runecarver, Builder, joined "
                + "with +), separated by commas. A recipe made there gets these professions on top of the ones "
                + "its materials give. Defaults: Hunter Legacy's Hunter Table, Artisan Mastery's Artisan "
                + "Workshop, Warrior's Glory's Warrior Forge. Applies at once.");

            var craftEquipment = AccessTools.TypeByName("PassiveTree.CraftEquipment");
            var rules = AccessTools.TypeByName("PassiveTree.CraftEquipmentRules");
            var attributes = AccessTools.TypeByName("PassiveTree.CraftAttributes");
            var of = craftEquipment == null ? null
                : AccessTools.Method(craftEquipment, "Of", new[] { typeof(Recipe) });
            var isEquipment = craftEquipment == null ? null
                : AccessTools.Method(craftEquipment, "IsEquipment");
            var invalidate = craftEquipment == null ? null : AccessTools.Method(craftEquipment, "Invalidate");
            var hides = rules == null ? null : AccessTools.Field(rules, "Hides");
            var metals = rules == null ? null : AccessTools.Field(rules, "Metals");
            _hides = hides == null ? null : hides.GetValue(null) as HashSet<string>;
            _metals = metals == null ? null : metals.GetValue(null) as HashSet<string>;
            // If any of these is missing, Apply returns before patching anything. Both settings
            // stay bound but have no change handlers.
            if (of == null || isEquipment == null || invalidate == null || _hides == null || _metals == null)
            {
                log.LogError("Path of Valheiman's profession check for crafted gear was not found. It may have"
                    + " changed. [Path of Valheiman] Modded tables in professions does nothing.");
                return;
            }
            // These static methods are bound as typed delegates, so each call avoids reflection.
            _isEquipment = (Func<ItemDrop.ItemData.SharedData, bool>)Delegate.CreateDelegate(
                typeof(Func<ItemDrop.ItemData.SharedData, bool>), isEquipment);
            _invalidate = (Action)Delegate.CreateDelegate(typeof(Action), invalidate);

            // Stations is filled before the postfix is installed, so the first call to Of already
            // sees the tables.
            ReadTables(_tables.Value);
            harmony.Patch(of, postfix: new HarmonyMethod(AccessTools.Method(typeof(ModdedTables), "AddStation")));

            var chestsFor = attributes == null ? null
                : AccessTools.Method(attributes, "ChestsFor", new[] { typeof(Recipe) });
            var chests = attributes == null ? null : AccessTools.PropertyGetter(attributes, "EquipmentChests");
            // IsStatic is required because a Func<bool> with no target can bind only a static
            // getter. Without it, the chest rule is skipped while the rest keeps working.
            if (chestsFor != null && chests != null && chests.IsStatic)
            {
                _equipmentChests = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), chests);
                harmony.Patch(chestsFor,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ModdedTables), "TableChests")));
            }
            else
            {
                log.LogWarning("Path of Valheiman's nearby chest check (CraftAttributes.ChestsFor) was not found;"
                    + " materials at modded tables keep its own rule.");
            }

            SetMaterials(_enabled.Value);
            // Each change re-reads its setting and then calls Path of Valheiman's
            // CraftEquipment.Invalidate. A table change also clears Logged, so items are reported
            // again under the new list.
            _enabled.SettingChanged += (_, __) => { SetMaterials(_enabled.Value); _invalidate(); };
            _tables.SettingChanged += (_, __) => { ReadTables(_tables.Value); Logged.Clear(); _invalidate(); };
            log.LogInfo("Path of Valheiman professions: " + Describe() + ", " + AddedHides.Count
                + " Hunter Legacy materials for Tanner and " + AddedMetals.Count + " for Smith.");
        }

        /// <summary>
        /// Example: "HunterTable_DO = Tanner+Smith, Foo=Bogus, =Smith" stores HunterTable_DO as
        /// Tanner | Smith. Foo logs a warning and is dropped because its value stays 0. "=Smith" is
        /// skipped because '=' sits at index 0, and an entry with no '=' gives -1 and is skipped
        /// too. A later entry for the same prefab replaces an earlier one.
        /// </summary>
        private static void ReadTables(string text)
        {
            Stations.Clear();
            var pairs = (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                var pair = pairs[i];
                var equals = pair.IndexOf('=');
                if (equals <= 0) continue;
                var prefab = pair.Substring(0, equals).Trim();
                var value = (EquipmentProfessions)0;
                foreach (var part in pair.Substring(equals + 1).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var name = part.Trim();
                    // "Armorer" is accepted as another name for Tanner.
                    if (name.Equals("Armorer", StringComparison.OrdinalIgnoreCase)) name = "Tanner";
                    // Parsing ignores case. An unknown name only warns, and the other names in the
                    // same entry are still kept.
                    try { value |= (EquipmentProfessions)Enum.Parse(typeof(EquipmentProfessions), name, true); }
                    catch (Exception) { _log.LogWarning("[Path of Valheiman] Modded table professions: unknown profession '" + name + "' for " + prefab + "."); }
                }
                if (prefab.Length > 0 && value != 0) Stations[prefab] = value;
            }
        }

        /// <summary>
        /// Used only for the startup log line.
        /// </summary>
        private static string Describe()
        {
            if (Stations.Count == 0) return "no modded tables";
            var parts = new List<string>();
            foreach (var station in Stations) parts.Add(station.Key + " counts for " + station.Value);
            return String.Join(", ", parts.ToArray());
        }

        private static void SetMaterials(bool on)
        {
            Set(_hides, TannerMaterials, AddedHides, on);
            Set(_metals, SmithMaterials, AddedMetals, on);
        }

        /// <summary>
        /// HashSet.Add returns false for names already present, so those are never recorded in
        /// added. Turning the option on twice adds nothing twice, and turning it off leaves the
        /// set's own entries in place.
        /// </summary>
        private static void Set(HashSet<string> list, string[] names, List<string> added, bool on)
        {
            if (!on)
            {
                foreach (var name in added) list.Remove(name);
                added.Clear();
                return;
            }
            foreach (var name in names)
                if (list.Add(name)) added.Add(name);
        }

        /// <summary>
        /// Returns false when the option is off, the recipe or its station is null, or the
        /// station's prefab name (as Utils.GetPrefabName gives it) is not listed.
        /// </summary>
        private static bool TableOf(Recipe recipe, out EquipmentProfessions value)
        {
            value = 0;
            return _enabled.Value && recipe != null && recipe.m_craftingStation != null
                && Stations.TryGetValue(Utils.GetPrefabName(recipe.m_craftingStation.gameObject), out value);
        }

        /// <summary>
        /// __0 is the Recipe passed to Of, and __result is Of's return, changed through ref.
        /// Example: Of returns Smith and the table lists Tanner+Smith, so the result becomes Smith
        /// | Tanner and the item is logged once. If every listed flag is already set, or the item
        /// is not equipment, nothing changes.
        /// </summary>
        private static void AddStation(Recipe __0, ref EquipmentProfessions __result)
        {
            EquipmentProfessions value;
            if (!TableOf(__0, out value) || __0.m_item == null) return;
            var shared = __0.m_item.m_itemData == null ? null : __0.m_item.m_itemData.m_shared;
            if (shared == null || (__result & value) == value || !_isEquipment(shared)) return;
            __result |= value;
            var name = __0.m_item.gameObject.name;
            if (Logged.Add(name))
                _log.LogInfo("Profession: " + name + " from " + __0.m_craftingStation.gameObject.name
                    + " counts for " + value + " (now " + __result + ").");
        }

        /// <summary>
        /// Only a false result is ever changed. A table listing only Runecarver or Builder leaves
        /// it false. A Smith or Tanner table takes whatever EquipmentChests returns at that moment.
        /// </summary>
        private static void TableChests(Recipe __0, ref bool __result)
        {
            EquipmentProfessions value;
            if (!__result && _equipmentChests != null && TableOf(__0, out value) && (value & (Smith | Tanner)) != 0)
                __result = _equipmentChests();
        }
    }
}
