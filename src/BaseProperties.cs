/*
 * Gives items added by other mods a base property from the PassiveTree.Implicits system, which is
 * reached only through reflection. Apply binds the config and resolves Implicits.Inherit,
 * Implicits.Register, the bases dictionary and the BaseImplicits type. It then patches Run as a
 * last postfix on ObjectDB.Awake, ObjectDB.CopyOtherDB, ZNetScene.Awake and Player.OnSpawned, so a
 * pass repeats whenever items may have been added. Each pass rebuilds the set of modded prefab
 * names from ItemManager, Jotunn and ImmersiveTrader registries, then gives each modded item not
 * yet handled an override donor, a quiver definition, or the donor or D_* family that Plan picks
 * from a biome between 1 and 8. Done, Unknown and the reflection handles persist across passes,
 * while the recipe index and the biome memo are rebuilt in each pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Gives modded weapons, armour, capes, trinkets and quivers a Path of Valheiman base property.
    // The item copies the base property of the vanilla item of the same kind from the same biome.
    // Where there is no such item, a base property family is picked from the item's skill and
    // damage, at the level range of its biome. The biome comes from the item's name, its recipe,
    // its stats or its set.
    internal static class BaseProperties
    {
        /// <summary>
        /// Known matches these three GUIDs, which limits registry reading to their plugins when the
        /// all-mods option is off; the ImmersiveTrader GUID also makes LoadRegistry call
        /// AddTraderSets.
        /// </summary>
        internal const string SouthsilGuid = "southsil.SouthsilArmor";

        // mods covered when [Base properties for all mods] is off
        internal const string WarriorGloryGuid = "Dreanegade.Warrior_Glory";
        internal const string TraderGuid = "p0kahontazz.immersivetrader";

        // ImmersiveTrader keeps armour sets outside Jotunn, in static "built" dictionaries of its
        // ImmersiveTrader.Armor types; the pieces of one set share the name stem before the slot
        private static List<FieldInfo> _traderSets;
        /// <summary>
        /// Captures the set stem lazily and the slot word at the end, so IT_RangerChest gives the
        /// stem IT_Ranger; a name without the IT_ prefix or with another ending does not match, and
        /// TraderSetBiome returns its biome unchanged.
        /// </summary>
        private static readonly Regex TraderPiece = new Regex(@"^(IT_[A-Za-z]+?)(Helmet|Helm|Hood|Hat|Chest|Jerkin|Legs)$");
        /// <summary>
        /// Holds the same slot words as the regex; TraderSetBiome appends each one to the stem to
        /// look up the sibling pieces and keeps the maximum biome, so the order here does not
        /// change the result.
        /// </summary>
        private static readonly string[] TraderSlots = { "Helmet", "Helm", "Hood", "Hat", "Chest", "Jerkin", "Legs" };

        // biome number (1 Meadows, 2 Black Forest, 3 Swamp, 4 Mountain, 5 Plains, 6 Mistlands,
        // 7 Ashlands, 8 Deep North) -> the min and max level of a base property of that biome
        private static readonly int[][] Ranges =
        {
            null,
            new[] { 5, 8 },     // Meadows
            new[] { 6, 10 },    // Black Forest
            new[] { 8, 12 },    // Swamp
            new[] { 9, 15 },    // Mountain
            new[] { 11, 18 },   // Plains
            new[] { 12, 20 },   // Mistlands
            new[] { 15, 24 },   // Ashlands
            new[] { 17, 28 },   // Deep North
        };

        // the biome names, for the log
        private static readonly string[] BiomeNames =
        {
            "?", "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North",
        };

        // the vanilla donor of each kind per biome; null where the biome has none
        private static readonly string[] Bows = { null, "Bow", "BowFineWood", "BowHuntsman", "BowDraugrFang", "BowDraugrFang", "BowSpineSnap", "BowAshlands", "BowGold" };

        /// <summary>
        /// Every donor table is indexed by biome number, with nine entries and index 0 unused. The
        /// medium tables serve worn pieces whose movement modifier is above -0.04, and FirstPresent
        /// walks down from the item's biome to the nearest donor that has a base property.
        /// </summary>
        private static readonly string[] MediumChest = { null, "ArmorLeatherChest", "ArmorTrollLeatherChest", "ArmorRootChest", "ArmorWolfChest", "ArmorLoxChest", "ArmorCarapaceChest", "ArmorAshlandsMediumChest", "ArmorDeepNorthMediumChest" };
        private static readonly string[] MediumLegs = { null, "ArmorLeatherLegs", "ArmorTrollLeatherLegs", "ArmorRootLegs", "ArmorWolfLegs", "ArmorLoxLegs", "ArmorCarapaceLegs", "ArmorAshlandsMediumlegs", "ArmorDeepNorthMediumlegs" };
        private static readonly string[] MediumHelmet = { null, "HelmetLeather", "HelmetTrollLeather", "HelmetRoot", "HelmetDrake", "HelmetLox", "HelmetCarapace", "HelmetAshlandsMediumHood", "HelmetDNMediumHood" };

        /// <summary>
        /// The heavy tables serve pieces whose movement modifier is -0.04 or lower; in rows 1, 4
        /// and 6 they hold the same donors as the medium tables.
        /// </summary>
        private static readonly string[] HeavyChest = { null, "ArmorLeatherChest", "ArmorBronzeChest", "ArmorIronChest", "ArmorWolfChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest", "ArmorDeepNorthHeavyChest" };
        private static readonly string[] HeavyLegs = { null, "ArmorLeatherLegs", "ArmorBronzeLegs", "ArmorIronLegs", "ArmorWolfLegs", "ArmorPaddedGreaves", "ArmorCarapaceLegs", "ArmorFlametalLegs", "ArmorDeepNorthHeavylegs" };
        private static readonly string[] HeavyHelmet = { null, "HelmetLeather", "HelmetBronze", "HelmetIron", "HelmetDrake", "HelmetPadded", "HelmetCarapace", "HelmetFlametal", "HelmetDNHeavy" };

        /// <summary>
        /// Mage tables are read only at the exact biome index, with no walk downward; a null row,
        /// or a donor missing from bases, sends the piece on to the heavy or medium table.
        /// </summary>
        private static readonly string[] MageChest = { null, "ArmorRagsChest", null, null, null, null, "ArmorMageChest", "ArmorMageChest_Ashlands", "ArmorDeepNorthMageChest" };
        private static readonly string[] MageLegs = { null, "ArmorRagsLegs", null, null, null, null, "ArmorMageLegs", "ArmorMageLegs_Ashlands", "ArmorDeepNorthMagelegs" };
        private static readonly string[] MageHelmet = { null, null, null, null, null, null, "HelmetMage", "HelmetMage_Ashlands", "HelmetDNMage" };

        /// <summary>
        /// Capes and trinkets are picked through FirstPresent. One donor may fill several rows, and
        /// DonorBiome then records its first row, so CapeTrollHide counts as biome 2 and
        /// TrinketBronzeStamina as biome 1.
        /// </summary>
        private static readonly string[] Capes = { null, "CapeDeerHide", "CapeTrollHide", "CapeTrollHide", "CapeWolf", "CapeLinen", "CapeFeather", "CapeAsksvin", "CapeDeepNorth" };
        private static readonly string[] Trinkets = { null, "TrinketBronzeStamina", "TrinketBronzeStamina", "TrinketIronStamina", "TrinketSilverDamage", "TrinketBlackStamina", "TrinketScaleStaminaDamage", "TrinketFlametalStaminaHealth", "TrinketBloodGoldStamina" };

        // the Path of Valheiman quiver a modded quiver of each biome is given
        private static readonly string[] QuiverKinds = { null, "PoV_QuiverLeather", "PoV_QuiverTroll", "PoV_QuiverTroll", "PoV_QuiverSilver", "PoV_QuiverSilver", "PoV_QuiverMist", "PoV_QuiverAsh", "PoV_QuiverAsh" };
        // Hunter Legacy pieces that take the biome of their set's armour
        private static readonly Regex SetPiece = new Regex(@"^(.+?)(Quiver|Trinket|Belt|Bag|Cape|Utility)_DO$");

        /// <summary>
        /// Keyed by quiver kind id such as PoV_QuiverTroll: the Def that QuiverDef builds once and
        /// every modded quiver of that kind shares, and that Def's min and max level. QuiverDef
        /// stores both entries together at its end.
        /// </summary>
        private static readonly Dictionary<string, object> QuiverDefs = new Dictionary<string, object>();
        private static readonly Dictionary<string, int[]> QuiverSpans = new Dictionary<string, int[]>();
        // modded items registered through ItemManager or Jotunn: prefab names, and the mod of each
        private static HashSet<string> _registered;
        /// <summary>
        /// Maps a prefab name to the display name of the plugin that registered it. It is filled
        /// together with _registered, keeps only the first registry that reports a name, and is
        /// read by Summary.
        /// </summary>
        private static readonly Dictionary<string, string> Owners = new Dictionary<string, string>();

        // [Base property overrides]: prefab name -> donor
        private static readonly Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set when reading the quiver types fails; from then on QuiverDef returns null for any
        /// kind not yet cached, so those quivers get no base property for the rest of the session.
        /// </summary>
        private static bool _quiversBroken;
        /// <summary>
        /// Set when LoadRegistry throws; from then on each pass leaves _registered empty, so only
        /// the _DO and VA name rules mark items as modded.
        /// </summary>
        private static bool _registryBroken;

        // ---------------- the donors ----------------

        // material prefab -> the biome it comes from
        private static readonly Dictionary<string, int> Materials = new Dictionary<string, int>();
        /// <summary>
        /// A later call overwrites an earlier one, so a material listed under two biomes keeps the
        /// biome added last.
        /// </summary>
        private static void Add(int biome, params string[] names)
        {
            foreach (string name in names)
                Materials[name] = biome;
        }

        // ---------------- config and patching ----------------

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _allMods;
        private static ConfigEntry<string> _overrides;
        private static ManualLogSource _log;

        private static MethodInfo _inherit;   // (copier, copiedFrom)
        private static MethodInfo _register;  // (prefab, implicit, min, max)
        private static IDictionary _bases;      // prefab name -> its base properties (Implicits.bases)
        private static IDictionary _bySharedData; // Implicits.bySharedData, cleared after a pass
        private static Type _defs;            // PassiveTree.BaseImplicits.D_*

        /// <summary>
        /// Prefab names already handled, kept across passes so that Run never gives an item twice;
        /// an override of none also lands here.
        /// </summary>
        private static readonly HashSet<string> Done = new HashSet<string>();
        /// <summary>
        /// Names already logged by Skip or GiveOverride, so each such message appears once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> Unknown = new HashSet<string>();
        /// <summary>
        /// Maps a donor prefab to the first biome row it fills in the donor tables; VanillaBiome
        /// uses this before it tries to match level ranges.
        /// </summary>
        private static readonly Dictionary<string, int> DonorBiome = new Dictionary<string, int>();

        /// <summary>
        /// The static constructor runs before any other member of the class is used, so BiomeOf and
        /// VanillaBiome never see the material list or DonorBiome empty.
        /// </summary>
        static BaseProperties()
        {
            // Keyed by prefab name; these are the leaves of BiomeOf's recipe recursion, so an item
            // crafted from Iron and Wood lands in biome 3.
            Add(1, "Wood", "Stone", "Flint", "LeatherScraps", "DeerHide", "Resin",
                "Feathers", "Raspberry", "Mushroom", "Honey", "Dandelion", "HardAntler",
                "TrophyEikthyr", "TrophyDeer", "TrophyBoar", "TrophyNeck");
            Add(2, "Copper", "CopperOre", "CopperScrap", "Tin", "TinOre", "Bronze", "BronzeNails",
                "RoundLog", "FineWood", "TrollHide", "GreydwarfEye", "AncientSeed", "SurtlingCore",
                "BoneFragments", "Thistle", "Blueberries", "CryptKey", "Coal", "Chitin",
                "TrophyTheElder", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman",
                "TrophyTroll", "TrophySkeleton", "TrophyFrostTroll");
            Add(3, "Iron", "IronScrap", "IronOre", "IronNails", "Chain", "ElderBark", "Guck", "Bloodbag", "Root",
                "WitheredBone", "Ooze", "Entrails", "Wishbone", "SerpentScale",
                "TrophyBonemass", "TrophyDraugr", "TrophyDraugrElite", "TrophyAbomination", "TrophyBlob",
                "TrophyLeech", "TrophySerpent", "TrophyWraith");
            Add(4, "Silver", "SilverOre", "WolfPelt", "WolfFang", "WolfClaw", "Obsidian", "FreezeGland",
                "DragonTear", "Crystal", "JuteRed", "FenrisHair", "FenrisClaw", "DragonEgg", "Onion",
                "TrophyDragonQueen", "TrophyWolf", "TrophyCultist", "TrophyHatchling", "TrophySGolem",
                "TrophyUlv", "TrophyFenring");
            Add(5, "BlackMetal", "BlackMetalScrap", "LinenThread", "Flax", "Barley", "Needle", "LoxPelt",
                "Tar", "GoblinTotem", "YagluthDrop", "Cloudberry",
                "TrophyGoblinKing", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman",
                "TrophyLox", "TrophyDeathsquito", "TrophyGrowth");
            Add(6, "Eitr", "Carapace", "BlackMarble", "YggdrasilWood", "Sap", "ScaleHide", "Mandible",
                "BlackCore", "RoyalJelly", "DvergrNeedle", "JuteBlue", "Softtissue", "Bilebag",
                "Wisp", "GiantBloodSack", "QueenDrop", "DvergrKeyFragment",
                "MechanicalSpring", "TrophySeekerQueen", "TrophySeeker", "TrophySeekerBrute", "TrophyTick",
                "TrophyGjall", "TrophyDvergr", "TrophyHare");
            Add(7, "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew", "AskHide", "AskBladder",
                "CharredBone", "CharcoalResin", "MoltenCore", "Grausten", "MorgenSinew", "MorgenHeart",
                "AsksvinCarrionNeck", "AsksvinCarrionPelvic", "AsksvinCarrionRibcage", "AsksvinCarrionSkull",
                "BellFragment", "CelestialFeather", "Blackwood", "ProustitePowder", "SulfurStone",
                "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "FaderDrop", "BonemawSerpentScale", "BonemawSerpentTooth",
                "CharredCogwheel", "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment",
                "Fiddleheadfern", "Vineberry", "VoltureEgg",
                "TrophyFader", "TrophyCharredMelee", "TrophyCharredArcher", "TrophyCharredMage",
                "TrophyMorgen", "TrophyAsksvin", "TrophyVolture", "TrophyFallenValkyrie",
                "TrophyBonemawSerpent");

            // each donor's biome is the first row it appears in
            foreach (string[] table in new[] { Bows, MediumChest, MediumLegs, MediumHelmet, HeavyChest, HeavyLegs, HeavyHelmet, MageChest, MageLegs, MageHelmet, Capes, Trinkets })
                for (int b = 1; b < table.Length; b++)
                    if (table[b] != null && !DonorBiome.ContainsKey(table[b]))
                        DonorBiome[table[b]] = b;
        }

        // ---------------- apply ----------------

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // _log has to be set before ReadOverrides runs, because that method logs malformed
            // entries.
            _log = log;
            // All three entries are bound before the enabled check, so they appear in the config
            // file even while the feature is off.
            _enabled = config.Bind("Path of Valheiman", "Base properties for modded gear", true,
                "Gives Hunter Legacy, Valheim Armory and Southsil Armor weapons, armour, capes, " +
                "bags and trinkets a Path of Valheiman base property like the vanilla item of the " +
                "same kind from the same biome (for example a Swamp bow gets the Huntsman bow's " +
                "arrow chain chance). Hunter Legacy quivers get the base property of the Path of Valheiman quiver of " +
                "their biome. Warrior's Glory and ImmersiveTrader gear is covered too; every piece " +
                "of an ImmersiveTrader armour set gets the same biome. Off: they have none, as before. Restart " +
                "the game after a change.");
            _allMods = config.Bind("Path of Valheiman", "Base properties for all mods", true,
                "Also gives the weapons, armour, shields, capes and trinkets of every other mod " +
                "(items registered through ItemManager or Jotunn) a base property the same way, " +
                "when Path of Valheiman has none for them. Items Path of Valheiman defines are never " +
                "changed. Off: only Hunter Legacy, Valheim Armory, Southsil Armor, Warrior's Glory and " +
                "ImmersiveTrader. Restart the game after a change.");
            _overrides = config.Bind("Path of Valheiman", "Base property overrides", "",
                "Per item choice that wins over the automatic one, as " +
                "PrefabName=VanillaPrefab, separated by commas. The item copies the base " +
                "property of that vanilla item (for example ScytheHeavyIron_DO=Battleaxe). " +
                "PrefabName=none gives the item none. The game log lists the prefab names and the donor " +
                "picked for each item. Restart the game after a change.");
            // When the feature is off, no overrides are read and nothing is patched, so Run never
            // executes.
            if (!_enabled.Value)
                return;
            ReadOverrides(_overrides.Value);

            // The PassiveTree types are looked up by name at runtime; an absent type leaves its
            // handle null instead of throwing.
            Type implicits = AccessTools.TypeByName("PassiveTree.Implicits");
            Type def = AccessTools.TypeByName("PassiveTree.Implicits+Def");
            _defs = AccessTools.TypeByName("PassiveTree.BaseImplicits");
            _inherit = implicits == null ? null : AccessTools.Method(implicits, "Inherit", new[] { typeof(string), typeof(string) });
            // Register's second parameter is the nested Implicits+Def type, so the method is
            // resolved only when both types exist.
            _register = implicits == null || def == null ? null : AccessTools.Method(implicits, "Register", new[] { typeof(string), def, typeof(int), typeof(int) });
            FieldInfo bases = implicits == null ? null : AccessTools.Field(implicits, "bases");
            FieldInfo bySharedData = implicits == null ? null : AccessTools.Field(implicits, "bySharedData");
            // bases is used as an IDictionary whose keys are prefab names; Describe and
            // VanillaBiome read each value as an IList of (definition, min, max) tuples.
            _bases = bases == null ? null : bases.GetValue(null) as IDictionary;
            _bySharedData = bySharedData == null ? null : bySharedData.GetValue(null) as IDictionary;
            // _bySharedData is not part of this check because Run clears it only when it is
            // present; if any of the other four is missing, no patch is applied.
            if (_inherit == null || _register == null || _bases == null || _defs == null)
            {
                log.LogError("Path of Valheiman's base properties (Implicits) were not found. Modded gear keeps no base property.");
                return;
            }
            // Priority.Last makes this postfix run after the other postfixes on the same methods,
            // so items that those postfixes add are already in ObjectDB when Run reads it.
            HarmonyMethod run = new HarmonyMethod(typeof(BaseProperties).GetMethod(nameof(Run), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
            // Four hooks cover the item database being built and copied, the scene loading and the
            // player spawning. Run returns early until the scene or the player exists, and Done
            // keeps repeated passes from redoing work.
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: run);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: run);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: run);
            harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned"), postfix: run);
            log.LogInfo($"Modded gear gets Path of Valheiman base properties ([Path of Valheiman] Base properties for modded gear, all mods: {_allMods.Value}, overrides: {Overrides.Count}).");
        }

        // ---------------- input ----------------

        private static void ReadOverrides(string text)
        {
            // Clearing first means a repeated call replaces the list rather than merging into it.
            Overrides.Clear();
            if (string.IsNullOrEmpty(text))
                return;
            // Entries may be separated by commas or semicolons, and empty pieces from doubled
            // separators are dropped; for "A=B, C", A maps to B and C draws a warning.
            foreach (string entry in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry with no '=' or with more than one splits into a count other than two
                // and is rejected below.
                string[] pair = entry.Split('=');
                // Both sides are trimmed; a later entry for the same prefab name overwrites an
                // earlier one, and names compare case-sensitively.
                if (pair.Length != 2 || pair[0].Trim().Length == 0 || pair[1].Trim().Length == 0)
                    _log.LogWarning("Base property override \"" + entry.Trim() + "\" is not PrefabName=VanillaPrefab; it is ignored.");
                else
                    Overrides[pair[0].Trim()] = pair[1].Trim();
            }
        }

        /// <summary>
        /// Applies the configured donor for one prefab. It returns true, so that Run marks the item
        /// done, for a copied donor or an explicit none. It returns false for an unusable donor,
        /// which lets Run try the automatic paths for a modded item.
        /// </summary>
        private static bool GiveOverride(string name)
        {
            string donor = Overrides[name];
            // "none" matches in any letter case; it gives the item nothing but still counts as
            // handled.
            if (string.Equals(donor, "none", StringComparison.OrdinalIgnoreCase))
            {
                if (Unknown.Add(name))
                    _log.LogInfo("Base property: " + name + " gets none ([Base property overrides]).");
                return true;
            }
            // The donor must have a base property of its own and must not be a modded item, so an
            // override can only copy a base property that the passive tree defines.
            if (!_bases.Contains(donor) || Modded(donor))
            {
                if (Unknown.Add(name))
                    _log.LogWarning("Base property override " + name + "=" + donor + ": " + donor +
                        " has no Path of Valheiman base property; the override is ignored.");
                return false;
            }
            // Inherit takes the new item's name first and the donor's name second.
            _inherit.Invoke(null, new object[] { name, donor });
            _log.LogInfo("Base property: " + name + " like " + donor + " ([Base property overrides]): " + Describe(name));
            return true;
        }

        // ---------------- run ----------------

        private static void Run()
        {
            // Runs one pass over ObjectDB's items. Any exception is logged and ends only this
            // pass; Done keeps the items given before the exception.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;
            // only once the scene or the local player exists
            if (ZNetScene.instance == null && Player.m_localPlayer == null)
                return;
            try
            {
                // Inherit is invoked with a null donor before any item is handled; an exception
                // from this call ends the pass through the catch below.
                _inherit.Invoke(null, new object[] { "__buminfixes", null });
                // Recipes may have changed since the last hook, so the recipe index and the biome
                // memo start empty in each pass.
                _recipes = null;
                _memo = new Dictionary<string, int>();
                // The registry is rebuilt in every pass, because plugins may register more items
                // between hooks.
                LoadRegistry();
                int given = 0;
                foreach (GameObject prefab in db.m_items)
                {
                    // An item that already has an entry in bases is left alone, whether the
                    // passive tree defines it or an earlier pass gave it one.
                    if (prefab == null || Done.Contains(prefab.name) || _bases.Contains(prefab.name))
                        continue;
                    // Only modded items and items named in the overrides are considered.
                    if (!Modded(prefab.name) && !Overrides.ContainsKey(prefab.name))
                        continue;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                        continue;
                    // An override wins over the quiver and automatic paths. It applies to any item
                    // not yet in _bases, modded or not; an ignored one leaves a modded item to them.
                    bool ok = Overrides.ContainsKey(prefab.name) && GiveOverride(prefab.name)
                        || Modded(prefab.name) && (prefab.name.ToLowerInvariant().Contains("quiver") ? GiveQuiver(prefab.name)
                        : Give(prefab.name, drop.m_itemData.m_shared));
                    // An item whose give failed stays out of Done and is tried again on the next
                    // pass.
                    if (ok)
                    {
                        Done.Add(prefab.name);
                        given++;
                    }
                }
                if (given > 0)
                {
                    // Emptied only when this pass gave something; the field is optional, so when
                    // it is missing this step is skipped.
                    if (_bySharedData != null)
                        _bySharedData.Clear();
                    _log.LogInfo("Base properties given to " + given + " modded items (all so far by mod: " + Summary() + ").");
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Could not give modded gear base properties: " + ex);
            }
        }

        // an item of another mod: Hunter Legacy (_DO), Valheim Armory (VA...) or a registered item
        private static bool Modded(string name)
        {
            // An item is modded when its name has the _DO suffix, when it starts with VA and has
            // more after it, or when it is in the current registry set; "VA" alone is not modded,
            // but VASword is. Until LoadRegistry first runs, _registered is null and only the name
            // rules apply.
            return name.EndsWith("_DO", StringComparison.Ordinal) || (name.StartsWith("VA", StringComparison.Ordinal) && name.Length > 2)
                || (_registered != null && _registered.Contains(name));
        }

        /// <summary>
        /// Counts each name in Done by owner: the registry owner when Owners knows it, otherwise a
        /// fixed label chosen by the _DO suffix or VA prefix, with any other name counted as an
        /// override.
        /// </summary>
        private static string Summary()
        {
            Dictionary<string, int> byMod = new Dictionary<string, int>();
            foreach (string name in Done)
            {
                string owner;
                if (!Owners.TryGetValue(name, out owner))
                    owner = name.EndsWith("_DO", StringComparison.Ordinal) ? "Dreanegade" : name.StartsWith("VA", StringComparison.Ordinal) ? "Valheim Armory" : "override";
                int has;
                byMod.TryGetValue(owner, out has);
                byMod[owner] = has + 1;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in byMod)
                parts.Add(pair.Key + " " + pair.Value);
            return string.Join(", ", parts.ToArray());
        }

        // which other mods to read registries of when [Base properties for all mods] is off
        private static bool Known(string guid)
        {
            return guid == SouthsilGuid || guid == TraderGuid || guid == WarriorGloryGuid;
        }

        // ImmersiveTrader's sets outside Jotunn: the static "built" dictionaries of its
        // ImmersiveTrader.Armor types, found on first use
        private static void AddTraderSets(Assembly assembly, string owner)
        {
            // The type scan runs once per session, on the assembly of the first call; later passes
            // only re-read the cached fields, whose dictionaries may have grown.
            if (_traderSets == null)
            {
                _traderSets = new List<FieldInfo>();
                Type[] types;
                // If some types fail to load, the ones that did load are still scanned, and the
                // null entries are skipped below.
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type type in types)
                {
                    if (type == null || type.Namespace != "ImmersiveTrader.Armor")
                        continue;
                    // Any static field named built whose type is an IDictionary counts, whether it
                    // is public or not.
                    FieldInfo field = type.GetField("built", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && typeof(IDictionary).IsAssignableFrom(field.FieldType))
                        _traderSets.Add(field);
                }
                _log.LogInfo("ImmersiveTrader: " + _traderSets.Count + " armour sets outside Jotunn are read for base properties.");
            }
            foreach (FieldInfo field in _traderSets)
            {
                IDictionary sets = field.GetValue(null) as IDictionary;
                if (sets == null)
                    continue;
                foreach (object set in sets.Values)
                {
                    GameObject prefab = set as GameObject;
                    // Only GameObject values with an ItemDrop count, and a name already registered
                    // keeps its first owner; _registered must already exist, and LoadRegistry
                    // creates it before calling this method.
                    if (prefab != null && prefab.GetComponent<ItemDrop>() != null && _registered.Add(prefab.name))
                        Owners[prefab.name] = owner;
                }
            }
        }

        // every piece of an ImmersiveTrader set gets the highest biome of the set's pieces,
        // unless its own name names a biome or a metal
        private static int TraderSetBiome(string name, int biome)
        {
            // The piece's biome is raised by each sibling that can be placed by name, recipe or
            // stats; a helmet at biome 2 whose set's chest reads biome 4 becomes 4. A piece whose
            // own name gives a biome or a metal keeps the biome passed in.
            Match match = TraderPiece.Match(name);
            if (!match.Success || NameHint(name) > 0)
                return biome;
            foreach (string slot in TraderSlots)
            {
                string other = match.Groups[1].Value + slot;
                if (other == name)
                    continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(other);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;
                // Siblings are placed only through BiomeOf and NearestBiome, not through SetBiome
                // or this method, so the lookup never recurses through the set.
                int set = BiomeOf(other, 0);
                if (set <= 0)
                    set = NearestBiome(other, drop.m_itemData.m_shared);
                // A sibling that cannot be placed gives 0 or less and so cannot lower the result.
                biome = Math.Max(biome, set);
            }
            return biome;
        }

        // recipes by product and the biomes found, rebuilt each pass
        private static Dictionary<string, List<Recipe>> _recipes;
        /// <summary>
        /// Holds the biome computed this pass for each prefab name, including 0 for names that
        /// could not be placed; Run replaces it in each pass.
        /// </summary>
        private static Dictionary<string, int> _memo;
        /// <summary>
        /// Set when reading Jotunn's item list fails; after that, LoadJotunn is not called again.
        /// </summary>
        private static bool _jotunnBroken;
        /// <summary>
        /// The Jotunn ItemManager type is cached once found; while Jotunn is not loaded it stays
        /// null and each pass looks again.
        /// </summary>
        private static Type _jotunn;

        /// <summary>
        /// Rebuilds _registered and Owners from the registries of other plugins. The passive tree's
        /// own assembly and this one are not read; their GUIDs are collected so that LoadJotunn
        /// skips their Jotunn items as well.
        /// </summary>
        private static void LoadRegistry()
        {
            _registered = new HashSet<string>();
            Owners.Clear();
            if (_registryBroken)
                return;
            try
            {
                Assembly defsAssembly = _defs.Assembly;
                HashSet<string> plugins = new HashSet<string>();
                HashSet<Assembly> assemblies = new HashSet<Assembly>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Instance == null || info.Metadata == null)
                        continue;
                    Assembly assembly = info.Instance.GetType().Assembly;
                    // assemblies.Add removes duplicates, so a plugin that shares an assembly
                    // already seen is not read again; with the all-mods option off, only the three
                    // known GUIDs are read.
                    if (assembly == defsAssembly || assembly == typeof(BaseProperties).Assembly)
                        plugins.Add(info.Metadata.GUID);
                    else if (assemblies.Add(assembly) && (_allMods.Value || Known(info.Metadata.GUID)))
                    {
                        if (info.Metadata.GUID == TraderGuid)
                            AddTraderSets(assembly, info.Metadata.Name);
                        Type itemType;
                        // ItemManager.Item is looked up inside this plugin's own assembly; a
                        // plugin without that type, or whose lookup throws, is passed over.
                        try { itemType = assembly.GetType("ItemManager.Item", false); } catch (Exception) { continue; }
                        FieldInfo field = itemType == null ? null : AccessTools.Field(itemType, "registeredItems");
                        FieldInfo prefabField = itemType == null ? null : AccessTools.Field(itemType, "Prefab");
                        // registeredItems must be static and enumerable, and Item must have a
                        // Prefab field; otherwise the plugin adds nothing.
                        IEnumerable all = field == null || !field.IsStatic ? null : field.GetValue(null) as IEnumerable;
                        if (all == null || prefabField == null)
                            continue;
                        foreach (object item in all)
                        {
                            GameObject prefab = item == null ? null : prefabField.GetValue(item) as GameObject;
                            if (prefab != null && _registered.Add(prefab.name))
                                Owners[prefab.name] = info.Metadata.Name;
                        }
                    }
                }
                if (!_jotunnBroken)
                    LoadJotunn(plugins);
            }
            catch (Exception ex)
            {
                // One failure disables registry reading for the rest of the session, so in later
                // passes _registered stays empty.
                _registryBroken = true;
                _log.LogError("The item lists of other mods could not be read; only Hunter Legacy and Valheim Armory names are covered: " + ex);
            }
        }

        // the items of mods that register them through Jotunn (CustomItem.ItemPrefab)
        private static void LoadJotunn(HashSet<string> skip)
        {
            // skip holds GUIDs whose Jotunn items are ignored. If Jotunn is absent, the method
            // returns quietly and tries again next pass; any exception disables this reader for
            // good.
            try
            {
                if (_jotunn == null)
                {
                    PluginInfo info;
                    if (!Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out info) || info.Instance == null)
                        return;
                    _jotunn = info.Instance.GetType().Assembly.GetType("Jotunn.Managers.ItemManager", false);
                    if (_jotunn == null)
                        return;
                }
                // Instance is read as a static property and Items as a field of that instance,
                // both on every pass, so newly added items are seen.
                PropertyInfo instance = AccessTools.Property(_jotunn, "Instance");
                FieldInfo items = AccessTools.Field(_jotunn, "Items");
                object manager = instance == null ? null : instance.GetValue(null, null);
                IDictionary all = manager == null || items == null ? null : items.GetValue(manager) as IDictionary;
                if (all == null)
                    return;
                PropertyInfo itemPrefab = null, sourceMod = null;
                foreach (DictionaryEntry entry in all)
                {
                    object custom = entry.Value;
                    if (custom == null)
                        continue;
                    // The property handles come from the type of the first non-null entry and are
                    // reused for the rest; a missing ItemPrefab throws into the catch.
                    if (itemPrefab == null)
                    {
                        itemPrefab = AccessTools.Property(custom.GetType(), "ItemPrefab");
                        sourceMod = AccessTools.Property(custom.GetType(), "SourceMod");
                        if (itemPrefab == null)
                            throw new MissingMemberException("CustomItem.ItemPrefab");
                    }
                    GameObject prefab = itemPrefab.GetValue(custom, null) as GameObject;
                    BepInPlugin source = sourceMod == null ? null : sourceMod.GetValue(custom, null) as BepInPlugin;
                    // With the all-mods option off, an item needs a known SourceMod, so one
                    // without a source is dropped; with the option on, sourceless items are kept
                    // and credited to Jotunn.
                    if (!_allMods.Value && (source == null || !Known(source.GUID)))
                        continue;
                    if (prefab == null || (source != null && skip.Contains(source.GUID)))
                        continue;
                    // A name already read from an ItemManager registry keeps that owner.
                    if (_registered.Add(prefab.name))
                        Owners[prefab.name] = source == null ? "Jotunn" : source.Name;
                }
            }
            catch (Exception ex)
            {
                _jotunnBroken = true;
                _log.LogError("Jotunn's item list could not be read; Jotunn mods keep no base property unless named above: " + ex);
            }
        }

        /// <summary>
        /// Places the quiver by name or recipe, then by its set siblings, with no stat comparison.
        /// It then maps the biome to a quiver kind and registers that kind's Def with the kind's
        /// whole level range; a quiver that cannot be placed is skipped and tried again next pass.
        /// </summary>
        private static bool GiveQuiver(string name)
        {
            int biome = BiomeOf(name, 0);
            if (biome <= 0)
                biome = SetBiome(name);
            if (biome <= 0)
            {
                Skip(name, "its biome is unknown");
                return false;
            }
            // Clamped to 8 so that a larger value uses the last row; for example, biome 3 maps to
            // PoV_QuiverTroll.
            biome = Math.Min(Ranges.Length - 1, biome);
            string kind = QuiverKinds[biome];
            object def = QuiverDef(kind);
            if (def == null)
                return false;
            // QuiverSpans has an entry for each kind that QuiverDef has returned, because both
            // maps are written together.
            int[] span = QuiverSpans[kind];
            _register.Invoke(null, new object[] { name, def, span[0], span[1] });
            _log.LogInfo("Base property: " + name + " (" + BiomeNames[biome] + ") like " + kind + ": " + Describe(name));
            return true;
        }

        // the Path of Valheiman quiver of a kind as a definition of its own: the kind's grants
        // passed through Quivers.ForAmmo, its levels the kind's whole range
        private static object QuiverDef(string id)
        {
            // Builds a Def for one quiver kind from PassiveTree.Quivers by reflection and caches
            // it. Any failure sets _quiversBroken, after which uncached kinds return null at once
            // while cached Defs are still returned.
            object cached;
            if (QuiverDefs.TryGetValue(id, out cached))
                return cached;
            if (_quiversBroken)
                return null;
            try
            {
                Type quivers = AccessTools.TypeByName("PassiveTree.Quivers");
                Type kind = AccessTools.TypeByName("PassiveTree.Quivers+Kind");
                Type def = AccessTools.TypeByName("PassiveTree.Implicits+Def");
                Array kinds = quivers == null ? null : AccessTools.Field(quivers, "Kinds").GetValue(null) as Array;
                MethodInfo ammo = quivers == null ? null : AccessTools.Method(quivers, "ForAmmo");
                FieldInfo grants = def == null ? null : AccessTools.Field(def, "Grants");
                // Kind.Grants and Def.Grants must have the same type, because the composed
                // delegate built from one is stored in the other.
                if (kinds == null || kind == null || ammo == null || grants == null || AccessTools.Field(kind, "Grants").FieldType != grants.FieldType)
                    throw new MissingMemberException("Quivers.Kinds, Quivers.ForAmmo or Implicits.Def.Grants");
                // When several kinds share the id, the loop keeps the last one found.
                object wanted = null;
                foreach (object item in kinds)
                    if (item != null && AccessTools.Field(kind, "Id").GetValue(item) as string == id)
                        wanted = item;
                if (wanted == null)
                    throw new MissingMemberException("Path of Valheiman quiver " + id);
                object source = AccessTools.Field(kind, "Implicit").GetValue(wanted);
                Array spans = AccessTools.Field(kind, "Range").GetValue(wanted) as Array;
                // Range is read as an array of (min, max) tuples; the span runs from the first
                // tuple's min to the last tuple's max, so (5, 8) followed by (9, 12) gives 5-12.
                // An empty Range throws here and ends in the catch.
                object first = spans.GetValue(0), last = spans.GetValue(spans.Length - 1);
                int min = (int)first.GetType().GetField("Item1").GetValue(first);
                int max = (int)last.GetType().GetField("Item2").GetValue(last);
                Type type = ammo.ReturnType;
                // ForAmmo is bound as a static one-argument function from its return type to that
                // same type; a different signature makes CreateDelegate throw.
                Delegate bump = Delegate.CreateDelegate(typeof(Func<,>).MakeGenericType(type, type), ammo);
                // Chain is closed over the runtime grant type so that its generic parameters match
                // the reflected delegates.
                MethodInfo bind = typeof(BaseProperties).GetMethod(nameof(Chain), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);
                object chain = bind.Invoke(null, new[] { AccessTools.Field(kind, "Grants").GetValue(wanted), bump });
                object result = Activator.CreateInstance(def);
                // The Id prefix keeps these definitions apart from the kind's own definition, and
                // copying Text from the kind's Implicit makes Describe show the same wording.
                AccessTools.Field(def, "Id").SetValue(result, "buminfixes_" + id);
                AccessTools.Field(def, "Text").SetValue(result, AccessTools.Field(def, "Text").GetValue(source));
                AccessTools.Field(def, "Min").SetValue(result, min);
                AccessTools.Field(def, "Max").SetValue(result, max);
                grants.SetValue(result, chain);
                QuiverDefs[id] = result;
                QuiverSpans[id] = new[] { min, max };
                return result;
            }
            catch (Exception ex)
            {
                _quiversBroken = true;
                _log.LogError("Path of Valheiman's quiver base properties could not be read. Hunter Legacy quivers keep none: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Composes two functions: for a level v, the result is the kind's grants at v passed
        /// through ForAmmo.
        /// </summary>
        private static Func<int, T> Chain<T>(Func<int, T> grants, Func<T, T> ammo)
        {
            return v => ammo(grants(v));
        }

        // the biome of a Hunter Legacy _DO piece through its set's Chest, Legs or Helmet
        private static int SetBiome(string name)
        {
            // For a name like XQuiver_DO, it tries XChest_DO, XLegs_DO and XHelmet_DO in that
            // order and returns the first sibling that can be placed by name, recipe or stats, not
            // the highest. A name outside the pattern, or a set with no armour that can be placed,
            // gives 0.
            Match match = SetPiece.Match(name);
            if (!match.Success)
                return 0;
            foreach (string slot in new[] { "Chest", "Legs", "Helmet" })
            {
                string other = match.Groups[1].Value + slot + "_DO";
                GameObject prefab = ObjectDB.instance.GetItemPrefab(other);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;
                int biome = BiomeOf(other, 0);
                if (biome <= 0)
                    biome = NearestBiome(other, drop.m_itemData.m_shared);
                if (biome > 0)
                    return biome;
            }
            return 0;
        }


        /// <summary>
        /// Logs once per name, and only once the local player exists; earlier skips are neither
        /// logged nor recorded, so they can still be logged on a later pass.
        /// </summary>
        private static void Skip(string name, string why)
        {
            if (Player.m_localPlayer != null && Unknown.Add(name))
                _log.LogInfo("Base property: " + name + " skipped, " + why + ".");
        }

        // the table's donor for the biome, or the nearest lower one the mod has
        private static string FirstPresent(string[] table, int biome)
        {
            // Walks from the item's biome, capped at the table's last row, down to row 1;
            // MageHelmet at biome 3 finds only nulls and gives null, while HeavyChest at biome 9
            // starts at row 8.
            for (int index = Math.Min(biome, table.Length - 1); index >= 1; index--)
                if (table[index] != null && _bases.Contains(table[index]))
                    return table[index];
            return null;
        }

        // returns true when a base property was given
        private static bool Give(string name, ItemDrop.ItemData.SharedData s)
        {
            // Plan supplies either a donor or a family with levels. A donor missing from bases
            // fails the item, and so does a family with no matching BaseImplicits.D_ field; a
            // failed item stays open for the next pass.
            string donor, family;
            int min, max;
            if (!Plan(name, s, out donor, out family, out min, out max))
                return false;
            if (donor != null)
            {
                if (!_bases.Contains(donor))
                    // the donor has no base property in this game
                    return false;
                _inherit.Invoke(null, new object[] { name, donor });
                _log.LogInfo("Base property: " + name + " (" + BiomeNames[_lastBiome] + ") like " + donor + ": " + Describe(name));
                return true;
            }
            // The family names a static field on BaseImplicits, so bleed_buildup reads
            // D_bleed_buildup.
            FieldInfo field = AccessTools.Field(_defs, "D_" + family);
            object found = field == null ? null : field.GetValue(null);
            if (found == null)
                return false;
            // Register takes the name, the definition, and the biome's level range as Plan set it.
            _register.Invoke(null, new object[] { name, found, min, max });
            _log.LogInfo("Base property: " + name + " (" + BiomeNames[_lastBiome] + "): " + Describe(name));
            return true;
        }

        // the base property the item has, its value text filled in, for the log
        private static string Describe(string name)
        {
            // Reads the first tuple of the item's list: Item1 is the definition with its Text, and
            // Item2 and Item3 are the levels. {0} in the text becomes the range, so levels 5 and 8
            // appear as 5-8; an empty or missing list gives ?.
            IList list = _bases[name] as IList;
            if (list == null || list.Count == 0)
                return "?";
            object span = list[0];
            Type tuple = span.GetType();
            object def = tuple.GetField("Item1").GetValue(span);
            string text = def == null ? null : def.GetType().GetField("Text").GetValue(def) as string;
            object min = tuple.GetField("Item2").GetValue(span);
            object max = tuple.GetField("Item3").GetValue(span);
            return (text ?? "?").Replace("{0}", min + "-" + max);
        }

        /// <summary>
        /// Holds the biome chosen by the latest Plan call, which Give reads for its log line; it is
        /// valid only right after Plan returned true.
        /// </summary>
        private static int _lastBiome;

        // Which donor to copy, or failing that which BaseImplicits.D_* definition to use, at which level.
        private static bool Plan(string name, ItemDrop.ItemData.SharedData s, out string donor, out string family, out int min, out int max)
        {
            // Returns false when the item is not a weapon, worn piece or trinket, when it cannot
            // be placed, or when it has no donor or family. On true, exactly one of donor and
            // family is set, and min and max are used only with a family.
            donor = null;
            family = null;
            min = 0;
            max = 0;
            ItemDrop.ItemData.ItemType type = s.m_itemType;
            string lower = name.ToLowerInvariant();
            // quivers are given theirs by GiveQuiver
            if (lower.Contains("quiver"))
                return false;
            string[] trinkets = null;
            // The trinket item type is compared by its name string rather than by an enum member.
            if (lower.Contains("trinket") || type.ToString() == "Trinket")
                trinkets = Trinkets;
            // Worn covers the helmet, chest, legs and shoulder (cape) slots; weapons include
            // shields and ammo, plus any name containing throwing or shuriken whatever its type.
            bool worn = type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
            bool weapon = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Ammo
                || lower.Contains("throwing") || lower.Contains("shuriken");
            if (trinkets == null && !worn && !weapon)
                return false;
            // Placement order is the name, a known item or material, the recipe, then the closest
            // vanilla stats, then set siblings; worn IT_ pieces are afterwards raised to their
            // set's highest biome.
            int biome = BiomeOf(name, 0);
            if (biome <= 0)
                biome = NearestBiome(name, s);
            // neither the name nor the recipe nor the stats place it: its set may
            if (biome <= 0)
                biome = SetBiome(name);
            if (worn && name.StartsWith("IT_", StringComparison.Ordinal))
                biome = TraderSetBiome(name, biome);
            if (biome <= 0)
            {
                Skip(name, "its biome is unknown");
                return false;
            }
            // Clamped to 8; the biome's row in Ranges gives the default levels, for example 8-12
            // for Swamp.
            biome = _lastBiome = Math.Min(Ranges.Length - 1, biome);
            min = Ranges[biome][0];
            max = Ranges[biome][1];
            if (trinkets != null || worn)
            {
                // The trinket test comes before the worn test, so a worn piece whose name contains
                // trinket copies a trinket donor.
                donor = trinkets != null ? FirstPresent(trinkets, biome) : ArmourDonor(type, s, biome);
                if (donor == null)
                    Skip(name, "no Path of Valheiman item of its kind to copy");
                return donor != null;
            }
            if (type == ItemDrop.ItemData.ItemType.Ammo)
            {
                // An elemental arrow gets its element's family at fixed levels 9-15. Otherwise the
                // arrow gets stagger_buildup at a coarser level: biomes 1-3 use row 2, biomes 4-5
                // use row 4, and biome 6 and up use row 6, so a biome 5 arrow gets 9-15 and a
                // biome 8 arrow 12-20. A spirit or lightning arrow gets stagger_buildup at 9-15.
                string element = Element(s);
                family = element == "poison" ? "poison_arrow" : element == "frost" ? "frost_arrow" : element == "fire" ? "fire_arrow" : "stagger_buildup";
                int level = biome <= 3 ? 2 : (biome <= 5 ? 4 : 6);
                min = element == null ? Ranges[level][0] : 9;
                max = element == null ? Ranges[level][1] : 15;
                return true;
            }
            // weapons: what the item's skill and damage say
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            // Names containing dual or _2h are treated as one-handed when choosing between the
            // area and buildup families.
            bool dual = lower.Contains("dual") || lower.Contains("_2h");
            switch (s.m_skillType)
            {
                // For swords, clubs and axes, an item that is two-handed and not dual gets the
                // area or break family; a TwoHandedWeapon sword gives attack_area, a dual one
                // break_buildup.
                case Skills.SkillType.Swords: family = twoHanded && !dual ? "attack_area" : "break_buildup"; return true;
                case Skills.SkillType.Knives: family = "ailment_buildup"; return true;
                case Skills.SkillType.Clubs: family = twoHanded && !dual ? "slam_area" : "stagger_buildup"; return true;
                case Skills.SkillType.Polearms: family = "stagger_buildup"; return true;
                case Skills.SkillType.Spears: family = "bleed_buildup"; return true;
                case Skills.SkillType.Axes: family = twoHanded && !dual ? "break_buildup" : "bleed_buildup"; return true;
                case Skills.SkillType.Unarmed: family = "attack_cost"; return true;
                case Skills.SkillType.Pickaxes: family = "tool_cost"; return true;
                // Shields pick their family by name: buckler first, then tower, and block_stamina
                // otherwise.
                case Skills.SkillType.Blocking: family = lower.Contains("buckler") ? "parry_stamina" : lower.Contains("tower") ? "block_cost" : "block_stamina"; return true;
                // Slingshots get a family; other bows copy the nearest bow donor at or below their
                // biome.
                case Skills.SkillType.Bows: if (lower.Contains("slingshot")) { family = "projectile_speed"; return true; } donor = FirstPresent(Bows, biome); return donor != null;
                // Crossbows of biome 6 and up copy a fixed vanilla crossbow, and lower ones get
                // bolt_stagger; the crossbow donor is checked against bases only later, in Give.
                case Skills.SkillType.Crossbows: if (biome >= 8) donor = "CrossbowGold"; else if (biome == 7) donor = "CrossbowRipper"; else if (biome == 6) donor = "CrossbowArbalest"; else family = "bolt_stagger"; return true;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                {
                    // Damage decides first, and only when Element returns null does the name
                    // decide; a spirit element therefore skips the name check and ends on
                    // projectile_speed.
                    string element = Element(s) ?? (lower.Contains("fire") ? "fire" : lower.Contains("ice") || lower.Contains("frost") ? "frost" : lower.Contains("poison") ? "poison" : lower.Contains("lightning") ? "lightning" : null);
                    switch (element)
                    {
                        case "lightning": family = "shock_buildup"; return true;
                        case "poison": family = "poison_buildup"; return true;
                        case "frost": family = "chill_buildup"; return true;
                        case "fire": family = "fire_area"; return true;
                    }
                    family = "projectile_speed";
                    return true;
                }
                default:
                    // a skill of a mod's own: the name, then the damage types say what it is
                    if (!Enum.IsDefined(typeof(Skills.SkillType), s.m_skillType))
                    {
                        // A skill value outside SkillType belongs to a mod; the name is tried
                        // before the damage split.
                        family = NamedFamily(lower) ?? DamageFamily(s, twoHanded && !dual);
                        if (family == null)
                            Skip(name, "its skill is the mod's own and it deals no damage to compare");
                        return family != null;
                    }
                    // A known skill not handled above still gives shields their block family; any
                    // other item is refused without a log line.
                    if (type == ItemDrop.ItemData.ItemType.Shield)
                    {
                        family = lower.Contains("buckler") ? "parry_stamina" : lower.Contains("tower") ? "block_cost" : "block_stamina";
                        return true;
                    }
                    return false;
            }
        }

        // a family the item's name gives away
        private static string NamedFamily(string lower)
        {
            // Checked in this order, so a name containing both throwing and scythe gets
            // ailment_buildup.
            if (lower.Contains("throwing") || lower.Contains("shuriken")) return "ailment_buildup";
            if (lower.Contains("chakram")) return "bleed_buildup";
            if (lower.Contains("scythe")) return "attack_area";
            return null;
        }

        // what the damage types say
        private static string DamageFamily(ItemDrop.ItemData.SharedData s, bool two)
        {
            // Physical damage decides first: blunt when it is positive and not below slash or
            // pierce, then pierce when it beats slash, then slash. Blunt 20 with slash 20 gives
            // the blunt family, and pierce 20 with slash 20 gives the slash family. With no
            // physical damage the element decides, and spirit or no element gives null.
            HitData.DamageTypes d = s.m_damages;
            if (d.m_blunt > 0 && d.m_blunt >= d.m_slash && d.m_blunt >= d.m_pierce) return two ? "slam_area" : "stagger_buildup";
            if (d.m_pierce > 0 && d.m_pierce > d.m_slash) return "bleed_buildup";
            if (d.m_slash > 0) return two ? "attack_area" : "break_buildup";
            string element = Element(s);
            switch (element)
            {
                case "lightning": return "shock_buildup";
                case "poison": return "poison_buildup";
                case "frost": return "chill_buildup";
                case "fire": return "fire_area";
            }
            return null;
        }

        // worn gear: capes by biome; mage gear by its eitr regeneration; the rest heavy or
        // medium by its movement penalty
        private static string ArmourDonor(ItemDrop.ItemData.ItemType type, ItemDrop.ItemData.SharedData s, int biome)
        {
            // A cape with eitr regeneration at biome 8 copies CapeDeepNorthMage when that item has
            // a base property; any other cape takes the nearest cape row.
            if (type == ItemDrop.ItemData.ItemType.Shoulder)
                return s.m_eitrRegenModifier > 0 && biome >= 8 && _bases.Contains("CapeDeepNorthMage") ? "CapeDeepNorthMage" : FirstPresent(Capes, biome);
            // Other pieces with eitr regeneration try the mage table for the exact biome; slots
            // other than legs and chest use the helmet table.
            if (s.m_eitrRegenModifier > 0)
            {
                string[] magic = type == ItemDrop.ItemData.ItemType.Legs ? MageLegs : type == ItemDrop.ItemData.ItemType.Chest ? MageChest : MageHelmet;
                if (magic[biome] != null && _bases.Contains(magic[biome]))
                    return magic[biome];
            }
            // A movement modifier of -0.04 or lower picks heavy; at biome 3, a chest with -0.05
            // gets ArmorIronChest and one with -0.02 gets ArmorRootChest, when present.
            string[] tables = s.m_movementModifier <= -0.04f
                ? (type == ItemDrop.ItemData.ItemType.Legs ? HeavyLegs : type == ItemDrop.ItemData.ItemType.Chest ? HeavyChest : HeavyHelmet)
                : (type == ItemDrop.ItemData.ItemType.Legs ? MediumLegs : type == ItemDrop.ItemData.ItemType.Chest ? MediumChest : MediumHelmet);
            return FirstPresent(tables, biome);
        }

        // the element carrying most of the item's damage, when it is at least a third of the physical damage
        private static string Element(ItemDrop.ItemData.SharedData s)
        {
            HitData.DamageTypes d = s.m_damages;
            // Fire, frost, poison, lightning and spirit are compared in that order, and a later
            // element must be strictly larger to win, so a tie keeps the earlier one. The winner
            // counts when three times its value reaches the physical total: slash 30 with fire 10
            // gives fire, and with fire 9 gives null. With no physical damage, any positive
            // element wins.
            float total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce, best = 0;
            string element = null;
            Pick(d.m_fire, "fire", ref best, ref element);
            Pick(d.m_frost, "frost", ref best, ref element);
            Pick(d.m_poison, "poison", ref best, ref element);
            Pick(d.m_lightning, "lightning", ref best, ref element);
            Pick(d.m_spirit, "spirit", ref best, ref element);
            return best > 0 && best * 3 >= total ? element : null;
        }

        private static void Pick(float value, string name, ref float best, ref string element)
        {
            if (value > best)
            {
                best = value;
                element = name;
            }
        }

        // ---------------- sizing ----------------

        // an item named after a biome; otherwise the metal a modded item's name names
        private static int NameHint(string name)
        {
            // Biome words are checked before metals, deepest biome first, so a name containing
            // swamp and silver gives 3 and one containing ashland and mountain gives 7.
            string lower = name.ToLowerInvariant();
            if (lower.Contains("deepnorth")) return 8;
            if (lower.Contains("ashland")) return 7;
            if (lower.Contains("mistland")) return 6;
            if (lower.Contains("plains")) return 5;
            if (lower.Contains("mountain")) return 4;
            if (lower.Contains("swamp")) return 3;
            if (lower.Contains("blackforest")) return 2;
            if (lower.Contains("meadows")) return 1;
            return MetalHint(name, lower);
        }

        // modded names only: some vanilla prefabs carry the metal word of another biome's item
        private static int MetalHint(string name, string lower)
        {
            if (!Modded(name))
                return 0;
            // Metals are checked in descending biome order, so a name containing silver and iron
            // gives 4; copper and bronze both give 2.
            if (lower.Contains("flametal")) return 7;
            if (lower.Contains("blackmetal")) return 5;
            if (lower.Contains("silver")) return 4;
            if (lower.Contains("iron")) return 3;
            if (lower.Contains("bronze") || lower.Contains("copper")) return 2;
            return 0;
        }

        // an item Path of Valheiman defines: its row in the donor tables, or the biome whose
        // level range its base property has
        private static int VanillaBiome(string name)
        {
            // Falls back to matching the first tuple's min and max exactly against Ranges: a base
            // of 8-12 gives 3, while a range that matches no row gives 0.
            int known;
            if (DonorBiome.TryGetValue(name, out known))
                return known;
            IList list = _bases[name] as IList;
            if (list == null || list.Count == 0)
                return 0;
            object span = list[0];
            Type tuple = span.GetType();
            int min = (int)tuple.GetField("Item2").GetValue(span), max = (int)tuple.GetField("Item3").GetValue(span);
            for (int biome = 1; biome < Ranges.Length; biome++)
                if (Ranges[biome][0] == min && Ranges[biome][1] == max)
                    return biome;
            return 0;
        }

        /// <summary>
        /// depth counts recipe levels, and past 5 the recursion stops; each result is memoized for
        /// the current pass.
        /// </summary>
        private static int BiomeOf(string name, int depth)
        {
            int biome;
            if (_memo.TryGetValue(name, out biome))
                return biome;
            // Direct sources come first: the name, then the row or range of a passive-tree item,
            // then the material list; TryGetValue leaves 0 when the name is none of these.
            biome = NameHint(name);
            if (biome == 0 && !Modded(name) && _bases.Contains(name))
                biome = VanillaBiome(name);
            if (biome == 0 && !Materials.TryGetValue(name, out biome))
                biome = 0;
            // Storing the direct value before recursing means a recipe cycle that leads back to
            // this name reads 0 instead of recursing again.
            _memo[name] = biome;
            if (biome > 0 || depth > 5)
                return biome;
            List<Recipe> recipes;
            if (Recipes().TryGetValue(name, out recipes))
                foreach (Recipe recipe in recipes)
                {
                    if (recipe.m_resources == null)
                        continue;
                    // A recipe's biome is its hardest ingredient, and across recipes the easiest
                    // result wins. One recipe needing Wood and Iron gives 3, another needing
                    // Bronze gives 2, so the item is 2; ingredients that cannot be placed count as
                    // 0.
                    int hardest = 0;
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                        if (requirement != null && requirement.m_resItem != null)
                            hardest = Math.Max(hardest, BiomeOf(requirement.m_resItem.gameObject.name, depth + 1));
                    if (hardest > 0 && (biome == 0 || hardest < biome))
                        biome = hardest;
                }
            _memo[name] = biome;
            return biome;
        }

        /// <summary>
        /// Built once per pass on first use, indexing enabled recipes by the prefab they produce;
        /// an item may have several recipes.
        /// </summary>
        private static Dictionary<string, List<Recipe>> Recipes()
        {
            if (_recipes != null)
                return _recipes;
            _recipes = new Dictionary<string, List<Recipe>>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || !recipe.m_enabled)
                    continue;
                string produced = recipe.m_item.gameObject.name;
                List<Recipe> list;
                if (!_recipes.TryGetValue(produced, out list))
                    list = _recipes[produced] = new List<Recipe>();
                list.Add(recipe);
            }
            return _recipes;
        }

        // an item the name and recipe don't place: the vanilla item of the same type and skill
        // closest in its main stat
        private static int NearestBiome(string name, ItemDrop.ItemData.SharedData s)
        {
            // Compares only vanilla items in bases with the same item type and skill, and only
            // those that VanillaBiome can place. The smallest absolute difference in Stat wins,
            // with the first one found kept on a tie; armour 30 against 28 at biome 4 and 34 at
            // biome 5 gives 4. A Stat of 0 or less gives 0.
            float wanted = Stat(s);
            if (wanted <= 0)
                return 0;
            float best = float.MaxValue;
            int found = 0;
            foreach (object key in _bases.Keys)
            {
                string other = key as string;
                if (other == null || Modded(other))
                    continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(other);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;
                ItemDrop.ItemData.SharedData o = drop.m_itemData.m_shared;
                if (o.m_itemType != s.m_itemType || o.m_skillType != s.m_skillType)
                    continue;
                int biome = VanillaBiome(other);
                float distance = Math.Abs(Stat(o) - wanted);
                if (biome > 0 && distance < best)
                {
                    best = distance;
                    found = biome;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns armour for worn slots, block power for shields, and the sum of all nine damage
        /// types for anything else.
        /// </summary>
        private static float Stat(ItemDrop.ItemData.SharedData s)
        {
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Helmet || s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                || s.m_itemType == ItemDrop.ItemData.ItemType.Legs || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                return s.m_armor;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return s.m_blockPower;
            HitData.DamageTypes d = s.m_damages;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }
    }
}
