// Stand-in for Jotunn's ItemManager: the custom items of every mod, put into ObjectDB when it wakes.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Jotunn's ItemManager also keeps recipes, status effects and item conversions; this stub
    /// keeps items only.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        public Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();

        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null || Items.ContainsKey(item.ItemPrefab.name))
                return false;
            Items[item.ItemPrefab.name] = item;
            return true;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AddToObjectDB
        {
            private static void Postfix(ObjectDB __instance)
            {
                foreach (CustomItem item in Instance.Items.Values)
                    if (!__instance.m_items.Contains(item.ItemPrefab))
                        __instance.m_items.Add(item.ItemPrefab);
                __instance.UpdateRegisters();
            }
        }
    }
}
