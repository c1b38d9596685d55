/*
 * Patches QuickStackStore so that, while the setting is on, its moving, sorting and trash actions
 * do nothing, nothing counts as trash-flagged, and its inventory buttons are deactivated.
 * RuneheimQOL's InvActions.Movable is patched so that items QuickStackStore has favorited are not
 * moved. Apply runs only when both plugins are loaded. It binds the setting and sends each target
 * through Patch, which counts successes and records every unfound target in Missing for one
 * warning. Each patch method reads _enabled when it runs, so turning the setting on or off takes
 * effect without a restart.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.UI;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// With both Quick Stack Store and Runeheim QOL installed: while the setting is on, Quick Stack Store
    /// only locks slots and items (its favorites). Its quick stack, store all, take all, restock, sort and
    /// trash do nothing, nothing is flagged as trash, and its inventory buttons are hidden the next time
    /// the inventory opens. Runeheim QOL's moves leave items Quick Stack Store has locked where they are.
    /// Off: both mods work as before.
    /// </summary>
    internal static class QuickStackLockOnly
    {
        /// <summary>
        /// BepInEx plugin GUIDs; Apply looks up both in Chainloader.PluginInfos before doing
        /// anything.
        /// </summary>
        private const string QuickStackGuid = "goldenrevolver.quick_stack_store";
        private const string RuneheimQolGuid = "daytreee.runeheimqol";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static Harmony _harmony;
        /// <summary>
        /// QuickStackStore's per-player config lookup and its favorite test, which KeepLocked calls
        /// by reflection.
        /// </summary>
        private static MethodInfo _getConfig;
        private static MethodInfo _isLocked;
        /// <summary>
        /// Set after the first failure in KeepLocked, which then leaves Movable's result alone.
        /// </summary>
        private static bool _lockFailed;
        /// <summary>
        /// Number of patches applied, reported in Apply's log line.
        /// </summary>
        private static int _patched;

        /// <summary>
        /// Field names on QuickStackStore.ButtonRenderer whose buttons HideButtons deactivates.
        /// </summary>
        private static readonly string[] ButtonFields =
        {
            "favoritingTogglingButton",      // lock mode; locking itself stays
            "quickStackAreaButton",          // quick stack area
            "sortInventoryButton",           // sort player inventory
            "restockAreaButton",             // pull from area
            "quickStackToContainerButton",   // quick stack to open container
            "storeAllButton",                // store all in open container
            "sortContainerButton",           // sort open container
            "restockFromContainerButton"     // pull from open container
        };
        /// <summary>
        /// Buttons keeps only the fields that were found and usable; Missing collects every target
        /// not found or not patched.
        /// </summary>
        private static readonly List<FieldInfo> Buttons = new List<FieldInfo>();
        private static readonly List<string> Missing = new List<string>();

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Without both plugins nothing is bound or patched.
            if (!Chainloader.PluginInfos.ContainsKey(QuickStackGuid) || !Chainloader.PluginInfos.ContainsKey(RuneheimQolGuid))
                return;
            _log = log;
            _harmony = harmony;
            _enabled = config.Bind("Quick Stack Store", "Only slot locking with Runeheim QOL", true,
                "With Runeheim QOL installed, Quick Stack Store only locks slots and items (its favorites). Its quick stack, store all, "
                + "take all, restock, sort and trash, with their keys, do nothing, and all its inventory buttons are hidden, the lock mode "
                + "button too (lock with its modifier key, Alt by default, and a click); Runeheim QOL's Sort, Pull and Store do that work "
                + "and leave locked slots and items where they are. Holding the use key on a chest and the Take all button work as in "
                + "Valheim. Off: both mods work as before. Actions follow the setting at once, the buttons the next time the inventory "
                + "opens.");

            // all of QSS's own moving and taking
            var skip = new[]
            {
                new[] { "QuickStackStore.QuickStackModule", "DoQuickStack" },
                new[] { "QuickStackStore.RestockModule", "DoRestock" },
                new[] { "QuickStackStore.SortModule", "DoSort" },
                new[] { "QuickStackStore.SortModule", "SortPlayerInv" },
                new[] { "QuickStackStore.SortModule", "SortContainer" },
                new[] { "QuickStackStore.SortModule", "SortInternal" },
                new[] { "QuickStackStore.StoreTakeAllModule", "DoStoreAllWithKeybind" }, // store all by key
                new[] { "QuickStackStore.StoreTakeAllModule", "DoTakeAllWithKeybind" },
                new[] { "QuickStackStore.StoreTakeAllModule", "StoreAllItemsInOrder" },
                new[] { "QuickStackStore.StoreTakeAllModule", "TakeAllItemsInOrder" },
                new[] { "QuickStackStore.TrashModule", "AttemptQuickTrash" },        // trash by key
                new[] { "QuickStackStore.TrashModule", "DoQuickTrash" },
                new[] { "QuickStackStore.TrashModule", "TrashOrTrashFlagItem" },
                new[] { "QuickStackStore.TrashModule", "TrashItem" },
                new[] { "QuickStackStore.TrashModule+TrashItemsPatches", "UpdateTrashCanUI" },
                new[] { "QuickStackStore.TrashModule+TrashItemsPatches", "UpdateItemDrag_Postfix" }
            };
            foreach (var m in skip)
            {
                // Skip is named as a string and resolved on this class when the HarmonyMethod is
                // built.
                Patch(m[0], m[1], prefix: "Skip");
            }
            // take all with the use key on a chest / stack all: let Valheim's own move run
            Patch("QuickStackStore.StackAllPatch", "ContainerStackAllPatch", prefix: "LetGameRun");
            // These targets are QuickStackStore's own handlers; LetGameRun makes them report true
            // without running their body.
            Patch("QuickStackStore.TakeAllPatch", "ContextSensitiveTakeAll", prefix: "LetGameRun");
            // never flag anything as trash
            Patch("QuickStackStore.UserConfig", "IsItemNameConsideredTrashFlagged", postfix: "NotTrash");
            // Postfixes: the lookups still run, but while the setting is on their answer is
            // replaced by false.
            Patch("QuickStackStore.UserConfig", "IsItemNameLiterallyTrashFlagged", postfix: "NotTrash");

            // the buttons, every open of the inventory
            var rendererType = AccessTools.TypeByName("QuickStackStore.ButtonRenderer");
            // Without the ButtonRenderer type no button fields are collected or reported, and the
            // update postfix then hides nothing.
            if (rendererType != null)
            {
                foreach (string f in ButtonFields)
                {
                    FieldInfo field = AccessTools.Field(rendererType, f);
                    // Only static fields of a Button type are kept, because HideButtons reads them
                    // with a null target.
                    if (field != null && field.IsStatic && typeof(Button).IsAssignableFrom(field.FieldType))
                        Buttons.Add(field);
                    else
                        Missing.Add("ButtonRenderer." + f);
                }
            }
            // The postfix follows each button update, so the buttons are deactivated again every
            // time QuickStackStore updates them.
            Patch("QuickStackStore.ButtonRenderer+MainButtonUpdate", "UpdateInventoryGuiButtons", postfix: "HideButtons");

            // Runeheim QOL leaves locked items alone
            var configType = AccessTools.TypeByName("QuickStackStore.UserConfig");
            _getConfig = configType == null ? null : AccessTools.Method(configType, "GetPlayerConfig", new[] { typeof(long) });
            _isLocked = configType == null ? null : AccessTools.Method(configType, "IsItemNameOrSlotFavorited", new[] { typeof(ItemDrop.ItemData) });
            // KeepLocked invokes GetPlayerConfig without an instance, so it must be static;
            // without both methods Movable is not patched.
            if (_getConfig == null || !_getConfig.IsStatic || _isLocked == null)
                Missing.Add("UserConfig.GetPlayerConfig / IsItemNameOrSlotFavorited");
            else
                Patch("RuneheimQOL.InvActions", "Movable", postfix: "KeepLocked");

            log.LogInfo("Quick Stack Store only locks slots and items; Runeheim QOL sorts, pulls and stores and leaves locked ones alone ("
                + _patched + " patches, [Quick Stack Store] Only slot locking with Runeheim QOL = " + _enabled.Value + ").");
            // The single warning lists every target not found; each of those keeps its unpatched
            // behaviour.
            if (Missing.Count > 0)
                log.LogWarning("Not found: " + string.Join(", ", Missing.ToArray())
                    + ". Quick Stack Store or Runeheim QOL may have changed; those parts keep working as before.");
        }

        /// <summary>
        /// Finds the method by type and name and patches it with the named methods of this class. A
        /// missing type or method, or a throw while patching, adds the target to Missing instead of
        /// stopping Apply.
        /// </summary>
        private static void Patch(string typeName, string methodName, string prefix = null, string postfix = null)
        {
            try
            {
                Type t = AccessTools.TypeByName(typeName);
                MethodInfo m = t == null ? null : AccessTools.Method(t, methodName);
                if (m == null)
                {
                    Missing.Add(typeName + "." + methodName);
                    return;
                }
                _harmony.Patch(m,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(QuickStackLockOnly), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(QuickStackLockOnly), postfix));
                // Counted only when patching did not throw.
                _patched++;
            }
            catch (Exception ex)
            {
                Missing.Add(typeName + "." + methodName);
                _log.LogError("Could not patch " + typeName + "." + methodName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A prefix returning false skips the patched method, so while the setting is on each
        /// skipped method does nothing; while it is off they run.
        /// </summary>
        private static bool Skip() { return !_enabled.Value; }

        private static bool LetGameRun(ref bool __result)
        {
            if (!_enabled.Value)
                return true;
            __result = true; // the game's own move runs
            return false;    // QSS's own handling is skipped
        }

        /// <summary>
        /// Postfix; with the setting off the lookup's own answer stands.
        /// </summary>
        private static void NotTrash(ref bool __result)
        {
            if (_enabled.Value)
                __result = false;
        }

        /// <summary>
        /// Deactivates each collected button that is active; with the setting off, buttons are left
        /// as they are.
        /// </summary>
        private static void HideButtons()
        {
            if (!_enabled.Value)
                return;
            foreach (FieldInfo f in Buttons)
            {
                var b = f.GetValue(null) as Button;
                if (b != null && b.gameObject.activeSelf)
                    b.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Postfix on Movable, where __0 is the player and __1 the item. Only a true result is
        /// checked, so this can turn movable into not movable but never the reverse.
        /// </summary>
        private static void KeepLocked(Player __0, ItemDrop.ItemData __1, ref bool __result)
        {
            if (!__result || !_enabled.Value || __0 == null || __1 == null || _lockFailed)
                return;
            try
            {
                // The config is looked up by player ID, so that player's own locks are read; a
                // null config leaves the item movable.
                object cfg = _getConfig.Invoke(null, new object[] { __0.GetPlayerID() });
                if (cfg != null && (bool)_isLocked.Invoke(cfg, new object[] { __1 }))
                    __result = false;
            }
            catch (Exception ex)
            {
                _lockFailed = true; // once, not every frame
                // The full exception is logged this one time.
                _log.LogError("Could not read Quick Stack Store's locks for Runeheim QOL; Runeheim QOL moves locked items too: " + ex);
            }
        }
    }
}
