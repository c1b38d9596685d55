// Gear: base properties for modded gear, modded tables in professions, scythes, biome gear drops, bulk-craft ammo.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ImmersiveTrader.Armor;
using Jotunn.Entities;
using PassiveTree;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Type = ItemDrop.ItemData.ItemType;

namespace PathOfDranezaFixes.Tests
{
    /// <summary>
    /// Every test builds its own World inside a using block. Settings changed with Game.Set last
    /// only for their using block; one test checks that a list comes back once such a block ends.
    /// </summary>
    public class GearTests
    {
        /// <summary>
        /// Config section names passed to Game.Set and Game.Setting. Fixes is the start of the info
        /// lines the tests look for in Game.Log.
        /// </summary>
        private const string Pov = "Path of Valheiman";
        private const string Biomes = "PoV Biome Gear";
        private const string Fixes = "[Info:Path of Draneza Fixes] ";

        /// <summary>
        /// Builds an item on a fresh prefab. Its shared name is the lower-cased prefab name after
        /// "$item_", so "Wood" gives "$item_wood". Ammo and materials stack to 100 and anything
        /// else holds one, and the skill stays None unless one is given, as the biome-pool items
        /// leave it.
        /// </summary>
        private static ItemDrop Item(World world, string name, Type type, Skills.SkillType skill = Skills.SkillType.None)
        {
            GameObject prefab = world.Prefab(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            // Pointing the item data back at its own prefab lets code that starts from item data
            // reach the prefab and its name.
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_skillType = skill;
            drop.m_itemData.m_shared.m_maxStackSize = type == Type.Ammo || type == Type.Material ? 100 : 1;
            return drop;
        }

        /// <summary>
        /// One requirement per material, in the order given. A null station, which many tests pass,
        /// gives a recipe with no station.
        /// </summary>
        private static Recipe Recipe(ItemDrop item, CraftingStation station, params ItemDrop[] materials)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            recipe.m_craftingStation = station;
            recipe.m_resources = materials.Select(m => new Piece.Requirement { m_resItem = m }).ToArray();
            return recipe;
        }

        // The game's ObjectDB waking with these items and recipes; the mods add theirs as it wakes.
        private static ObjectDB Db(World world, ItemDrop[] items, params Recipe[] recipes)
        {
            // The prefab is filled before it is copied, so the copy's Awake, run by Instantiate,
            // already sees these items and recipes. Each call makes a separate ObjectDB, which the
            // trader-set test relies on by calling it twice.
            ObjectDB db = world.Prefab("_GameMain").AddComponent<ObjectDB>();
            db.m_items.AddRange(items.Select(i => i.gameObject));
            db.m_recipes.AddRange(recipes);
            return world.Keep(Object.Instantiate(db));
        }

        private static (Implicits.Def def, int min, int max) Base(string prefab)
        {
            // The first entry listed for a prefab. Tuple equality compares definition, minimum and
            // maximum in turn, so two equal results mean the same property and range. Tests that
            // expect no entry ask ContainsKey instead of calling this.
            return Implicits.bases[prefab][0];
        }

        [Fact]
        public void ModdedGearGetsADonorsOrItsFamilysBasePropertyAndQuiversTheirKinds()
        {
            using (var world = new World())
            {
                world.LocalPlayer();
                ItemDrop bow = Item(world, "GearSwampBow_DO", Type.Bow, Skills.SkillType.Bows);
                ItemDrop hammer = Item(world, "VAGearWarHammer", Type.TwoHandedWeapon, Skills.SkillType.Clubs);
                ItemDrop chest = Item(world, "GearHunterChest_DO", Type.Chest);
                ItemDrop quiver = Item(world, "GearHunterQuiver_DO", Type.Shoulder);
                // The hammer is made from Iron and the chest from Silver, both at no station. The
                // bow and the quiver have no recipe, so the bow's biome can come only from its
                // name and the quiver's only from the set it shares with the chest.
                Db(world, new[] { bow, hammer, chest, quiver },
                    Recipe(hammer, null, Item(world, "Iron", Type.Material)), Recipe(chest, null, Item(world, "Silver", Type.Material)));

                // The name says Swamp: the Huntsman bow's; Iron says Swamp: two-handed clubs slam at Swamp's levels.
                Assert.Equal(Base("BowHuntsman"), Base("GearSwampBow_DO"));
                Assert.Contains(Fixes + "Base property: GearSwampBow_DO (Swamp) like BowHuntsman: +8-12% projectile speed", Game.Log);
                Assert.Equal((BaseImplicits.D_slam_area, 8, 12), Base("VAGearWarHammer"));
                // Silver puts the set at the Mountain: its quiver gets the silver quiver's levels, granted to the ammo.
                Assert.Equal(Base("ArmorWolfChest"), Base("GearHunterChest_DO"));
                var given = Base("GearHunterQuiver_DO");
                // Grants at a roll of 11, inside the 9 to 15 range, gives 11 arrow damage to the
                // ammo.
                Assert.Equal(("buminfixes_PoV_QuiverSilver", 9, 15), (given.def.Id, given.min, given.max));
                Assert.Equal(new Grant("ammo_arrow_damage", 11), given.def.Grants(11));
            }
        }

