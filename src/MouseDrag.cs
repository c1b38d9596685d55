/*
 * Keeps MouseTweaks' Ctrl + click from pulling items out of Path of Valheiman's special inventory
 * cells that were not clicked. A first-priority prefix on InventoryGrid.OnLeftDown records the
 * clicked slot and the frame. A prefix on MoveAndDrop.TryMove then lets a move through only if it
 * is for that slot in that same frame, or if it does not concern an occupied Path of Valheiman
 * cell in the local player's inventory. Otherwise it returns false and skips TryMove. Nothing is
 * patched unless both mods are loaded.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Stops MouseTweaks moving Path of Valheiman's slot items when the slot is only in
    /// the way beneath a Ctrl + click. With "Keep Path of Valheiman slots" on, an item in
    /// one of those slots is moved only when that slot itself was clicked.
    /// </summary>
    internal static class MouseDrag
    {
        private static ConfigEntry<bool> _keepCells;
        private static Func<Player, Vector2i, bool> _isCell;
        private static Func<InventoryGrid, GameObject, Vector2i> _buttonPos;
        private static ManualLogSource _log;
        /// <summary>
        /// Paired with _clickedFrame: a stored slot matches only in the frame where it was clicked.
        /// </summary>
        private static GameObject _clickedSlot;
        private static int _clickedFrame = -1;
        /// <summary>
        /// Count of moves skipped since start, shown in the log.
        /// </summary>
        private static int _skipped;
        /// <summary>
        /// Time after which the next report may be logged. The first skip always logs, and later
        /// ones at most every 600 s.
        /// </summary>
        private static float _reportAt;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            var moveAndDrop = AccessTools.TypeByName("MouseTweaks.MoveAndDrop");
            var equipRows = AccessTools.TypeByName("PassiveTree.Gear.EquipRows");
            if (moveAndDrop == null || equipRows == null) return;
            _log = log;
            _keepCells = config.Bind<bool>("MouseTweaks", "Keep Path of Valheiman slots", true,
                "On: MouseTweaks' Ctrl + click (Move & Drop) moves an item out of Path of Valheiman's tool, food, "
                + "potion or other slots only when you click that slot itself. Without this, a Ctrl + click on a "
                + "chest item could also send a tool into the chest. Off: MouseTweaks moves them as before. "
                + "Applies at once.");

            var tryMove = AccessTools.Method(moveAndDrop, "TryMove", new[] { typeof(InventoryGrid), typeof(GameObject) });
            var isCell = AccessTools.Method(equipRows, "IsCell", new[] { typeof(Player), typeof(Vector2i) });
            var buttonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos", new[] { typeof(GameObject) });
            var leftDown = AccessTools.Method(typeof(InventoryGrid), "OnLeftDown", new[] { typeof(UIInputHandler) });
            if (tryMove == null || isCell == null || buttonPos == null || leftDown == null)
            {
                log.LogError("MouseTweaks' MoveAndDrop.TryMove, Path of Valheiman's EquipRows.IsCell,"
                    + " InventoryGrid.GetButtonPos or InventoryGrid.OnLeftDown not found. One of them may have"
                    + " changed. Ctrl + click may still move tools into chests.");
                return;
            }
            _isCell = (Func<Player, Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Player, Vector2i, bool>), isCell);
            _buttonPos = (Func<InventoryGrid, GameObject, Vector2i>)Delegate.CreateDelegate(
                typeof(Func<InventoryGrid, GameObject, Vector2i>), buttonPos);

            // Priority.First stores the click before other prefixes on OnLeftDown run.
            harmony.Patch(leftDown, new HarmonyMethod(AccessTools.Method(typeof(MouseDrag), "RememberClick"))
                { priority = Priority.First });
            harmony.Patch(tryMove, new HarmonyMethod(AccessTools.Method(typeof(MouseDrag), "SkipUnclickedCell")));
            log.LogInfo("MouseTweaks' Ctrl + click moves Path of Valheiman's slot items only from the clicked slot"
                + " ([MouseTweaks] Keep Path of Valheiman slots).");
        }

        private static void RememberClick(UIInputHandler __0)
        {
            _clickedSlot = __0 == null ? null : __0.gameObject;
            _clickedFrame = Time.frameCount;
        }

        /// <summary>
        /// Harmony binds grid and slot to TryMove's parameters by name. Returning false skips
        /// TryMove, with false as its result.
        /// </summary>
        private static bool SkipUnclickedCell(InventoryGrid grid, GameObject slot, ref bool __result)
        {
            if (!_keepCells.Value || grid == null || slot == null) return true;
            if (slot == _clickedSlot && Time.frameCount == _clickedFrame) return true;
            var player = Player.m_localPlayer;
            // Only the local player's own grid is filtered. A chest grid passes through untouched.
            if (player == null || grid.GetInventory() != player.GetInventory()) return true;
            var pos = _buttonPos(grid, slot);
            var item = player.GetInventory().GetItemAt(pos.x, pos.y);
            // Empty cells and ordinary inventory cells pass, so only occupied Path of Valheiman
            // cells are kept in place.
            if (item == null || !_isCell(player, pos)) return true;
            _skipped++;
            float now = Time.time;
            if (_skipped == 1 || now >= _reportAt)
            {
                _reportAt = now + 600f;
                _log.LogInfo("MouseTweaks: kept " + item.m_shared.m_name
                    + " in its Path of Valheiman slot; that slot was not the one clicked (" + _skipped + " so far).");
            }
            __result = false;
            return false;
        }
    }
}
