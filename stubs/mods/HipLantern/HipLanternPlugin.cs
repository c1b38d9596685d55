// Stand-in for Hip Lantern's plug-in class: makes its HipLantern item, a utility item, and puts it into ObjectDB.
using BepInEx;
using HarmonyLib;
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
            new Harmony("shudnal.HipLantern").PatchAll(typeof(HipLanternPlugin).Assembly);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AddToObjectDB
        {
            private static void Postfix(ObjectDB __instance)
            {
                if (__instance.m_items.Contains(Item))
                    return;
                __instance.m_items.Add(Item);
                __instance.UpdateRegisters();
            }
        }
    }
}
