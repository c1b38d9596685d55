// Stand-in for Path of Valheiman's Wallet: the purse cell that holds coins.
namespace PassiveTree.Gear
{
    public static class Wallet
    {
        public static bool IsCoins(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == "$item_coins";
        }
    }
}
