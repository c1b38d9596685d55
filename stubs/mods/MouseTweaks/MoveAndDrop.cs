// Stand-in for MouseTweaks' Move & Drop: Ctrl + click moves a slot's item to the other open inventory.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MouseTweaks
{
    public static class MoveAndDrop
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryMove(InventoryGrid grid, GameObject slot)
        {
            Inventory from = grid.GetInventory();
            Vector2i pos = Traverse.Create(grid).Method("GetButtonPos", slot).GetValue<Vector2i>();
            ItemDrop.ItemData item = from.GetItemAt(pos.x, pos.y);
            Inventory to = OtherInventory(from);
            if (item == null || to == null || !to.CanAddItem(item))
                return false;
            from.RemoveItem(item);
            to.AddItem(item);
            return true;
        }

        // The player's inventory and the open chest's are each other's other inventory.
        private static Inventory OtherInventory(Inventory from)
        {
            Player player = Player.m_localPlayer;
            Container chest = InventoryGui.instance == null ? null
                : Traverse.Create(InventoryGui.instance).Field("m_currentContainer").GetValue<Container>();
            if (player == null || chest == null)
                return null;
            Inventory own = player.GetInventory();
            return from == own ? chest.GetInventory() : own;
        }

        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        private static class CtrlClick
        {
            private static bool Prefix(InventoryGrid __instance, UIInputHandler __0)
            {
                if (!Input.GetKey(KeyCode.LeftControl) || __0 == null)
                    return true;
                TryMove(__instance, __0.gameObject);
                return false;
            }
        }
    }
}