        [Fact]
        public void ArmourCopiesTheDonorOfItsWeightOrMagic()
        {
            using (var world = new World())
            {
                world.LocalPlayer();
                // These chests differ only in their modifiers: none for the jerkin, a movement
                // penalty for the plate and eitr regeneration for the robes. Each is expected to
                // match a donor of that weight or magic.
                ItemDrop medium = Item(world, "GearPlainsJerkin_DO", Type.Chest);
                ItemDrop heavy = Item(world, "GearPlainsPlate_DO", Type.Chest);
                heavy.m_itemData.m_shared.m_movementModifier = -0.05f;
                ItemDrop robe = Item(world, "GearMistlandsRobe_DO", Type.Chest);
                ItemDrop swampRobe = Item(world, "GearSwampRobe_DO", Type.Chest);
                // One chained assignment gives both robes the same 0.2 eitr regeneration, so only
                // their biomes tell them apart.
                robe.m_itemData.m_shared.m_eitrRegenModifier = swampRobe.m_itemData.m_shared.m_eitrRegenModifier = 0.2f;
                Db(world, new[] { medium, heavy, robe, swampRobe });

                Assert.Equal(Base("ArmorLoxChest"), Base("GearPlainsJerkin_DO"));
                Assert.Equal(Base("ArmorPaddedCuirass"), Base("GearPlainsPlate_DO"));
                Assert.Equal(Base("ArmorMageChest"), Base("GearMistlandsRobe_DO"));
                // No mage donor in the Swamp: the medium one.
                Assert.Equal(Base("ArmorRootChest"), Base("GearSwampRobe_DO"));
            }
        }

        [Fact]
        public void OverridesNameTheDonorOrNoneAndNeverAModdedDonor()
        {
            // The start config: GearSwampAxe_DO=Battleaxe; GearSwampNone_DO=none, GearSwampCopy_DO=GearSwampAxe_DO
            using (var world = new World())
            {
                world.LocalPlayer();
                // All three are Swamp bows, so with no overrides each would get the Huntsman
                // bow's. The first shows that an override to Battleaxe is kept although the item
                // is a bow.
                Db(world, new[] { "GearSwampAxe_DO", "GearSwampNone_DO", "GearSwampCopy_DO" }
                    .Select(name => Item(world, name, Type.Bow, Skills.SkillType.Bows)).ToArray());

                Assert.Equal(Base("Battleaxe"), Base("GearSwampAxe_DO"));
                // An override of none leaves no entry at all rather than an empty one.
                Assert.False(Implicits.bases.ContainsKey("GearSwampNone_DO"));
                Assert.Contains(Fixes + "Base property: GearSwampNone_DO gets none ([Base property overrides]).", Game.Log);
                // A modded donor is ignored: the automatic choice gives the Swamp bow the Huntsman bow's.
                Assert.Equal(Base("BowHuntsman"), Base("GearSwampCopy_DO"));
                Assert.Contains(Game.Log, l => l.StartsWith("[Warning:Path of Draneza Fixes] Base property override GearSwampCopy_DO=GearSwampAxe_DO"));
            }
        }

