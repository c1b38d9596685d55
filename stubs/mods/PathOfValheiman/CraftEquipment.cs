// Stand-in for Path of Valheiman's crafting professions: which professions a crafted piece of equipment counts for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    [Flags]
    public enum EquipmentProfessions
    {
        Smith = 1,
        Tanner = 2,
        Runecarver = 4,
        Builder = 8,
    }

    public static class CraftEquipmentRules
    {
        // Material prefab names that make a piece Tanner's or Smith's work.
        public static readonly HashSet<string> Hides = new HashSet<string> { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt" };
        public static readonly HashSet<string> Metals = new HashSet<string> { "Copper", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal" };
    }

    public static class CraftEquipment
    {
        private static readonly Dictionary<Recipe, EquipmentProfessions> Known = new Dictionary<Recipe, EquipmentProfessions>();

        // The professions a recipe's materials give its product, 0 when the product is no equipment.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EquipmentProfessions Of(Recipe recipe)
        {
            EquipmentProfessions value;
            if (Known.TryGetValue(recipe, out value)) return value;
            value = 0;
            if (recipe.m_item != null && IsEquipment(recipe.m_item.m_itemData.m_shared) && recipe.m_resources != null)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    string name = req.m_resItem == null ? null : req.m_resItem.gameObject.name;
                    if (name == null) continue;
                    if (CraftEquipmentRules.Hides.Contains(name)) value |= EquipmentProfessions.Tanner;
                    if (CraftEquipmentRules.Metals.Contains(name)) value |= EquipmentProfessions.Smith;
                }
            }
            Known[recipe] = value;
            return value;
        }

        public static bool IsEquipment(ItemDrop.ItemData.SharedData shared)
        {
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Utility:
                    return true;
                default:
                    return false;
            }
        }

        // Forgets the professions worked out so far, after the rules changed.
        public static void Invalidate()
        {
            Known.Clear();
        }
    }

    public static class CraftAttributes
    {
        // The "Nearby Chests (equipment)" node.
        public static bool EquipmentChests { get; set; }

        public static bool IsAmmo(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }

        // Nearby chests supply a recipe when the node is taken and the recipe is profession work.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ChestsFor(Recipe recipe)
        {
            return EquipmentChests && CraftEquipment.Of(recipe) != 0;
        }
    }
}
