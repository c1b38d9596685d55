// Stand-in for Path of Valheiman's Implicits: each item prefab's base properties and their level ranges.
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    // One stat a base property grants at a level.
    public struct Grant
    {
        public string Stat;
        public int Value;

        public Grant(string stat, int value)
        {
            Stat = stat;
            Value = value;
        }
    }

    public static class Implicits
    {
        public class Def
        {
            public string Id;
            public string Text;
            public int Min;
            public int Max;
            public Func<int, Grant> Grants;
        }

        // Level range of a base property per biome, 1 Meadows .. 8 Deep North.
        public static readonly int[][] Levels =
        {
            null, new[] { 5, 8 }, new[] { 6, 10 }, new[] { 8, 12 }, new[] { 9, 15 },
            new[] { 11, 18 }, new[] { 12, 20 }, new[] { 15, 24 }, new[] { 17, 28 },
        };

        public static readonly Dictionary<string, List<(Def def, int min, int max)>> bases = new Dictionary<string, List<(Def def, int min, int max)>>();

        // The mod's cache of bases by shared data; whoever changes bases empties it.
        public static readonly Dictionary<ItemDrop.ItemData.SharedData, List<(Def def, int min, int max)>> bySharedData
            = new Dictionary<ItemDrop.ItemData.SharedData, List<(Def def, int min, int max)>>();

        static Implicits()
        {
            // The game's own gear, each row by biome.
            Vanilla(BaseImplicits.D_projectile_speed, null, "Bow", "BowFineWood", "BowHuntsman", "BowDraugrFang", null, "BowSpineSnap", "BowAshlands", "BowGold");
            Vanilla(BaseImplicits.D_bolt_stagger, null, null, null, null, null, null, "CrossbowArbalest", "CrossbowRipper", "CrossbowGold");
            Vanilla(BaseImplicits.D_move_speed, null, "ArmorLeatherChest", "ArmorTrollLeatherChest", "ArmorRootChest", "ArmorWolfChest", "ArmorLoxChest", "ArmorCarapaceChest", "ArmorAshlandsMediumChest", "ArmorDeepNorthMediumChest");
            Vanilla(BaseImplicits.D_move_speed, null, "ArmorLeatherLegs", "ArmorTrollLeatherLegs", "ArmorRootLegs", "ArmorWolfLegs", "ArmorLoxLegs", "ArmorCarapaceLegs", "ArmorAshlandsMediumlegs", "ArmorDeepNorthMediumlegs");
            Vanilla(BaseImplicits.D_move_speed, null, "HelmetLeather", "HelmetTrollLeather", "HelmetRoot", "HelmetDrake", "HelmetLox", "HelmetCarapace", "HelmetAshlandsMediumHood", "HelmetDNMediumHood");
            Vanilla(BaseImplicits.D_armor, null, null, "ArmorBronzeChest", "ArmorIronChest", null, "ArmorPaddedCuirass", null, "ArmorFlametalChest", "ArmorDeepNorthHeavyChest");
            Vanilla(BaseImplicits.D_armor, null, null, "ArmorBronzeLegs", "ArmorIronLegs", null, "ArmorPaddedGreaves", null, "ArmorFlametalLegs", "ArmorDeepNorthHeavylegs");
            Vanilla(BaseImplicits.D_armor, null, null, "HelmetBronze", "HelmetIron", null, "HelmetPadded", null, "HelmetFlametal", "HelmetDNHeavy");
            Vanilla(BaseImplicits.D_eitr_regen, null, "ArmorRagsChest", null, null, null, null, "ArmorMageChest", "ArmorMageChest_Ashlands", "ArmorDeepNorthMageChest");
            Vanilla(BaseImplicits.D_eitr_regen, null, "ArmorRagsLegs", null, null, null, null, "ArmorMageLegs", "ArmorMageLegs_Ashlands", "ArmorDeepNorthMagelegs");
            Vanilla(BaseImplicits.D_eitr_regen, null, null, null, null, null, null, "HelmetMage", "HelmetMage_Ashlands", "HelmetDNMage");
            Vanilla(BaseImplicits.D_stamina_regen, null, "CapeDeerHide", "CapeTrollHide", null, "CapeWolf", "CapeLinen", "CapeFeather", "CapeAsksvin", "CapeDeepNorth");
            Vanilla(BaseImplicits.D_eitr_regen, null, null, null, null, null, null, null, null, "CapeDeepNorthMage");
            Vanilla(BaseImplicits.D_stamina_regen, null, "TrinketBronzeStamina", null, "TrinketIronStamina", "TrinketSilverDamage", "TrinketBlackStamina", "TrinketScaleStaminaDamage", "TrinketFlametalStaminaHealth", "TrinketBloodGoldStamina");
            Vanilla(BaseImplicits.D_attack_area, null, null, null, "Battleaxe", null, null, "THSwordKrom", null, null);
            Vanilla(BaseImplicits.D_bleed_buildup, null, "SwordBronze", null, "SwordIron", "SwordSilver", "SwordBlackmetal", null, null, null);
            Vanilla(BaseImplicits.D_slam_area, null, null, null, "SledgeIron", null, null, "SledgeDemolisher", null, null);
            Vanilla(BaseImplicits.D_stagger_buildup, null, "Club", "MaceBronze", "MaceIron", "MaceSilver", "MaceNeedle", null, null, null);
        }

        private static void Vanilla(Def def, params string[] byBiome)
        {
            for (int biome = 1; biome < byBiome.Length; biome++)
            {
                if (byBiome[biome] != null)
                    Register(byBiome[biome], def, Levels[biome][0], Levels[biome][1]);
            }
        }

        // copier gets the base properties of copiedFrom; false when copiedFrom has none.
        public static bool Inherit(string copier, string copiedFrom)
        {
            List<(Def def, int min, int max)> from;
            if (copier == null || copiedFrom == null || !bases.TryGetValue(copiedFrom, out from)) return false;
            bases[copier] = new List<(Def def, int min, int max)>(from);
            return true;
        }

        public static void Register(string prefab, Def def, int min, int max)
        {
            List<(Def def, int min, int max)> list;
            if (!bases.TryGetValue(prefab, out list))
                bases[prefab] = list = new List<(Def def, int min, int max)>();
            list.Add((def, min, max));
        }
    }
}
