// Stand-in for Quick Stack Store's check for slots that other mods add to the player's inventory.
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class CompatibilitySupport
    {
        public static bool IsEquipOrQuickSlot(Inventory inventory, Vector2i itemPos, bool isPlayerInventory)
        {
            return InternalIsEquipOrQuickSlot(inventory.GetHeight(), isPlayerInventory, itemPos);
        }

        // Slot mods put their cells past the backpack rows of the player's inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InternalIsEquipOrQuickSlot(int inventoryHeight, bool isPlayerInventory, Vector2i itemPos)
        {
            return isPlayerInventory && itemPos.y >= inventoryHeight;
        }
    }
}
