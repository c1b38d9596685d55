// Stand-in for Path of Valheiman's EquipRows: the equipment cell rows below the local player's backpack.
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree.Gear
{
    public static class EquipRows
    {
        // The cell rows it adds below the backpack.
        private const int Rows = 2;

        // Rows from this one down are equipment cells: they start below the local player's backpack rows, as the
        // game saved them (else the game's 4).
        public static int FirstRow
        {
            get
            {
                string rows;
                Player player = Player.m_localPlayer;
                return player != null && player.TryGetUniqueKeyValue("invrows", out rows) ? int.Parse(rows) : 4;
            }
        }

        public static bool IsCell(Player player, Vector2i pos)
        {
            return player != null && Owns(player.GetInventory()) && pos.x >= 0 && pos.y >= FirstRow;
        }

        // The rows are added to the local player's inventory only.
        public static bool Owns(Inventory inventory)
        {
            return inventory != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == inventory;
        }

        // The worn item a cell of the rows should hold: for the utility cell, the one UtilitySlotFor sends there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ItemDrop.ItemData Wanted(Player player, Slot slot)
        {
            if (slot != Slot.Utility) return State.Item(player, slot);
            if (!State.Enabled(player, slot)) return null;
            foreach (var item in player.GetInventory().GetAllItems())
                if (State.UtilitySlotFor(item) == Slot.Utility && player.IsItemEquiped(item)) return item;
            return null;
        }

        // The game sizes the local player's backpack: the cell rows go below it.
        [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        public static class Player_SetInventorySize_Rows
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance, int rows)
            {
                if (__instance == Player.m_localPlayer)
                    AccessTools.Field(typeof(Inventory), "m_height").SetValue(__instance.GetInventory(), rows + Rows);
            }
        }
    }
}
