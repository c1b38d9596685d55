using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PathOfDranezaFixes
{
    // Path of Valheiman's runic crafting - the Rune Carver and its anvils - knows only
    // the player's own inventory. Craft From Containers counts items in nearby chests,
    // but only for stations it names. The counting is re-aimed here: chests, at that
    // mod's own range and filters, and only where it would let Craft From Containers
    // through - switched on and with prevent key not held. The Rune Carver's range is
    // unchanged. Applied only when Craft From Containers is installed.
    internal static class RuneCarverChests
    {
        internal const string CraftFromContainersGuid = "aedenthorn.CraftFromContainers";

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static MethodInfo _isTable;
        private static MethodInfo _nearDust;
        private static MethodInfo _nearby;
        private static MethodInfo _allowByKey;
        private static ConfigEntry<bool> _cfcEnabled;
        private static ConfigEntry<bool> _leaveOne;
        private static ConfigEntry<string> _format;
        private static bool _told;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Without Craft From Containers nothing is bound or patched, so the postfixes that
            // read these fields never run.
            if (!Chainloader.PluginInfos.ContainsKey(CraftFromContainersGuid))
                return;

            _log = log;
            _enabled = config.Bind("Craft From Containers", "Rune Carver uses chests", true,
                "Lets the Rune Carver count and use items in nearby chests, as other stations do with "
                + "Craft From Containers. Its own range, chest types, Leave One and prevent key apply. "
                + "Applies at once.");

            Type carver = AccessTools.TypeByName("PassiveTree.RuneCarverTable");
            Type anvil = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil");
            Type cfc = AccessTools.TypeByName("CraftFromContainers.BepInExPlugin");
            _isTable = carver == null ? null
                : AccessTools.Method(carver, "Is", new[] { typeof(CraftingStation) });
            _nearDust = anvil == null ? null
                : AccessTools.Method(anvil, "NearDust", new[] { typeof(Player), typeof(string) });
            _nearby = cfc == null ? null
                : AccessTools.Method(cfc, "GetNearbyContainers", new[] { typeof(Vector3) });
            _allowByKey = cfc == null ? null : AccessTools.Method(cfc, "AllowByKey");
            _cfcEnabled = Entry<bool>(cfc, "modEnabled");
            _leaveOne = Entry<bool>(cfc, "leaveOne");
            _format = Entry<string>(cfc, "resourceString");

            // The anvil lookup and the format are not required: without them anvils count as zero
            // and the default format is used.
            if (_isTable == null || _nearby == null || _allowByKey == null
                || _cfcEnabled == null || _leaveOne == null)
            {
                log.LogError("Path of Valheiman's Rune Carver or Craft From Containers' chest search was not "
                    + "found. The Rune Carver stays as it was.");
                return;
            }

            // Priority 0 runs these postfixes after the others, so a short count can
            // still be turned into having.
            harmony.Patch(AccessTools.Method(typeof(Player), "HaveRequirementItems"),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(RuneCarverChests), "Have")) { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
                postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(RuneCarverChests), "Show")) { priority = Priority.Last });
            log.LogInfo("Rune Carver counts nearby chests through Craft From Containers "
                + "([Craft From Containers] Rune Carver uses chests).");
        }

        private static ConfigEntry<T> Entry<T>(Type type, string name)
        {
            FieldInfo field = type == null ? null : AccessTools.Field(type, name);
            // This reads a static field. It gives null if the field is missing or holds another
            // entry type.
            return field == null ? null : field.GetValue(null) as ConfigEntry<T>;
        }

        // The local player at the Rune Carver, with Craft From Containers switched on
        // and its prevent key not held.
        private static bool AtTable(Player player)
        {
            // Only the local player counts chests, since the search is centred on this player's
            // position.
            if (!_enabled.Value || player == null || player != Player.m_localPlayer || !_cfcEnabled.Value)
                return false;

            CraftingStation station = player.GetCurrentCraftingStation();
            try
            {
                // These checks are made by reflection, and any failure counts as not at the table.
                return station != null && (bool)_isTable.Invoke(null, new object[] { station })
                    && (bool)_allowByKey.Invoke(null, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // What the nearby chests hold of that resource, less one per chest with Leave One.
        private static int InChests(Player player, string name)
        {
            List<Container> nearby;
            try
            {
                nearby = _nearby.Invoke(null, new object[] { player.transform.position }) as List<Container>;
            }
            catch (Exception)
            {
                return 0;
            }
            if (nearby == null)
                return 0;

            int count = 0;
            // With Leave One each chest keeps one of the item. For example, chests holding 5, 1
            // and 0 give 4 + 0 + 0 = 4.
            int keep = _leaveOne.Value ? 1 : 0;
            foreach (Container chest in nearby)
            {
                Inventory stored = chest == null ? null : chest.GetInventory();
                if (stored != null)
                    count += Math.Max(0, stored.CountItems(name) - keep);
            }
            return count;
        }

        // What the resource's own anvils hold.
        private static int AtAnvils(Player player, Piece.Requirement req)
        {
            if (_nearDust == null)
                return 0;
            try
            {
                // Anvils are looked up by the prefab's object name, while inventory and chests are
                // counted by the shared item name.
                return (int)_nearDust.Invoke(null, new object[] { player, req.m_resItem.gameObject.name });
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static int Count(Player player, Piece.Requirement req)
        {
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            return player.GetInventory().CountItems(name) + AtAnvils(player, req)
                + InChests(player, name);
        }

        // Turns a short count into having when inventory, anvils and chests together
        // cover every requirement. Discovery checks and one-ingredient recipes are left.
        private static void Have(Player __instance, Recipe piece, bool discover,
            int qualityLevel, int amount, ref bool __result)
        {
            // A result that is already true needs no help, and discovery checks are left to the
            // game.
            if (__result || discover || piece == null || piece.m_requireOnlyOneIngredient
                || !AtTable(__instance))
                return;

            try
            {
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req == null || req.m_resItem == null)
                        continue;
                    // An amount of zero or less counts as one craft. For example, 3 per craft at
                    // amount 2 gives 6.
                    int needed = req.GetAmount(qualityLevel) * Math.Max(1, amount);
                    // A requirement needing zero or less is skipped. One short requirement keeps
                    // the result false.
                    if (needed > 0 && Count(__instance, req) < needed)
                        return;
                }
            }
            catch (Exception)
            {
                // Any failure leaves the game's result unchanged.
                return;
            }

            __result = true;
            // This is logged once per session, not on every check.
            if (!_told)
            {
                _told = true;
                _log.LogInfo("Rune Carver: nearby chests cover " + piece.name + ".");
            }
        }

        // The requirement's figure comes from the inventory alone; write it again with
        // what the anvils and chests hold.
        private static void Show(Transform elementRoot, Piece.Requirement req, Player player,
            bool craft, int quality, int craftMultiplier)
        {
            if (!craft || req == null || req.m_resItem == null || elementRoot == null
                || !AtTable(player))
                return;

            try
            {
                int needed = req.GetAmount(quality) * Math.Max(1, craftMultiplier);
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int extra = InChests(player, name);
                // When the chests add nothing, the game's figure is left as it is, even if the
                // anvils hold some.
                if (needed <= 0 || extra <= 0)
                    return;

                Transform amount = elementRoot.Find("res_amount");
                TMP_Text text = amount == null ? null : amount.GetComponent<TMP_Text>();
                if (text == null)
                    return;

                int have = player.GetInventory().CountItems(name) + AtAnvils(player, req) + extra;
                // With no usable format from Craft From Containers, the figure is written as
                // have/needed. For example, 7 held of 6 needed shows "7/6".
                string format = _format == null || string.IsNullOrEmpty(_format.Value)
                    ? "{0}/{1}" : _format.Value;
                text.text = string.Format(format, have, needed);
                // The colour is set only once the need is covered; otherwise the game's colour
                // stays.
                if (have >= needed)
                    text.color = Color.white;
            }
            catch (Exception)
            {
            }
        }
    }
}
