// Runic Anvils and Runic Chests with the storage mods (Runeheim QOL, SeneaL UI, Quick Stack Store, Craft From
// Containers), and the Runic Anvil's flash.
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.RunicCraft;
using QuickStackStore;
using RuneheimQOL;
using SeneaLUI.Core;
using SeneaLUI.Mods;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PathOfDranezaFixes.Tests
{
    public class StorageTests
    {
        private const string Rune = "$item_rune_lesser";
        private const string Dust = "$item_azurite_dust";

        [Fact]
        public void RuneheimQolCountsTakesAndStoresWithRunicChestsAndLeavesAnvilsOutOfItsList()
        {
            using (var world = new World())
            {
                Player p = Scene(world, out ItemDrop dust, out ItemDrop rune, out ItemDrop alloy);
                Container plain = ChestAt(world, 3f);
                plain.GetInventory().AddItem(Item(rune, 3));
                Container near = RuneChestAt(world, 5f, rune, 5);
                Container anvil = AnvilAt(world, 6f, "AzuriteDust", 5);
                // Runeheim QOL's range, 30 here, reaches a Runic Chest that Path of Valheiman's own crafting
                // from chests (20) does not.
                Container far = RuneChestAt(world, 25f, rune, 5);
                using (Game.Set("Logistics", "Range", 30f, "daytreee.runeheimqol"))
                {
                    Assert.Equal(new[] { plain, near, far }, Chests.Nearby(Vector3.zero, 30f));
                    Assert.Equal(13, Logistics.CountNearby(Rune, Vector3.zero));
                    // Anvil dust counts only at the Rune Carver.
                    Assert.Equal(0, Logistics.CountNearby(Dust, Vector3.zero));
                    p.SetCraftingStation(world.Make<CraftingStation>("piece_pt_runecarver"));
                    Assert.Equal(5, Logistics.CountNearby(Dust, Vector3.zero));

                    // The plain chest covers the runes and the anvil the dust; Path of Valheiman's crafting
                    // from chests takes nothing more.
                    p.ConsumeResources(new[] { Need(rune, 2), Need(dust, 3) }, 1);
                    Assert.Equal(1, plain.GetInventory().CountItems(Rune));
                    Assert.Equal(2, PassiveTree.RunicCraft.Anvil.Of(anvil).Count("AzuriteDust"));
                    Assert.Equal(5, Runes(near));
                    // 8: the plain chest gives 1, and of the 7 short the nearest Runic Chest gives its 5, the
                    // far one 2.
                    p.ConsumeResources(new[] { Need(rune, 8) }, 1);
                    Assert.Equal(0, plain.GetInventory().CountItems(Rune));
                    Assert.Equal(0, Runes(near));
                    Assert.Equal(3, Runes(far));

                    // Store: runes go to the Runic Chest that still holds them, dust to the anvil that
                    // holds dust; the alloy, which no anvil holds, stays.
                    Inventory bag = p.GetInventory();
                    bag.AddItem(Item(rune, 4));
                    bag.AddItem(Item(dust, 2));
                    bag.AddItem(Item(alloy, 1));
                    InvActions.Store();
                    Assert.Equal(7, Runes(far));
                    Assert.Equal(4, PassiveTree.RunicCraft.Anvil.Of(anvil).Count("AzuriteDust"));
                    Assert.Equal(new[] { "$item_glyph_alloy" }, bag.GetAllItems().Select(i => i.m_shared.m_name));
                    Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == "Stored 2 in Runic Chests and Runic Anvils");

                    using (Game.Set("Runeheim QOL", "Runic Anvils and Runic Chests", false))
                    {
                        Assert.Equal(new[] { plain, near, anvil, far }, Chests.Nearby(Vector3.zero, 30f));
                        Assert.Equal(0, Logistics.CountNearby(Rune, Vector3.zero));
                    }
                }
            }
        }

        [Fact]
        public void SenealUiLeavesAnvilsAndRuneChestsOutAndQuickStacksCountsAndTakesFromThem()
        {
            using (var world = new World())
            {
                Player p = Scene(world, out ItemDrop dust, out ItemDrop rune, out ItemDrop alloy);
                Container plain = ChestAt(world, 2f);
                plain.GetInventory().AddItem(Item(rune, 2));
                Container empty = AnvilAt(world, 3f);
                Container holds = AnvilAt(world, 8f, "AzuriteDust", 3);
                Container near = RuneChestAt(world, 5f, rune, 5);
                Container far = RuneChestAt(world, 9f, rune, 5);
                Assert.Equal(new[] { plain }, Stack.Nearby(Vector3.zero));
                Assert.Equal(new[] { plain }, Stock.Nearby(Vector3.zero));

                Assert.Equal(12, Stock.Count(p, Rune, 1));
                Assert.Equal(3, Stock.Count(p, Dust, 1));
                using (Game.Set("SeneaL UI", "Craft from Runic Chests", false))
                    Assert.Equal(2, Stock.Count(p, Rune, 1));

                // SeneaL has 2 of 8: the 6 short come from the nearest Runic Chest first.
                Stock.Remove(p, Rune, 8, 1);
                Assert.Equal(0, plain.GetInventory().CountItems(Rune));
                Assert.Equal(0, Runes(near));
                Assert.Equal(4, Runes(far));

                // Dust goes to the anvil that holds dust though another is nearer, the alloy to the nearest
                // anvil, the runes to the Runic Chest that holds them; the hotbar stack stays.
                Inventory bag = p.GetInventory();
                bag.AddItem(Item(dust, 50), 0, 0);
                bag.AddItem(Item(dust, 4));
                bag.AddItem(Item(alloy, 2));
                bag.AddItem(Item(rune, 3));
                Assert.Equal(3, Stack.QuickStack(p));
                Assert.Equal(7, PassiveTree.RunicCraft.Anvil.Of(holds).Count("AzuriteDust"));
                Assert.Equal(2, PassiveTree.RunicCraft.Anvil.Of(empty).Count("GlyphAlloy"));
                Assert.Equal(7, Runes(far));
                Assert.Equal(50, bag.CountItems(Dust));
                Assert.Single(bag.GetAllItems());
            }
        }

        [Fact]
        public void QuickStackStoreFillsOnlyWhatAnAnvilStocksPreferringTheAnvilThatHoldsIt()
        {
            using (var world = new World())
            {
                Player p = Scene(world, out ItemDrop dust, out ItemDrop _, out ItemDrop alloy);
                ItemDrop wood = ItemPrefab(world, "Wood", "$item_wood");
                Inventory bag = p.GetInventory();
                UserConfig config = UserConfig.GetPlayerConfig(p.GetPlayerID());

                // The open anvil takes the dust into its stock; the wood its grid holds stays in the bag.
                Container open = AnvilAt(world, 2f);
                open.GetInventory().AddItem(Item(wood, 1));
                world.Make<InventoryGui>("InventoryGui").Show(open);
                var items = new List<ItemDrop.ItemData> { Item(dust, 5), Item(wood, 3) };
                items.ForEach(i => bag.AddItem(i));
                Assert.Equal(1, QuickStackModule.QuickStackIntoThisContainer(config, items, bag, open.GetInventory()));
                Assert.Equal(5, PassiveTree.RunicCraft.Anvil.Of(open).Count("AzuriteDust"));
                Assert.Equal(1, open.GetInventory().CountItems("$item_wood"));
                Assert.Equal(3, bag.CountItems("$item_wood"));
                InventoryGui.instance.Hide();

                // Area quick stack: anvils leave the chest list; dust goes to the anvil that holds dust, the
                // alloy to the nearest, none to the anvil another player stands at; the chest takes the wood.
                Container chest = ChestAt(world, 1f);
                chest.GetInventory().AddItem(Item(wood, 1));
                Container holds = AnvilAt(world, 8f, "AzuriteDust", 1);
                Container nearest = AnvilAt(world, 3f);
                Container used = AnvilAt(world, 1f);
                PassiveTree.RunicCraft.Anvil.Of(used).User = 99;
                bag.AddItem(Item(dust, 4));
                bag.AddItem(Item(alloy, 2));
                var near = new List<Container> { chest, holds, nearest, used };
                Assert.Equal(3, QuickStackModule.QuickStackIntoMultipleContainers(config, new List<ItemDrop.ItemData>(bag.GetAllItems()), p, near));
                Assert.Equal(new[] { chest }, near);
                Assert.Equal(5, PassiveTree.RunicCraft.Anvil.Of(holds).Count("AzuriteDust"));
                Assert.Equal(2, PassiveTree.RunicCraft.Anvil.Of(nearest).Count("GlyphAlloy"));
                Assert.Equal(0, PassiveTree.RunicCraft.Anvil.Of(used).Kinds);
                Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
                Assert.Empty(bag.GetAllItems());
            }
        }

        [Fact]
        public void RuneCarverCountsAnvilsAndNearbyChestsAndShowsHaveOverNeeded()
        {
            using (var world = new World())
            {
                Player p = Scene(world, out ItemDrop dust, out ItemDrop _, out ItemDrop _);
                p.GetInventory().AddItem(Item(dust, 1));
                AnvilAt(world, 3f, "AzuriteDust", 2);
                ChestAt(world, 2f).GetInventory().AddItem(Item(dust, 2));
                ChestAt(world, 4f).GetInventory().AddItem(Item(dust, 1));
                Recipe six = Recipe(dust, 6);
                Assert.False(p.HaveRequirementItems(six, false, 1, 1));

                // Bag 1, anvil 2, chests 3.
                p.SetCraftingStation(world.Make<CraftingStation>("piece_pt_runecarver"));
                Assert.True(p.HaveRequirementItems(six, false, 1, 1));
                Assert.False(p.HaveRequirementItems(Recipe(dust, 7), false, 1, 1));

                GameObject root = world.Make("requirement");
                GameObject amount = world.Make("res_amount");
                amount.transform.SetParent(root.transform, false);
                var text = amount.AddComponent<TMPro.TextMeshProUGUI>();
                InventoryGui.SetupRequirement(root.transform, six.m_resources[0], p, true, 1, 1);
                Assert.Equal("6/6", text.text);
                Assert.Equal(Color.white, text.color);
            }
        }

        [Fact]
        public void AnvilFlashFollowsTheStrengthAndTheLightStaysAtItsStage()
        {
            using (var world = new World())
            {
                Scene(world, out ItemDrop _, out ItemDrop _, out ItemDrop _);
                world.Make<ZNet>("ZNet");
                GameObject ward = Effect(world, "fx_guardstone");
                GameObject scene = world.Prefab("ZNetScene");
                scene.AddComponent<ZNetScene>().m_prefabs.Add(ward);
                world.Keep(Object.Instantiate(scene));

                Container anvil = AnvilAt(world, 4f);
                var look = anvil.gameObject.AddComponent<AnvilLook>();
                look.light = anvil.gameObject.AddComponent<Light>();
                look.ward = ward;
                look.sparks = Effect(world, "vfx_sparks");
                look.shown = 2;
                Game.Frames(1);

                // The ward is toned at the default 0.35; the sparks are not.
                look.light.intensity = 3f;
                PassiveTree.RunicCraft.Anvil.Make(anvil, 2f);
                GameObject ward1 = Spawned(world, "fx_guardstone(Clone)").Single();
                Light light = ward1.GetComponentInChildren<Light>();
                Assert.Equal(0.7f, light.intensity, 3);
                Assert.Equal(5.916f, light.range, 3);
                ParticleSystem particles = ward1.GetComponent<ParticleSystem>();
                Assert.Equal(0.592f, particles.main.startSizeMultiplier, 3);
                Assert.Equal(0.592f, particles.main.startColor.color.a, 3);
                Assert.Equal(0.592f, particles.shape.radius, 3);
                Assert.Equal(2f, Spawned(world, "vfx_sparks(Clone)").Single().GetComponentInChildren<Light>().intensity);

                // The pulse is 0.35 of 2 over the stage's level, 0.35 + 0.22 x 2; after a second flash the
                // light settles at that level.
                Assert.Equal(0.79f + 0.7f, look.light.intensity, 3);
                PassiveTree.RunicCraft.Anvil.Make(anvil, 2f);
                Game.Frames(30);
                Assert.Equal(0.79f, look.light.intensity, 3);

                using (Game.Set("Path of Valheiman", "Runic Anvil flash strength", 1f))
                {
                    PassiveTree.RunicCraft.Anvil.Make(anvil, 1f);
                    Assert.Equal(2f, Spawned(world, "fx_guardstone(Clone)")[2].GetComponentInChildren<Light>().intensity);
                }
                using (Game.Set("Path of Valheiman", "Runic Anvil flash strength", 0f))
                {
                    PassiveTree.RunicCraft.Anvil.Make(anvil, 1f);
                    GameObject none = Spawned(world, "fx_guardstone(Clone)")[3];
                    Assert.False(none.GetComponentInChildren<Light>(true).enabled);
                    Assert.False(none.GetComponent<ParticleSystemRenderer>().enabled);
                }

                // From the network: the ward over the anvil is toned, one 3 m off is not.
                ZDOMan.instance.CreateNewZDO(anvil.transform.position + Vector3.up * 0.85f, "fx_guardstone".GetStableHashCode());
                ZDOMan.instance.CreateNewZDO(anvil.transform.position + new Vector3(0f, 0.85f, 3f), "fx_guardstone".GetStableHashCode());
                Game.Frames(1);
                GameObject[] sent = Spawned(world, "fx_guardstone(Clone)").Skip(4).ToArray();
                Assert.Equal(new[] { 0.7f, 2f }, sent.Select(s => (float)Math.Round(s.GetComponentInChildren<Light>().intensity, 3)));
            }
        }

        // A fresh network session (containers valid and owned here), the message HUD, the item database with
        // the anvil's dust and alloy and a rune, and the local player at the origin.
        private static Player Scene(World world, out ItemDrop dust, out ItemDrop rune, out ItemDrop alloy)
        {
            Game.Frames(1);
            new ZDOMan();
            world.Make<MessageHud>("MessageHud");
            dust = ItemPrefab(world, "AzuriteDust", Dust);
            rune = ItemPrefab(world, "RuneLesser", Rune);
            alloy = ItemPrefab(world, "GlyphAlloy", "$item_glyph_alloy");
            world.Make<ObjectDB>("ObjectDB").m_items.AddRange(new[] { dust.gameObject, rune.gameObject, alloy.gameObject });
            return world.LocalPlayer();
        }

        private static ItemDrop ItemPrefab(World world, string prefab, string name)
        {
            var drop = world.Prefab(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = name, m_maxStackSize = 50, m_itemType = ItemDrop.ItemData.ItemType.Material
            };
            return drop;
        }

        private static ItemDrop.ItemData Item(ItemDrop prefab, int stack)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_stack = stack;
            item.m_dropPrefab = prefab.gameObject;
            return item;
        }

        private static Piece.Requirement Need(ItemDrop item, int amount)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = amount };
        }

        private static Recipe Recipe(ItemDrop item, int amount)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_resources = new[] { Need(item, amount) };
            return recipe;
        }

        // A networked container x metres out along the x axis, with the given components after it.
        private static Container ChestAt(World world, float x, params Type[] more)
        {
            GameObject go = world.Make("Container");
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Container>();
            foreach (Type type in more) go.AddComponent(type);
            return c;
        }

        private static Container AnvilAt(World world, float x, string holds = null, int count = 0)
        {
            Container c = ChestAt(world, x, typeof(PassiveTree.RunicCraft.Anvil.Store));
            PassiveTree.RunicCraft.Anvil.Of(c).Add(holds, count);
            return c;
        }

        private static Container RuneChestAt(World world, float x, ItemDrop rune, long count)
        {
            Container c = ChestAt(world, x, typeof(RuneChest.Store));
            RuneChest.Of(c).Add("balance", Item(rune, 1), count);
            return c;
        }

        private static long Runes(Container chest)
        {
            return RuneChest.Of(chest).Read().Values.Cast<RuneChest.Balance>().Where(b => b.Sample.m_shared.m_name == Rune).Sum(b => b.Count);
        }

        // An effect prefab: a light (2, range 10) with flicker and distance control on a child, particles on the root.
        private static GameObject Effect(World world, string name)
        {
            GameObject fx = world.Prefab(name);
            var child = new GameObject("light");
            child.transform.SetParent(fx.transform, false);
            var light = child.AddComponent<Light>();
            light.intensity = 2f;
            light.range = 10f;
            child.AddComponent<LightFlicker>();
            child.AddComponent<LightLod>();
            fx.AddComponent<ZNetView>();
            fx.AddComponent<ParticleSystem>();
            fx.AddComponent<ParticleSystemRenderer>();
            return fx;
        }

        // The live copies of a prefab, oldest first; the world destroys them afterwards.
        private static GameObject[] Spawned(World world, string name)
        {
            return Object.FindObjectsOfType<GameObject>().Where(g => g.name == name && g.transform.parent == null)
                .Select(world.Keep).ToArray();
        }
    }
}
