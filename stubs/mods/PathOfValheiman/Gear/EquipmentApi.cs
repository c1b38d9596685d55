// Stand-in for Path of Valheiman's Gear.EquipmentApi: the registry of other mods' quivers for its quiver slot.
using System;
using System.Collections.Generic;

namespace PassiveTree.Gear
{
    public static class EquipmentApi
    {
        public class Quiver
        {
            public int Cells;
            public Func<Player, ItemDrop.ItemData, bool> Worn;
        }

        public static readonly Dictionary<string, Quiver> Registered = new Dictionary<string, Quiver>();

        // A second registration of the same prefab replaces the first.
        public static bool RegisterQuiver(string prefab, int cells, Func<Player, ItemDrop.ItemData, bool> wear,
            Action<Player, ItemDrop.ItemData> takeOff, Func<Player, ItemDrop.ItemData, bool> worn)
        {
            if (string.IsNullOrEmpty(prefab) || wear == null || takeOff == null || worn == null) return false;
            Registered[prefab] = new Quiver { Cells = cells, Worn = worn };
            return true;
        }

        public static Quiver Of(ItemDrop.ItemData item)
        {
            Quiver q;
            return item != null && item.m_dropPrefab != null && Registered.TryGetValue(item.m_dropPrefab.name, out q) ? q : null;
        }

        // Arrow cells open for the player: the quiver slot's own quiver, else a worn registered quiver.
        public static int ArrowCells(Player player)
        {
            if (player == null) return 0;
            if (QuiverSlot.Get(player) != null) return PassiveTree.Quivers.ArrowCells;
            int cells = 0;
            foreach (var item in player.GetInventory().GetAllItems())
            {
                var q = Of(item);
                if (q != null && q.Worn(player, item)) cells = Math.Max(cells, q.Cells);
            }
            return cells;
        }
    }
}