        [Fact]
        public void EveryPieceOfAnImmersiveTraderSetTakesTheSetsBiome()
        {
            using (var world = new World())
            {
                world.LocalPlayer();
                // ImmersiveTrader puts its set into the ObjectDB that wakes; then its chest is made from silver.
                Db(world, new ItemDrop[0]);
                // An empty first ObjectDB is enough for the set to be built and found in
                // ArmorSets.built.
                ItemDrop chest = ArmorSets.built["IT_TravellerChest"].GetComponent<ItemDrop>();
                // Only the chest has a recipe, in the second ObjectDB. The helmet's log line
                // naming the Mountain shows the biome reaching the rest of the set.
                Db(world, new ItemDrop[0], Recipe(chest, null, Item(world, "Silver", Type.Material)));
                Assert.Equal(Base("ArmorWolfChest"), Base("IT_TravellerChest"));
                Assert.Contains(Game.Log, l => l.StartsWith(Fixes + "Base property: IT_TravellerHelmet (Mountain)"));
            }
        }

        [Fact]
        public void WithAllModsOffOnlyTheNamedModsItemsAreGiven()
        {
            // The ItemManager instance outlives the World, so the finally block takes both items
            // out of it even when an assert fails, and later tests don't see them.
            var jotunn = Jotunn.Managers.ItemManager.Instance;
            using (var world = new World())
            using (Game.Set(Pov, "Base properties for all mods", false))
            {
                Player player = world.LocalPlayer();
                // The sword is registered under an unrelated plugin and the helm under its armour
                // plugin. With the all-mods setting off, only the helm is expected to get a base
                // property.
                ItemDrop sword = Item(world, "GearOtherSwampSword", Type.OneHandedWeapon, Skills.SkillType.Swords);
                ItemDrop helm = Item(world, "GearSouthsilSwampHelm", Type.Helmet);
                jotunn.AddItem(new CustomItem(sword.gameObject, new BepInPlugin("other.mod", "Other", "1.0")));
                jotunn.AddItem(new CustomItem(helm.gameObject, new BepInPlugin("southsil.SouthsilArmor", "Southsil Armor", "1.0")));
                try
                {
                    Db(world, new ItemDrop[0]);
                    Assert.Equal(Base("HelmetRoot"), Base("GearSouthsilSwampHelm"));
                    Assert.False(Implicits.bases.ContainsKey("GearOtherSwampSword"));

                    // After the setting is turned on, the player is spawned again, and only then
                    // is the sword expected to have an entry, at break buildup 8 to 12.
                    Game.Setting<bool>(Pov, "Base properties for all mods").Value = true;
                    player.OnSpawned(false);
                    Assert.Equal((BaseImplicits.D_break_buildup, 8, 12), Base("GearOtherSwampSword"));
                }
                finally
                {
                    jotunn.Items.Remove("GearOtherSwampSword");
                    jotunn.Items.Remove("GearSouthsilSwampHelm");
                }
            }
        }

        [Fact]
        public void BasePropertiesOffPatchesNothing()
        {
            // Runs a host with only base properties switched off. The line announcing modded gear
            // must be missing while the professions report still appears, so the setting turns off
            // nothing else.
            string output = Game.RunHostWith("[Path of Valheiman]\nBase properties for modded gear = false\n");
            Assert.DoesNotContain("Modded gear gets Path of Valheiman base properties", output);
            Assert.Contains("Path of Valheiman professions:", output);
        }

        [Fact]
        public void GearMadeAtAModdedTableCountsForItsProfessions()
        {
            using (var world = new World())
            using (Chests(true))
            {
                // Station names carry the "(Clone)" suffix Unity gives instantiated copies. The
                // same bow counts for Tanner and Smith at the hunter table and for no profession
                // at the workbench.
                CraftingStation hunter = world.Make<CraftingStation>("HunterTable_DO(Clone)");
                CraftingStation bench = world.Make<CraftingStation>("piece_workbench(Clone)");
                ItemDrop bow = Item(world, "GearTableBow_DO", Type.Bow, Skills.SkillType.Bows);
                ItemDrop cap = Item(world, "GearLeatherCap", Type.Helmet);

                Assert.Equal(EquipmentProfessions.Tanner | EquipmentProfessions.Smith, CraftEquipment.Of(Recipe(bow, hunter)));
                Assert.Equal((EquipmentProfessions)0, CraftEquipment.Of(Recipe(bow, bench)));
                // Materials made at a Smith or Tanner table use nearby chests.
                Assert.True(CraftAttributes.ChestsFor(Recipe(Item(world, "GearFittings_DO", Type.Material), hunter)));
                // Hunter Legacy's leather is a hide wherever it is used.
                Assert.Equal(EquipmentProfessions.Tanner, CraftEquipment.Of(Recipe(cap, bench, Item(world, "LeatherResined_DO", Type.Material))));
            }
        }

