// Stand-in for Runeheim QOL's inventory buttons: which items may move, and Store.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RuneheimQOL
{
    public static class InvActions
    {
        // Equipped items stay on the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Movable(Player player, ItemDrop.ItemData item)
        {
            return item != null && !item.m_equipped;
        }

        // Puts each movable bag item into the nearest chest in range that already holds its kind.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Store()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Inventory bag = player.GetInventory();
            List<Container> chests = Chests.Nearby(player.transform.position, Logistics.Range.Value);
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
            {
                if (!Movable(player, item))
                {
                    continue;
                }
                foreach (Container c in chests)
                {
                    Inventory chest = c.GetInventory();
                    if (chest.CountItems(item.m_shared.m_name) > 0 && chest.AddItem(item))
                    {
                        bag.RemoveItem(item);
                        break;
                    }
                }
            }
        }
    }
}
