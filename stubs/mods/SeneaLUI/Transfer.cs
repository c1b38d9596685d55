// Stand-in for SeneaL UI's item moves: what stays in the bag, and moving or taking items.
using System;
using System.Runtime.CompilerServices;

namespace SeneaLUI.Inv
{
    public static class Transfer
    {
        // Equipped items and the hotbar row stay where they are.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Keep(Inventory inventory, ItemDrop.ItemData item)
        {
            return item.m_equipped || item.m_gridPos.y == 0;
        }

        internal static bool Move(ItemDrop.ItemData item, Inventory from, Inventory to)
        {
            if (!to.AddItem(item))
            {
                return false;
            }
            from.RemoveItem(item);
            return true;
        }

        // Takes up to amount of the named item; returns how many were taken.
        internal static int Take(Inventory inventory, string name, int amount)
        {
            int took = Math.Min(amount, inventory.CountItems(name));
            if (took > 0)
            {
                inventory.RemoveItem(name, took);
            }
            return took;
        }
    }
}
