// Stand-in for Quick Stack Store's store all and take all with the open chest.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class StoreTakeAllModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoStoreAllWithKeybind(Player player)
        {
            Container open = QuickStackModule.OpenContainer();
            if (open != null)
            {
                StoreAllItemsInOrder(player, open);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoTakeAllWithKeybind(Player player)
        {
            Container open = QuickStackModule.OpenContainer();
            if (open != null)
            {
                TakeAllItemsInOrder(player, open);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StoreAllItemsInOrder(Player player, Container container)
        {
            Inventory bag = player.GetInventory();
            foreach (ItemDrop.ItemData item in QuickStackModule.Candidates(UserConfig.GetPlayerConfig(player.GetPlayerID()), bag))
            {
                QuickStackModule.Move(item, bag, container.GetInventory());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TakeAllItemsInOrder(Player player, Container container)
        {
            Inventory chest = container.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(chest.GetAllItems()))
            {
                QuickStackModule.Move(item, chest, player.GetInventory());
            }
        }
    }
}
