// Stand-in for SeneaL UI's quick stack: bag items go into the chests in range that already hold them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SeneaLUI.Core;
using SeneaLUI.Inv;
using SeneaLUI.Net;
using UnityEngine;

namespace SeneaLUI.Mods
{
    public static class Stack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Nearby(Vector3 pos)
        {
            return Stock.Within(Stock.All, pos, Policy.StackRange);
        }

        // Returns the number of stacks moved.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int QuickStack(Player p)
        {
            Inventory bag = p.GetInventory();
            int moved = 0;
            foreach (Container c in Nearby(p.transform.position))
            {
                Inventory chest = c.GetInventory();
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
                {
                    if (!Transfer.Keep(bag, item) && chest.CountItems(item.m_shared.m_name) > 0
                        && Transfer.Move(item, bag, chest))
                    {
                        moved++;
                    }
                }
            }
            return moved;
        }
    }
}
