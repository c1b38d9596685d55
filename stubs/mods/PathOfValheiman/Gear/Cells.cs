// Stand-in for Path of Valheiman's Gear.Cells: each doll cell is one grid cell of the first equipment row.
using System.Collections.Generic;

namespace PassiveTree.Gear
{
    public static class Cells
    {
        public static readonly Dictionary<Slot, int> Column = new Dictionary<Slot, int>
        {
            { Slot.Shoulder, 0 }, { Slot.Utility, 1 }, { Slot.Quiver, 2 }, { Slot.BeltLantern, 3 }
        };

        public static ItemDrop.ItemData At(Player player, Slot slot)
        {
            int x;
            if (player == null || !Column.TryGetValue(slot, out x)) return null;
            return player.GetInventory().GetItemAt(x, EquipRows.FirstRow);
        }

        // Takes the cell's item off and moves it to the first free backpack cell; false when there is none.
        public static bool MoveOut(Player player, Slot slot)
        {
            var item = At(player, slot);
            if (item == null) return false;
            var free = player.GetInventory().FindEmptySlot(true);
            if (free.x < 0 || free.y < 0 || free.y >= EquipRows.FirstRow) return false;
            if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
            item.m_gridPos = free;
            return true;
        }
    }
}
