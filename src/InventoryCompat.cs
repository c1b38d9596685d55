using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Compatibility with other inventory mods:
    //   Quick Stack Store treats Path of Valheiman's slots as equip slots, so its sort, quick stack,
    //     store all and restock leave them alone.
    //   The backpack is kept at least at the game's 4 rows plus [Inventory] Extra backpack rows.
    internal static class InventoryCompat
    {
        private static ConfigEntry<bool> _leaveCells;
        private static ConfigEntry<int> _extraRows;
        private static ConfigEntry<bool> _manageRows;
        // PoV's EquipRows.IsCell
        private static Func<Player, Vector2i, bool> _isCell;

        private static MethodInfo _savedValue;

        // The game's backpack rows
        private const int VanillaRows = 4;
        // Most rows the backpack is grown to
        private const int MaxRows = 9;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            ApplyQuickStack(harmony, config, log);
            ApplyRows(harmony, config, log);
        }

        // --- QSS leaves PoV's slots alone ---
        private static void ApplyQuickStack(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Nothing to do without both Quick Stack Store and Path of Valheiman
            var support = AccessTools.TypeByName("QuickStackStore.CompatibilitySupport");
            // The setting is bound only when both mods are present, and PovCellIsEquipSlot is
            // patched only after it exists.
            var equipRows = AccessTools.TypeByName("PassiveTree.Gear.EquipRows");
            if (support == null || equipRows == null) return;
            _leaveCells = config.Bind("Quick Stack Store", "Leave Path of Valheiman slots alone", true,
                "On: sort, quick stack, store all and restock never move or take items in Path of "
                + "Valheiman's equipment, tool, potion, food, arrow, purse and key slots. Off: Quick Stack "
                + "Store treats those slots as backpack slots, as before. Applies at once.");
            var qss = AccessTools.Method(support, "InternalIsEquipOrQuickSlot");
            var isCell = AccessTools.Method(equipRows, "IsCell", new[] { typeof(Player), typeof(Vector2i) });
            if (qss == null || isCell == null)
            {
                log.LogError("Quick Stack Store's InternalIsEquipOrQuickSlot or Path of Valheiman's "
                    + "EquipRows.IsCell not found. One of them may have changed. Quick Stack Store may "
                    + "still touch Path of Valheiman's slots.");
                return;
            }
            // A typed delegate spares a reflection Invoke on every slot QSS asks about.
            _isCell = (Func<Player, Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Player, Vector2i, bool>), isCell);
            harmony.Patch(qss, postfix: new HarmonyMethod(typeof(InventoryCompat), nameof(PovCellIsEquipSlot)));
            log.LogInfo("Quick Stack Store leaves Path of Valheiman's slots alone.");
        }

        // PoV's cells in the local player's inventory count as QSS's equip slots too
        private static void PovCellIsEquipSlot(int __0, Vector2i __2, ref bool __result)
        {
            // A slot QSS already counts stays counted. The setting is read on each call, which is
            // why a change applies at once.
            if (__result || !_leaveCells.Value) return;
            var player = Player.m_localPlayer;
            var inv = player == null ? null : player.GetInventory();
            // The first argument must equal the local player's inventory height. Otherwise QSS's
            // own answer stands.
            if (inv == null || inv.GetHeight() != __0) return;
            if (_isCell(player, __2)) __result = true;
        }

        private static void ApplyRows(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _manageRows = config.Bind("Inventory", "Manage backpack rows", true,
                "On: Path of Draneza Fixes keeps the backpack at least as big as Extra backpack rows asks. "
                + "Off: it never changes the backpack size, so the game and other mods (for example "
                + "Runeheim UI's inventory size) decide alone. Applies at once.");
            _extraRows = config.Bind("Inventory", "Extra backpack rows", 1, new ConfigDescription(
                "Rows added to the game's own 4 backpack rows (8 slots each) for your characters. Path "
                + "of Valheiman's equipment rows move down below them. A row bought from a trader still "
                + "adds on top. Lowering this later does not take a row away from a character that has "
                + "it, so nothing falls out. 0 = as the game. Applies at once.",
                new AcceptableValueRange<int>(0, MaxRows - VanillaRows)));

            var setSize = AccessTools.Method(typeof(Player), nameof(Player.SetInventorySize));
            var onSpawn = AccessTools.Method(typeof(Player), nameof(Player.OnSpawned));
            _savedValue = AccessTools.Method(typeof(Player), nameof(Player.TryGetUniqueKeyValue));
            if (setSize == null || onSpawn == null || _savedValue == null)
            {
                log.LogError("Player.SetInventorySize, OnSpawned or TryGetUniqueKeyValue not found. "
                    + "The game may have changed. The extra backpack rows are off.");
                return;
            }
            // High priority, so later prefixes see the raised size
            harmony.Patch(setSize,
                prefix: new HarmonyMethod(typeof(InventoryCompat), nameof(AtLeastWantedRows)) { priority = Priority.VeryHigh });
            harmony.Patch(onSpawn,
                postfix: new HarmonyMethod(typeof(InventoryCompat), nameof(GrowOnSpawn)));
            // Either setting change resizes the local player's backpack at once.
            _extraRows.SettingChanged += (sender, args) => Grow(Player.m_localPlayer);
            _manageRows.SettingChanged += (sender, args) => Grow(Player.m_localPlayer);
            log.LogInfo(_manageRows.Value
                ? "Backpack rows follow [Inventory] Extra backpack rows."
                : "Backpack rows are left to the game and other mods ([Inventory] Manage backpack rows is off).");
        }

        /// <summary>
        /// With the default of 1 extra row, this gives 4 + 1 = 5 rows.
        /// </summary>
        private static int WantedRows() =>
            Mathf.Clamp(VanillaRows + _extraRows.Value, 0, MaxRows);

        // The local player's backpack (or any, while there is no local player) is never set below the wanted rows
        private static void AtLeastWantedRows(Player __instance, ref int rows)
        {
            if (!_manageRows.Value) return;
            // With no local player yet, every Player is raised. Once there is one, other players
            // keep the size they were given.
            if (Player.m_localPlayer == null || __instance == Player.m_localPlayer)
                rows = Math.Max(rows, WantedRows());
        }

        private static void GrowOnSpawn(Player __instance) => Grow(__instance);

        // Resizes the local player's backpack when its saved rows are fewer than wanted; the prefix
        // above raises the size to the wanted rows
        private static void Grow(Player player)
        {
            if (!_manageRows.Value || player == null || player != Player.m_localPlayer) return;
            var saved = SavedRows(player);
            // Saved rows 4 and wanted rows 5 give SetInventorySize(4), which the prefix raises to
            // 5. When the saved rows already reach the wanted rows nothing is called, so lowering
            // Extra backpack rows never shrinks a backpack.
            if (saved < WantedRows()) player.SetInventorySize(saved);
        }

        // The rows stored under the player's "invrows" key, else the game's own rows
        private static int SavedRows(Player player)
        {
            // args[1] receives the out value of TryGetUniqueKeyValue.
            var args = new object[] { "invrows", null };
            // A missing key or a value that is not a whole number gives the game's 4 rows.
            if ((bool)_savedValue.Invoke(player, args) && int.TryParse(args[1] as string, out var rows)) return rows;
            return VanillaRows;
        }
    }
}
