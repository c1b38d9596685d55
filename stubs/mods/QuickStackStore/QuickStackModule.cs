// Stand-in for Quick Stack Store's quick stack: bag items go into the chests that already hold their kind.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    public static class QuickStackModule
    {
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoQuickStack(Player player)
        {
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            QuickStackIntoMultipleContainers(config, Candidates(config, player.GetInventory()), player, Nearby(player.transform.position));
        }

        // Moved items leave the list; returns the number of stacks moved.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int QuickStackIntoThisContainer(UserConfig playerConfig, List<ItemDrop.ItemData> items, Inventory playerInventory, Inventory container)
        {
            int moved = 0;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (container.CountItems(item.m_shared.m_name) > 0 && Move(item, playerInventory, container))
                {
                    items.RemoveAt(i);
                    moved++;
                }
            }
            return moved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int QuickStackIntoMultipleContainers(UserConfig playerConfig, List<ItemDrop.ItemData> items, Player player, List<Container> containers)
        {
            int moved = 0;
            foreach (Container c in containers)
            {
                moved += QuickStackIntoThisContainer(playerConfig, items, player.GetInventory(), c.GetInventory());
            }
            return moved;
        }

        // The bag items the mod may move: not equipped, not locked, not in the hotbar or a slot mod's cell.
        internal static List<ItemDrop.ItemData> Candidates(UserConfig config, Inventory bag)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (!item.m_equipped && item.m_gridPos.y > 0 && !config.IsItemNameOrSlotFavorited(item)
                    && !CompatibilitySupport.IsEquipOrQuickSlot(bag, item.m_gridPos, true))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        // Every chest in the world within the area range.
        internal static List<Container> Nearby(Vector3 pos)
        {
            List<Container> near = new List<Container>();
            foreach (Container c in Resources.FindObjectsOfTypeAll<Container>())
            {
                if (c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()
                    && Vector3.Distance(c.transform.position, pos) <= QuickStackStorePlugin.AreaRange.Value)
                {
                    near.Add(c);
                }
            }
            return near;
        }

        internal static Container OpenContainer()
        {
            return InventoryGui.instance == null ? null : CurrentContainer.GetValue(InventoryGui.instance) as Container;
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
