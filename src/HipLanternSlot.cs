using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PathOfDranezaFixes
{
    // Lets the Hip Lantern go into Path of Valheiman's belt lantern cell once the cell is open:
    // the cell accepts it, and the cell's item queries answer with the equipped Hip Lantern.
    internal static class HipLanternSlot
    {
        internal const string HipLanternGuid = "shudnal.HipLantern";
        private const string Lantern = "HipLantern";
        // The belt lantern cell's number in PassiveTree.Gear.Slot.
        private const int BeltLantern = 60;

        private static ConfigEntry<bool> _enabled;
        private static MethodInfo _cellOpen;
        private static object _cell;
        private static bool _asking;     // cell open, and our Item call asks it: theirs would ask ours
        private static int _frame = -1;  // one answer per frame
        private static Player _player;
        private static ItemDrop.ItemData _worn;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Without Hip Lantern loaded, nothing is bound or patched and no hook runs.
            if (!Chainloader.PluginInfos.ContainsKey(HipLanternGuid)) return;
            _enabled = config.Bind("Path of Valheiman", "Hip Lantern slot", true,
                "Lets the Hip Lantern go into Path of Valheiman's belt lantern cell under the " +
                "rings, once Path of Valheiman's Delver talent has opened the cell. Drop it " +
                "there or equip it; Hip Lantern still wears it, so its light, heat and fuel work " +
                "as before, and it is still crafted the same way. Without the talent the Hip " +
                "Lantern stays in the bag. Off: it always stays in the bag. Restart the game " +
                "after a change.");
            // Patches are made only here at start, so a change to the setting takes effect after a
            // restart.
            if (_enabled.Value)
            {
                Type state = AccessTools.TypeByName("PassiveTree.Gear.State");
                Type equipRows = AccessTools.TypeByName("PassiveTree.Gear.EquipRows");
                Type slot = AccessTools.TypeByName("PassiveTree.Gear.Slot");
                _cellOpen = state == null || slot == null ? null
                    : AccessTools.Method(state, "Enabled", new[] { typeof(Player), slot });
                MethodInfo item = state == null || slot == null ? null
                    : AccessTools.Method(state, "Item", new[] { typeof(Player), slot });
                MethodInfo accepts = state == null || slot == null ? null
                    : AccessTools.Method(state, "Accepts", new[] { slot, typeof(ItemDrop.ItemData) });
                MethodInfo wanted = equipRows == null || slot == null ? null
                    : AccessTools.Method(equipRows, "Wanted", new[] { typeof(Player), slot });
                if (_cellOpen == null || item == null || accepts == null || wanted == null)
                {
                    log.LogError("Path of Valheiman's State.Enabled, State.Item, State.Accepts or " +
                                 "EquipRows.Wanted was not found. The Hip Lantern stays in the bag.");
                    return;
                }
                // This is a boxed value of the Slot enum, since that type is known only at run
                // time. It is passed to Enabled as is.
                _cell = Enum.ToObject(slot, BeltLantern);
                // Item and Wanted both take (Player, Slot), so for ShowLantern the slot is
                // argument 1.
                harmony.Patch(item, postfix: Hook(nameof(ShowLantern)));
                harmony.Patch(wanted, postfix: Hook(nameof(ShowLantern)));
                // What decides whether the cell takes the Hip Lantern at all.
                harmony.Patch(accepts, postfix: Hook(nameof(TakeLantern)));
                log.LogInfo("Hip Lantern goes into Path of Valheiman's belt lantern cell when the " +
                            "Delver talent opens it ([Path of Valheiman] Hip Lantern slot).");
            }
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(HipLanternSlot), name));
        }

        private static bool IsLanternCell(object[] args, int index)
        {
            // Convert.ToInt32 reads the boxed enum through its underlying number.
            return args != null && args.Length > index
                && args[index] != null && Convert.ToInt32(args[index]) == BeltLantern;
        }

        private static bool IsHipLantern(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Lantern;
        }

        // The lantern cell says yes to the Hip Lantern.
        private static void TakeLantern(object[] __args, ref bool __result)
        {
            // This only turns a refusal into a yes. Accepts takes (Slot, item), so here the slot
            // is argument 0.
            if (!__result && IsLanternCell(__args, 0) && IsHipLantern(__args[1] as ItemDrop.ItemData))
                __result = true;
        }

        // Nothing found for the lantern cell: the worn Hip Lantern.
        private static void ShowLantern(object[] __args, ref ItemDrop.ItemData __result)
        {
            // Only an empty answer is filled; whatever Path of Valheiman already found for the
            // cell stays.
            if (__result == null && IsLanternCell(__args, 1))
                __result = WornLantern(__args[0] as Player);
        }

        // The equipped Hip Lantern while the cell is open, kept for the player's one frame.
        private static ItemDrop.ItemData WornLantern(Player player)
        {
            if (player == null) return null;
            // Repeat asks for the same player within one frame reuse the answer without scanning
            // the bag.
            if (UnityEngine.Time.frameCount == _frame && player == _player) return _worn;
            _frame = UnityEngine.Time.frameCount;
            _player = player;
            // Cleared before the checks, so a missing bag or a closed cell is cached as null for
            // the rest of the frame.
            _worn = null;
            Inventory bag = player.GetInventory();
            if (bag == null || !CellOpen(player)) return null;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (IsHipLantern(item) && player.IsItemEquiped(item)) { _worn = item; break; }
            }
            return _worn;
        }

        private static bool CellOpen(Player player)
        {
            if (_asking) return false;  // theirs reads Item, which asks this hook: that ask decides
            // The flag is cleared in finally, so an exception from Enabled cannot leave every
            // later ask answering closed.
            _asking = true;
            // Any failure inside Enabled counts as a closed cell.
            try { return (bool)_cellOpen.Invoke(null, new object[] { player, _cell }); }
            catch (Exception) { return false; }
            finally { _asking = false; }
        }
    }
}
