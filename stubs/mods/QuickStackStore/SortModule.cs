// Stand-in for Quick Stack Store's sort: items change slots so their names run in order; locked ones stay.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class SortModule
    {
        // Sorts the bag, and the open chest if there is one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSort(Player player)
        {
            Container open = QuickStackModule.OpenContainer();
            if (open != null)
            {
                SortContainer(open);
            }
            SortPlayerInv(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SortPlayerInv(Player player)
        {
            Inventory bag = player.GetInventory();
            SortInternal(bag, QuickStackModule.Candidates(UserConfig.GetPlayerConfig(player.GetPlayerID()), bag));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SortContainer(Container container)
        {
            Inventory inventory = container.GetInventory();
            SortInternal(inventory, new List<ItemDrop.ItemData>(inventory.GetAllItems()));
        }

        // The items share out their own slots, first slot (by row, then column) to the first name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SortInternal(Inventory inventory, List<ItemDrop.ItemData> items)
        {
            List<Vector2i> slots = new List<Vector2i>();
            foreach (ItemDrop.ItemData item in items)
            {
                slots.Add(item.m_gridPos);
            }
            slots.Sort((a, b) => a.y != b.y ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            items.Sort((a, b) => string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name));
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = slots[i];
            }
        }
    }
}
