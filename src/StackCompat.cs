/*
 * Keeps items of the type in Utility at a stack size of one after another mod's stacking pass
 * raises it. Apply patches that pass, ApplyItemChanges, with Remember as the prefix and Restore as
 * the postfix. It also calls Restore whenever the setting changes. Remember records each matching
 * prefab's max stack size in Original the first time that prefab is seen. Restore writes back only
 * recorded sizes of one or less, so items that already stacked keep the changed value.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // ItemStacksRewrite can make utility items (rings, belts, quivers) stack, and
    // Path of Valheiman then shows them without their rarity background. This
    // remembers the utility stack sizes before ItemStacksRewrite applies its
    // changes and puts the single ones back afterwards.
    internal static class StackCompat
    {
        /// <summary>
        /// Cast to ItemDrop.ItemData.ItemType; both Remember and Restore filter prefabs on it.
        /// </summary>
        private const int Utility = 18;
        private static ConfigEntry<bool> _keepSingle;
        private static ManualLogSource _log;
        private static bool _told;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            var type = AccessTools.TypeByName("ItemStacksRewrite.ItemStacksRewrite");
            if (type == null)
            {
                return;
            }

            _log = log;
            _keepSingle = config.Bind("ItemStacksRewrite", "Keep gear single", true,
                "On: rings, belts, quivers and other utility gear stay one per slot. ItemStacksRewrite's " +
                "utility stacking with its stack multiplier made them two per slot, and Path of Valheiman " +
                "then showed them as plain items without their rarity background. Off: ItemStacksRewrite " +
                "decides. Turning it off takes effect at the next start.");

            var apply = AccessTools.Method(type, "ApplyItemChanges");
            if (apply == null)
            {
                log.LogError("ItemStacksRewrite's ApplyItemChanges not found. ItemStacksRewrite may have "
                             + "changed. Utility gear may stack.");
                return;
            }

            harmony.Patch(apply,
                prefix: new HarmonyMethod(typeof(StackCompat), nameof(Remember)),
                postfix: new HarmonyMethod(typeof(StackCompat), nameof(Restore)));
            // Turning the setting on reapplies the recorded sizes at once. Turning it off undoes
            // nothing here, because Restore returns immediately; ApplyItemChanges decides again
            // when it next runs.
            _keepSingle.SettingChanged += (_, __) => Restore();
            log.LogInfo("ItemStacksRewrite keeps utility gear single ([ItemStacksRewrite] Keep gear single).");
        }

        // Stack sizes before ItemStacksRewrite changed them, by prefab name.
        private static readonly Dictionary<string, int> Original = new Dictionary<string, int>();

        private static void Remember()
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            foreach (var item in db.m_items)
            {
                var shared = Shared(item);
                if (shared != null && shared.m_itemType == (ItemDrop.ItemData.ItemType)Utility
                    && !Original.ContainsKey(item.name))
                {
                    Original[item.name] = shared.m_maxStackSize;
                }
            }
        }

        private static void Restore()
        {
            var db = ObjectDB.instance;
            if (db == null || _keepSingle == null || !_keepSingle.Value)
            {
                return;
            }

            int changed = 0;
            foreach (var item in db.m_items)
            {
                var shared = Shared(item);
                if (shared == null || shared.m_itemType != (ItemDrop.ItemData.ItemType)Utility
                    || !Original.TryGetValue(item.name, out int vanilla) || vanilla > 1)
                {
                    continue;
                }

                if (shared.m_maxStackSize != vanilla)
                {
                    shared.m_maxStackSize = vanilla;
                    changed++;
                }
            }

            // _told limits this message to once per run, however often Restore runs.
            if (changed > 0 && !_told)
            {
                _told = true;
                _log.LogInfo("ItemStacksRewrite: " + changed + " utility items (rings, belts, quivers...) " +
                             "are one per slot again.");
            }
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            // Returns null for a missing prefab, ItemDrop or item data, and callers skip those
            // items.
            return drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
        }
    }
}