        [Fact]
        public void ModdedTablesFollowTheirSettingsAtOnce()
        {
            using (var world = new World())
            using (Chests(true))
            {
                CraftingStation hunter = world.Make<CraftingStation>("HunterTable_DO(Clone)");
                Recipe bow = Recipe(Item(world, "GearTableBow2_DO", Type.Bow, Skills.SkillType.Bows), hunter);
                Recipe fittings = Recipe(Item(world, "GearFittings2_DO", Type.Material), hunter);
                // The setting names one known and one unknown profession. The unknown one is
                // warned about and dropped, and Runecarver alone is kept. Fittings stop using
                // chests because Runecarver is neither Smith nor Tanner.
                using (Game.Set(Pov, "Modded table professions", "HunterTable_DO=Runecarver+Tailor"))
                {
                    Assert.Equal(EquipmentProfessions.Runecarver, CraftEquipment.Of(bow));
                    Assert.False(CraftAttributes.ChestsFor(fittings));
                    Assert.Contains("[Warning:Path of Draneza Fixes] [Path of Valheiman] Modded table professions: unknown profession 'Tailor' for HunterTable_DO.", Game.Log);
                }
                // With modded tables off, the hunter table counts for nothing, and the mod's
                // leather and fittings leave the hide and metal lists while the game's own leather
                // scraps stay.
                using (Game.Set(Pov, "Modded tables in professions", false))
                {
                    Assert.Equal((EquipmentProfessions)0, CraftEquipment.Of(bow));
                    Assert.False(CraftAttributes.ChestsFor(fittings));
                    Assert.DoesNotContain("LeatherResined_DO", CraftEquipmentRules.Hides);
                    Assert.DoesNotContain("FittingsIron_DO", CraftEquipmentRules.Metals);
                    Assert.Contains("LeatherScraps", CraftEquipmentRules.Hides);
                }
                // The using block has ended, so the fittings are a metal again.
                Assert.Contains("FittingsIron_DO", CraftEquipmentRules.Metals);
            }
        }

        [Fact]
        public void ScythesWithAModsOwnSkillAreTwoHandedMeleeOfStrength()
        {
            using (var world = new World())
            {
                // A number outside the game's own skills stands for a mod's skill. The slash
                // damage is what gives the Slash tag.
                var skill = (Skills.SkillType)424242;
                ItemDrop scythe = Item(world, "GearScytheIron_WG", Type.TwoHandedWeapon, skill);
                scythe.m_itemData.m_shared.m_damages.m_slash = 50;
                Db(world, new[] { scythe });
                ItemDrop.ItemData item = scythe.m_itemData;

                // The skill alone is asked about first: it is known from ObjectDB's items.
                StatText.AttrsFor(skill, out Stat? first, out Stat? second);
                Assert.Equal(Stat.Strength, first);
                Assert.Equal(CombatCategory.MeleeTwoHand, CombatCategories.For(skill, false));
                // WeaponAffixes.For and CombatCategories.For do not list this skill and return
                // None for it by themselves, so these expectations rest on the scythe setting.
                // With it off, their own unsorted answer is expected.
                Assert.Equal(new WeaponProfile(WeaponKind.None, WeaponGroup.Scythe, CombatCategory.MeleeTwoHand), WeaponAffixes.For(item, false, false, null));
                // Asking for a ranged attack turns the category to Ranged, as it does for the
                // listed melee skills.
                Assert.Equal(CombatCategory.Ranged, WeaponAffixes.For(item, true, false, null).Category);
                Assert.Equal("Melee, Two-handed, Scythe, Slash", ItemTooltip.TagsOf(item));
                using (Game.Set(Pov, "Scythes as two-handed melee", false))
                {
                    StatText.AttrsFor(skill, out first, out second);
                    Assert.Null(first);
                    Assert.Equal(CombatCategory.None, CombatCategories.For(skill, false));
                    Assert.Equal(new WeaponProfile(WeaponKind.None, WeaponGroup.None, CombatCategory.None), WeaponAffixes.For(item, false, false, null));
                    Assert.Equal("Slash", ItemTooltip.TagsOf(item));
                }
            }
        }

