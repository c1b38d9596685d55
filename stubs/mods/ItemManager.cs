// Stand-in for the ItemManager library a mod embeds: its item prefabs, put into ObjectDB.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        public static readonly List<Item> registeredItems = new List<Item>();

        public GameObject Prefab;

        public Item(GameObject prefab)
        {
            Prefab = prefab;
            registeredItems.Add(this);
        }

        /// <summary>
        /// The library also registers these prefabs with ZNetScene; this stub fills ObjectDB only.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AddToObjectDB
        {
            private static void Postfix(ObjectDB __instance)
            {
                foreach (Item item in registeredItems)
                {
                    if (item.Prefab == null || __instance.m_items.Contains(item.Prefab))
                        continue;
                    __instance.m_items.Add(item.Prefab);
                }
                __instance.UpdateRegisters();
            }
        }
    }
}
