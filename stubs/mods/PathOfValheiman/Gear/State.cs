// Stand-in for Path of Valheiman's Gear.State: what each equipment cell holds and takes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree.Gear
{
    public static class State
    {
        // Shared names of the items that go into the key cells.
        public static readonly HashSet<string> KeyItems = new HashSet<string> { "$item_cryptkey", "$item_dvergrkey", "$item_wishbone" };

        public static bool IsKeyItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && KeyItems.Contains(item.m_shared.m_name);
        }

        // Cells that stay shut until a talent opens them.
        public static readonly HashSet<Slot> Closed = new HashSet<Slot> { Slot.BeltLantern };

        public static bool Enabled(Player player, Slot slot)
        {
            return player != null && !Closed.Contains(slot);
        }

        // The worn item a cell shows; null while the cell is shut.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ItemDrop.ItemData Item(Player player, Slot slot)
        {
            if (!Enabled(player, slot)) return null;
            if (slot == Slot.Quiver) return QuiverSlot.Get(player);
            foreach (var item in player.GetInventory().GetAllItems())
                if (Fits(slot, item) && player.IsItemEquiped(item)) return item;
            return null;
        }

        // Whether the cell takes the item when it is dropped there or equipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Accepts(Slot slot, ItemDrop.ItemData item)
        {
            return Fits(slot, item);
        }

        // The cell's own kind of item.
        private static bool Fits(Slot slot, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            switch (slot)
            {
                case Slot.Shoulder: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                case Slot.Utility: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
                case Slot.Quiver: return Quivers.Is(item);
                default: return false;
            }
        }

        // The utility cell an item goes to, or null for none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Slot? UtilitySlotFor(ItemDrop.ItemData item)
        {
            return Accepts(Slot.Utility, item) ? Slot.Utility : (Slot?)null;
        }
    }
}
