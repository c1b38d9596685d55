// Stand-in for Path of Valheiman's EquipRows: the equipment cell rows below the local player's backpack.
using System.Runtime.CompilerServices;

namespace PassiveTree.Gear
{
    public static class EquipRows
    {
        // Rows from this one down are equipment cells.
        public static int FirstRow = 5;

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
    }
}
