// Stand-in for Quick Stack Store's restock: stacks in the bag are topped up from chests in range.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class RestockModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoRestock(Player player)
        {
            List<Container> near = QuickStackModule.Nearby(player.transform.position);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                foreach (Container c in near)
                {
                    int want = item.m_shared.m_maxStackSize - item.m_stack;
                    if (want <= 0)
                    {
                        break;
                    }
                    item.m_stack += QuickStackModule.Take(c.GetInventory(), item.m_shared.m_name, want);
                }
            }
        }
    }
}