        [Fact]
        public void OnlyScythesWithAModsOwnSkillAreSorted()
        {
            using (var world = new World())
            {
                // The farm scythe uses a game skill, and the war fan uses a mod skill but is no
                // scythe. Neither is expected to be sorted, so an item needs both to count.
                ItemDrop farm = Item(world, "GearFarmScythe", Type.TwoHandedWeapon, Skills.SkillType.WoodCutting);
                ItemDrop fan = Item(world, "GearWarFan_WG", Type.TwoHandedWeapon, (Skills.SkillType)424243);
                Db(world, new[] { farm, fan });

                Assert.Equal(WeaponGroup.None, WeaponAffixes.For(farm.m_itemData, false, false, null).Groups);
                Assert.Equal(WeaponGroup.None, WeaponAffixes.For(fan.m_itemData, false, false, null).Groups);
                Assert.Equal(CombatCategory.None, CombatCategories.For((Skills.SkillType)424243, false));
            }
        }

        // Items whose recipes put their Path of Valheiman crafting level in the Meadows (workbench, wood), Black
        // Forest (forge, bronze), Swamp (the forge's iron) and Plains (the forge's black metal).
        private static GameObject[] BiomePool(World world)
        {
            // The sword and spear also take wood, so the highest material is what places them.
            // These stations are named without "(Clone)".
            ItemDrop knife = Item(world, "GearKnife", Type.OneHandedWeapon);
            ItemDrop axe = Item(world, "GearAxe", Type.OneHandedWeapon);
            ItemDrop sword = Item(world, "GearSword", Type.OneHandedWeapon);
            ItemDrop spear = Item(world, "GearSpear", Type.OneHandedWeapon);
            ItemDrop wood = Item(world, "Wood", Type.Material);
            CraftingStation forge = world.Make<CraftingStation>("forge");
            Db(world, new ItemDrop[0], Recipe(knife, world.Make<CraftingStation>("piece_workbench"), wood),
                Recipe(axe, forge, Item(world, "Bronze", Type.Material)), Recipe(sword, forge, wood, Item(world, "Iron", Type.Material)),
                Recipe(spear, forge, wood, Item(world, "BlackMetal", Type.Material)));
            return new[] { knife.gameObject, axe.gameObject, sword.gameObject, spear.gameObject };
        }

        // The items a gear reward was drawn from, over many draws.
        private static string Drops(string source, string biome, int level, GameObject[] pool)
        {
            // The shared generator is swapped for one seeded with 1 so the 40 draws repeat on
            // every run. The finally block puts it back even if a draw throws.
            System.Random dice = LootDrops.Rng;
            LootDrops.Rng = new System.Random(1);
            try
            {
                var ctx = new LootDrops.Context { Source = source, Biome = biome, Level = level };
                // Each draw gets a new list built from the pool, so whatever GearReward does to
                // its list can't carry into the next draw. Distinct, sorted names give a fixed
                // string such as "GearAxe,GearKnife,GearSpear,GearSword".
                var names = Enumerable.Range(0, 40).Select(_ => LootDrops.GearReward(ctx, new List<GameObject>(pool)).name);
                return string.Join(",", names.Distinct().OrderBy(n => n));
            }
            finally
            {
                LootDrops.Rng = dice;
            }
        }

        [Fact]
        public void GearRewardsComeFromTheBiomeOfTheKill()
        {
            using (var world = new World())
            {
                GameObject[] pool = BiomePool(world);
                // With biome gear off, a Meadows kill may draw all four.
                Assert.Equal("GearAxe,GearKnife,GearSpear,GearSword", Drops("creature", "Meadows", 25, pool));
                using (Game.Set(Biomes, "Enabled", true))
                {
                    Assert.Equal("GearKnife", Drops("creature", "Meadows", 25, pool));
                    // Level 0 still gives the Plains spear, and a Meadows kill at level 25 still
                    // gives only the knife, so on land the biome alone decides.
                    Assert.Equal("GearSpear", Drops("creature", "Plains", 0, pool));
                    // At sea the creature's level says the biome.
                    Assert.Equal("GearSword", Drops("boss", "Ocean", 25, pool));
                }
            }
        }

