// Stand-in for Multi User Chest's ContainerHandler: takes an item out of a chest, swapping in the item at the target cell.
using System.Runtime.CompilerServices;

namespace MultiUserChest
{
    public static class ContainerHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RemoveItemFromChest(Inventory chest, ItemDrop.ItemData item, Inventory destinationInventory, Vector2i to, ItemDrop.ItemData switchItem)
        {
            if (!chest.ContainsItem(item))
                return false;
            Vector2i from = item.m_gridPos;
            chest.RemoveItem(item);
            if (switchItem != null)
                destinationInventory.RemoveItem(switchItem);
            if (!destinationInventory.AddItem(item, to.x, to.y))
            {
                // Nothing moves when the cell cannot take it.
                chest.AddItem(item, from.x, from.y);
                if (switchItem != null)
                    destinationInventory.AddItem(switchItem, to.x, to.y);
                return false;
            }
            if (switchItem != null)
                chest.AddItem(switchItem, from.x, from.y);
            return true;
        }
    }
}
