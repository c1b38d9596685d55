// Stand-in for Hip Lantern's plug-in class: makes its HipLantern item, a utility item.
using BepInEx;
using UnityEngine;

namespace HipLantern
{
    [BepInPlugin("shudnal.HipLantern", "Hip Lantern", "1.0.0")]
    public class HipLanternPlugin : BaseUnityPlugin
    {
        public static GameObject Item;

        private void Awake()
        {
            Item = GameObject.CreatePrefab("HipLantern");
            ItemDrop drop = Item.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = Item;
            drop.m_itemData.m_shared.m_name = "$item_hiplantern";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            drop.m_itemData.m_shared.m_maxStackSize = 1;
        }
    }
}
