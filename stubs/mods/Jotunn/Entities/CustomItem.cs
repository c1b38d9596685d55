// Stand-in for Jotunn's CustomItem: an item prefab and the mod that added it.
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public BepInPlugin SourceMod { get; }

        public CustomItem(GameObject itemPrefab, BepInPlugin sourceMod)
        {
            ItemPrefab = itemPrefab;
            SourceMod = sourceMod;
        }
    }
}
