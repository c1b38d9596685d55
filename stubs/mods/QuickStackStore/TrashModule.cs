// Stand-in for Quick Stack Store's trash: flagged items are destroyed, by key or on the trash can.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    public static class TrashModule
    {
        // Quick trash runs only when the bag holds something flagged.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AttemptQuickTrash(Player player)
        {
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (config.IsItemNameConsideredTrashFlagged(item.m_shared))
                {
                    DoQuickTrash(player);
                    return;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoQuickTrash(Player player)
        {
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            Inventory bag = player.GetInventory();
            foreach (ItemDrop.ItemData item in QuickStackModule.Candidates(config, bag))
            {
                if (config.IsItemNameConsideredTrashFlagged(item.m_shared))
                {
                    TrashItem(bag, item);
                }
            }
        }

        // The item dropped on the trash can is flagged (with the modifier held) or destroyed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TrashOrTrashFlagItem(Player player, ItemDrop.ItemData item, bool flag)
        {
            if (flag)
            {
                UserConfig.GetPlayerConfig(player.GetPlayerID()).TrashFlaggedItems.Add(item.m_shared.m_name);
            }
            else
            {
                TrashItem(player.GetInventory(), item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TrashItem(Inventory inventory, ItemDrop.ItemData item)
        {
            inventory.RemoveItem(item);
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        public static class TrashItemsPatches
        {
            // The trash can beside the inventory grid, made with the inventory's buttons.
            private static GameObject trashRoot;

            [HarmonyPostfix]
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UpdateTrashCanUI(InventoryGui __instance)
            {
                if (trashRoot == null)
                {
                    trashRoot = ButtonRenderer.Make("trashRoot", __instance).gameObject;
                }
                trashRoot.SetActive(InventoryGui.IsVisible());
            }

            // The mod lights the trash can while an item is dragged over it; the game's drag is not stood in, so nothing calls this.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UpdateItemDrag_Postfix(InventoryGui __instance)
            {
            }
        }
    }
}
