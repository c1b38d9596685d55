// Stand-in for Path of Valheiman's weapon sorting: a weapon's kind, groups and combat category.
using System;
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public enum WeaponKind { None, Sword, Knife, Club, Polearm, Spear, Axe, Fist, Pickaxe, Bow, Crossbow, Staff }

    [Flags]
    public enum WeaponGroup { None = 0, Blade = 1, Blunt = 2, Point = 4, Scythe = 8, Bow = 16, Staff = 32 }

    public enum CombatCategory { None, MeleeOneHand, MeleeTwoHand, Ranged, Magic }

    public struct WeaponProfile
    {
        public WeaponKind Kind;
        public WeaponGroup Groups;
        public CombatCategory Category;

        public WeaponProfile(WeaponKind kind, WeaponGroup groups, CombatCategory category)
        {
            Kind = kind;
            Groups = groups;
            Category = category;
        }
    }

    public static class WeaponAffixes
    {
        // Skills outside the game's own give an unsorted profile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WeaponProfile For(ItemDrop.ItemData item, bool ranged, bool secondary, Humanoid owner)
        {
            Skills.SkillType skill = item.m_shared.m_skillType;
            // A spear's secondary attack is a throw.
            CombatCategory category = CombatCategories.For(skill, ranged || (secondary && skill == Skills.SkillType.Spears));
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (category == CombatCategory.MeleeOneHand
                && (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft))
                category = CombatCategory.MeleeTwoHand;
            switch (skill)
            {
                case Skills.SkillType.Swords: return new WeaponProfile(WeaponKind.Sword, WeaponGroup.Blade, category);
                case Skills.SkillType.Knives: return new WeaponProfile(WeaponKind.Knife, WeaponGroup.Blade | WeaponGroup.Point, category);
                case Skills.SkillType.Clubs: return new WeaponProfile(WeaponKind.Club, WeaponGroup.Blunt, category);
                case Skills.SkillType.Polearms: return new WeaponProfile(WeaponKind.Polearm, WeaponGroup.Blade | WeaponGroup.Point, category);
                case Skills.SkillType.Spears: return new WeaponProfile(WeaponKind.Spear, WeaponGroup.Point, category);
                case Skills.SkillType.Axes: return new WeaponProfile(WeaponKind.Axe, WeaponGroup.Blade, category);
                case Skills.SkillType.Unarmed: return new WeaponProfile(WeaponKind.Fist, WeaponGroup.Blunt, category);
                case Skills.SkillType.Pickaxes: return new WeaponProfile(WeaponKind.Pickaxe, WeaponGroup.Blunt | WeaponGroup.Point, category);
                case Skills.SkillType.Bows: return new WeaponProfile(WeaponKind.Bow, WeaponGroup.Bow, category);
                case Skills.SkillType.Crossbows: return new WeaponProfile(WeaponKind.Crossbow, WeaponGroup.Bow, category);
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return new WeaponProfile(WeaponKind.Staff, WeaponGroup.Staff, category);
                default: return new WeaponProfile(WeaponKind.None, WeaponGroup.None, CombatCategory.None);
            }
        }
    }

    public static class CombatCategories
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CombatCategory For(Skills.SkillType skill, bool ranged)
        {
            switch (skill)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    return CombatCategory.Ranged;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return CombatCategory.Magic;
                case Skills.SkillType.Polearms:
                    return ranged ? CombatCategory.Ranged : CombatCategory.MeleeTwoHand;
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                    return ranged ? CombatCategory.Ranged : CombatCategory.MeleeOneHand;
                default:
                    return CombatCategory.None;
            }
        }
    }
}
