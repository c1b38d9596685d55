// Stand-in for ImmersiveTrader's armour sets: the pieces it built, by prefab name, each put into ObjectDB as it is registered.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    public static class ArmorSets
    {
        public static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        // One set, helmet and chest, registered with every ObjectDB that wakes.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class Register
        {
            private static void Postfix(ObjectDB __instance)
            {
                Add(__instance, "IT_TravellerHelmet", ItemDrop.ItemData.ItemType.Helmet);
                Add(__instance, "IT_TravellerChest", ItemDrop.ItemData.ItemType.Chest);
                __instance.UpdateRegisters();
            }
        }

        // The piece is built the first time and kept in built.
        private static void Add(ObjectDB db, string name, ItemDrop.ItemData.ItemType type)
        {
            GameObject piece;
            if (!built.TryGetValue(name, out piece))
            {
                piece = GameObject.CreatePrefab(name);
                ItemDrop drop = piece.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = piece;
                drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                drop.m_itemData.m_shared.m_itemType = type;
                built[name] = piece;
            }
            if (!db.m_items.Contains(piece))
                db.m_items.Add(piece);
        }
    }
}
