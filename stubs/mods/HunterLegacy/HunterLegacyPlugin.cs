// Stand-in for Hunter Legacy's plug-in class: makes its quivers and its bow, registers them, lists the quivers for its quiver slot and starts its bow handling.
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
                AddItem(name, ItemDrop.ItemData.ItemType.Shoulder);
            CustomSlotSystem.LocalSlotPrefabs["quiver"] = new List<string>(Quivers);
            AddItem(BowAttack.Bow, ItemDrop.ItemData.ItemType.Bow);
            gameObject.AddComponent<BowAttack>();
            new Harmony("Dreanegade.Hunter_Legacy").PatchAll(typeof(HunterLegacyPlugin).Assembly);
        }

        private static void AddItem(string name, ItemDrop.ItemData.ItemType type)
        {
            GameObject prefab = GameObject.CreatePrefab(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            new Item(prefab);
        }
    }
}