        [Fact]
        public void BiomeGearFallsBackToALowerBiomeAndHonoursChestsAndItemBiomes()
        {
            using (var world = new World())
            using (Game.Set(Biomes, "Enabled", true))
            {
                GameObject[] pool = BiomePool(world);
                const string all = "GearAxe,GearKnife,GearSpear,GearSword";
                // No Mountain gear: the Swamp's, the nearest below.
                Assert.Equal("GearSword", Drops("creature", "Mountain", 35, pool));
                // With no lower biome to fall back to, an empty biome leaves the pool unfiltered
                // and all four can drop.
                using (Game.Set(Biomes, "Lower biome when none", false))
                    Assert.Equal(all, Drops("creature", "Mountain", 35, pool));
                // A Black Forest chest draws only the axe while chests are included. With chests
                // left out, it draws from all four.
                Assert.Equal("GearAxe", Drops("dungeon-chest", "BlackForest", 5, pool));
                using (Game.Set(Biomes, "Chests too", false))
                    Assert.Equal(all, Drops("dungeon-chest", "BlackForest", 5, pool));
                // A trader's reward is not filtered even with biome gear on.
                Assert.Equal(all, Drops("trader", "Meadows", 5, pool));
                // Giving the sword a biome of its own in Item biomes makes a Meadows elite draw it
                // beside the knife.
                using (Game.Set(Biomes, "Item biomes", "GearSword:Çayır"))
                    Assert.Equal("GearKnife,GearSword", Drops("elite", "Meadows", 5, pool));
            }
        }

        // A local player with wood, crafting arrows (20 a batch) the given number of times at once; the arrows held after.
        private static int Craft(int batches, int held = 0)
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                ItemDrop wood = Item(world, "Wood", Type.Material);
                ItemDrop arrow = Item(world, "GearArrowWood", Type.Ammo);
                // Wood equal to the batch count and any arrows already held go in as stacks. Pairs
                // with a count of zero are skipped, so nothing is added for them.
                foreach (var (drop, stack) in new[] { (wood, batches), (arrow, held) }.Where(p => p.Item2 > 0))
                {
                    // Cloning gives the inventory its own item data, so setting the stack leaves
                    // the prefab's untouched.
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_stack = stack;
                    player.GetInventory().AddItem(item);
                }
                Recipe recipe = Recipe(arrow, null, wood);
                recipe.m_amount = 20;
                InventoryGui gui = world.Make<InventoryGui>("InventoryGui");
                // The recipe and the batch count go into the gui's private fields, and the private
                // DoCrafting is then called through reflection.
                Traverse.Create(gui).Field("m_craftRecipe").SetValue(recipe);
                Traverse.Create(gui).Field("m_multiCraftAmount").SetValue(batches);
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { player });
                return player.GetInventory().CountItems(arrow.m_itemData.m_shared.m_name);
            }
        }

        // A chance of 100%: every roll gives one batch more.
        [Theory]
        // 20 made, Path of Valheiman's own roll +20.
        [InlineData(1, 0, true, 20 + 20)]
        // 100 made, Path of Valheiman's own roll +20, one roll for each of the 4 further batches +80.
        [InlineData(5, 0, true, 200)]
        // Arrows held before are not batches: 3 batches, 2 more rolls.
        [InlineData(3, 30, true, 30 + 60 + 20 + 40)]
        // Off: Path of Valheiman's own roll alone.
        [InlineData(5, 0, false, 100 + 20)]
        public void EveryBatchOfABulkAmmoCraftRollsForExtraAmmo(int batches, int held, bool everyBatch, int arrows)
        {
            // Both scopes close with the test, so neither the chance nor the setting reaches other
            // tests.
            using (Chance(1f))
            using (Game.Set(Pov, "Extra ammo for every bulk batch", everyBatch))
                Assert.Equal(arrows, Craft(batches, held));
        }

        // Path of Valheiman's extra-ammo chance from the tree, for one test.
        private static System.IDisposable Chance(float value)
        {
            // Sets the total for one stat. The undo removes the entry rather than putting a former
            // value back.
            Crafting.Totals[Stat.ExtraAmmoChance] = value;
            return new Undo(() => Crafting.Totals.Remove(Stat.ExtraAmmoChance));
        }

        // Path of Valheiman's Nearby Chests (equipment) node, taken or not, for one test.
        private static System.IDisposable Chests(bool taken)
        {
            // The former value is kept so the undo restores it, whatever it was.
            bool old = CraftAttributes.EquipmentChests;
            CraftAttributes.EquipmentChests = taken;
            return new Undo(() => CraftAttributes.EquipmentChests = old);
        }
    }
}
