// Stand-in for the ItemManager library a mod embeds: its item prefabs, put into ObjectDB with their recipes.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        public static readonly List<Item> registeredItems = new List<Item>();

        public GameObject Prefab;
        // Where the item is crafted; without one the item has no recipe.
        public CraftingStation Station;

        public Item(GameObject prefab, CraftingStation station = null)
        {
            Prefab = prefab;
            Station = station;
            registeredItems.Add(this);
        }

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
                    if (item.Station == null)
                        continue;
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + item.Prefab.name;
                    recipe.m_item = item.Prefab.GetComponent<ItemDrop>();
                    recipe.m_craftingStation = item.Station;
                    __instance.m_recipes.Add(recipe);
                }
                __instance.UpdateRegisters();
            }
        }
    }
}
