// Stand-in for ItemStacksRewrite's plug-in class: multiplies the stack size of every item when ObjectDB wakes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ItemStacksRewrite
{
    [BepInPlugin("fortis.mods.itemstacksrewrite", "ItemStacksRewrite", "1.0.0")]
    public class ItemStacksRewrite : BaseUnityPlugin
    {
        public static ConfigEntry<int> StackMultiplier;

        // Stack sizes before the first change, by prefab name, so a second pass does not multiply twice.
        private static readonly Dictionary<string, int> Original = new Dictionary<string, int>();

        private void Awake()
        {
            StackMultiplier = Config.Bind("General", "StackMultiplier", 2, "Every item's stack size is multiplied by this.");
            new Harmony("fortis.mods.itemstacksrewrite").PatchAll(typeof(ItemStacksRewrite).Assembly);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyItemChanges()
        {
            if (ObjectDB.instance == null)
                return;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop == null)
                    continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                int size;
                if (!Original.TryGetValue(prefab.name, out size))
                    Original[prefab.name] = size = shared.m_maxStackSize;
                shared.m_maxStackSize = size * StackMultiplier.Value;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class OnObjectDBAwake
        {
            private static void Postfix()
            {
                ApplyItemChanges();
            }
        }
    }
}
