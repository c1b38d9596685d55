// Stand-in for Hunter Legacy's plug-in class: makes its hunter table, quivers, leathers and fittings and registers them.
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

        private static readonly string[] Materials =
        {
            "LeatherResined_DO", "LeatherGreased_DO", "LeatherSapped_DO", "LeatherTarred_DO", "LeatherCharred_DO",
            "LeatherFrosted_DO", "CoarseThread_DO", "EternalBowstring_DO", "FittingsBronze_DO", "FittingsIron_DO",
            "FittingsSilver_DO", "FittingsBlackmetal_DO", "FittingsFlametal_DO"
        };

        public static CraftingStation Table;

        private void Awake()
        {
            Table = GameObject.CreatePrefab("HunterTable_DO").AddComponent<CraftingStation>();
            Table.m_name = "$piece_huntertable_do";
            foreach (string name in Quivers)
                AddItem(name, ItemDrop.ItemData.ItemType.Shoulder, 1);
            foreach (string name in Materials)
                AddItem(name, ItemDrop.ItemData.ItemType.Material, 50);
            CustomSlotSystem.LocalSlotPrefabs["quiver"] = new List<string>(Quivers);
            new Harmony("Dreanegade.Hunter_Legacy").PatchAll(typeof(HunterLegacyPlugin).Assembly);
        }

        private static void AddItem(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            GameObject prefab = GameObject.CreatePrefab(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            new Item(prefab, Table);
        }
    }
}
