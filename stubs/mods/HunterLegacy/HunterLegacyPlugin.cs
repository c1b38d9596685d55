// Stand-in for Hunter Legacy's plug-in class: makes its quivers, registers them and lists them for its quiver slot.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace Hunter_Legacy
{
    [BepInPlugin("Dreanegade.Hunter_Legacy", "Hunter Legacy", "1.1.10")]
    public class HunterLegacyPlugin : BaseUnityPlugin
    {
        private static readonly string[] Quivers =
        {
            "ArmorForestSentinelQuiver_DO", "ArmorFrostpeakHarrierQuiver_DO", "ArmorGoldenStriderQuiver_DO",
            "ArmorNocturneArrowQuiver_DO", "ArmorSapphireFalconQuiver_DO", "ArmorAshenExileQuiver_DO",
            "ArmorGraveMercenaryQuiver_DO", "ArmorDreadRenegadeQuiver_DO", "ArmorDemonHunterQuiver_DO"
        };

        private void Awake()
        {
            foreach (string name in Quivers)
                AddQuiver(name);
            CustomSlotSystem.LocalSlotPrefabs["quiver"] = new List<string>(Quivers);
            new Harmony("Dreanegade.Hunter_Legacy").PatchAll(typeof(HunterLegacyPlugin).Assembly);
        }

        private static void AddQuiver(string name)
        {
            GameObject prefab = GameObject.CreatePrefab(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            new Item(prefab);
        }
    }
}
