// Inventory: pickups, item colliders, backpack rows and the inventory mods keep Path of Valheiman's cells.
using System.Linq;
using MouseTweaks;
using MultiUserChest;
using QuickStackStore;
using RuneheimQOL;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PathOfDranezaFixes.Tests
{
    public class InventoryTests
    {
        // Within auto pickup range of a player at the origin, and within reach of the hands.
        private static readonly Vector3 Far = new Vector3(0f, 1f, 1.5f);
        /// <summary>
        /// 0.1 away, the drop is within reach of the hands, so a frame there tries the actual
        /// pickup.
        /// </summary>
        private static readonly Vector3 Near = new Vector3(0f, 1f, 0.1f);

        [Fact]
        public void AutoPickupLeavesAnItemTheInventoryCannotTakeAndOffPullsIt()
        {
            using (var world = new World())
            {
                Inventory bag = world.LocalPlayer().GetInventory();
                bag.AddItem(Item("$item_resin", 10, 50));
                Fill(bag);
                // The game's CanAddItem counts the quality 1 stack's room; AddItem wants a quality 2 stack.
                ItemDrop drop = Drop(world, Item("$item_resin", 5, 50, quality: 2), Far);
                Assert.True(bag.CanAddItem(drop.m_itemData));
                // The fix leaves the drop where it is.
                Assert.False(Pulled(drop, Far));
                using (Game.Set("Auto Pickup", "Stop stuck pulls", false))
                    Assert.True(Pulled(drop, Far));
                // The log names the item, its count and its quality.
                Assert.Contains(Game.Log, l => l.StartsWith("[Info:Path of Draneza Fixes] Auto pickup stopped (no room): $item_resin x5, quality 2"));
            }
        }

        [Fact]
        public void FailedPickupsRestFiveSecondsDoublingToAMinuteUntilTheInventoryChanges()
        {
            using (var world = new World())
            {
                Inventory bag = world.LocalPlayer().GetInventory();
                bag.AddItem(Item("$item_coins", 10, 999));
                Fill(bag);
                // Coins always fit Path of Valheiman's purse, so only the failed pickup stops them.
                ItemDrop drop = Drop(world, Item("$item_coins", 5, 999, quality: 2), Near);
                // Time.time is set directly, so each rest is measured exactly.
                Time.time = 1000f;
                // Each failed pickup doubles the rest, 5, 10, 20, 40, and caps it at 60. Just
                // under the rest the drop is left alone; at the rest it is pulled again.
                foreach (float rest in new[] { 5f, 10f, 20f, 40f, 60f, 60f })
                {
                    Assert.False(Pulled(drop, Near));
                    float failed = Time.time;
                    Time.time = failed + rest - 0.1f;
                    Assert.False(Pulled(drop, Far));
                    Time.time = failed + rest;
                    Assert.True(Pulled(drop, Far));
                }
                // One more failed pickup starts a new 60 second rest.
                Pulled(drop, Near);
                Assert.False(Pulled(drop, Far));
                // Removing one coin changes the inventory, which ends the rest at once.
                bag.RemoveItem("$item_coins", 1);
                Assert.True(Pulled(drop, Far));
            }
        }

        [Fact]
        public void AnItemPulled150FramesWithoutArrivingRestsThreeSeconds()
        {
            using (var world = new World())
            {
                world.LocalPlayer();
                ItemDrop drop = Drop(world, Item("$item_stone", 1, 50), Far);
                Time.time = 2000f;
                // Held back every frame, as by a wall: it never reaches the player.
                for (int i = 0; i < 150; i++) Assert.True(Pulled(drop, Far));
                // After 150 frames of pulling without arrival, the 151st frame leaves the drop
                // alone.
                float stuck = Time.time;
                Assert.False(Pulled(drop, Far));
                Time.time = stuck + 2.9f;
                Assert.False(Pulled(drop, Far));
                // Exactly 3 seconds later it is pulled again; at 2.9 it was not.
                Time.time = stuck + 3f;
                Assert.True(Pulled(drop, Far));
            }
        }

        [Fact]
        public void FailedAddItemCallsAreCountedAndTheirCallersLogged()
        {
            using (var world = new World())
            {
                Inventory bag = world.LocalPlayer().GetInventory();
                Fill(bag);
                Time.unscaledTime += 2f;
                // Only lines written after this point are searched, so the test ignores earlier
                // log lines.
                int lines = Game.Log.Count;
                // 200 adds into a full bag, all of which fail.
                for (int i = 0; i < 200; i++) Assert.False(bag.AddItem(Item("$item_stone")));
                var added = Game.Log.Skip(lines).ToList();
                // The caller line must name this test method, the frame that called AddItem.
                Assert.Contains(added, l => l.StartsWith("[Info:Path of Draneza Fixes] AddItem failed for $item_stone in the player's inventory, called from: ")
                    && l.Contains(nameof(FailedAddItemCallsAreCountedAndTheirCallersLogged)));
                Assert.Contains(added, l => l.StartsWith("[Info:Path of Draneza Fixes] Failed AddItem calls so far: "));
            }
        }

        [Fact]
        public void ItemPrefabWithAnEmptyMeshColliderGetsABoxFittedToItsMesh()
        {
            using (var world = new World())
            {
                GameObject broken = PhysicsPrefab(world, "InventoryTestsAxe", null);
                GameObject working = PhysicsPrefab(world, "InventoryTestsHammer", new Mesh());
                GameObject go = world.Make("scene");
                // Inactive while the prefabs are added, so ZNetScene's Awake sees both of them
                // when the object is activated.
                go.SetActive(false);
                var scene = go.AddComponent<ZNetScene>();
                scene.m_prefabs.Add(broken);
                scene.m_prefabs.Add(working);
                go.SetActive(true);

                var box = broken.GetComponent<BoxCollider>();
                Assert.NotNull(box);
                // Compared as formatted strings, so float noise below the printed precision does
                // not fail. The mesh bounds (1, 0.5, 0.2) under the child's scale of 2 give the
                // size (2, 1, 0.4), and the child's offset gives the centre (0, 0.5, 0).
                Assert.Equal(new Vector3(0f, 0.5f, 0f).ToString(), box.center.ToString());
                Assert.Equal(new Vector3(2f, 1f, 0.4f).ToString(), box.size.ToString());
                // The empty Mesh Collider is disabled, not removed.
                Assert.False(broken.GetComponent<MeshCollider>().enabled);
                // A prefab whose collider has a mesh is left alone.
                Assert.Null(working.GetComponent<BoxCollider>());
                Assert.True(working.GetComponent<MeshCollider>().enabled);
            }
        }

        [Fact]
        public void QuickStackStoreSortLeavesPathOfValheimanCellsAlone()
        {
            using (var world = new World())
            using (Game.Set("Quick Stack Store", "Only slot locking with Runeheim QOL", false))
            {
                Player player = world.LocalPlayer();
                // Five backpack rows, so row 5 is the first of the cell rows below them.
                player.SetInventorySize(5);
                Inventory bag = player.GetInventory();
                ItemDrop.ItemData axe = Item("$item_axe", type: ItemType.Tool);
                bag.AddItem(axe, 0, 5);
                bag.AddItem(Item("$item_wood", 10, 50), 0, 1);
                // The axe in the cell at (0, 5) stays put.
                SortModule.SortPlayerInv(player);
                Assert.Equal(new Vector2i(0, 5), axe.m_gridPos);
                using (Game.Set("Quick Stack Store", "Leave Path of Valheiman slots alone", false))
                    SortModule.SortPlayerInv(player);
                // With the cells not protected, the sort pulls the axe up to (0, 1), into the
                // backpack rows.
                Assert.Equal(new Vector2i(0, 1), axe.m_gridPos);
            }
        }

        [Fact]
        public void BackpackGrowsToTheExtraRowsOnSpawnAndOnASettingChange()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                Inventory bag = player.GetInventory();
                // A new player starts with 4 rows.
                Assert.Equal(4, bag.GetHeight());
                player.OnSpawned(false);
                // Five backpack rows, and Path of Valheiman's two cell rows below them.
                Assert.Equal(5 + 2, bag.GetHeight());
                using (Game.Set("Inventory", "Extra backpack rows", 3))
                {
                    // 4 + 3 = 7 backpack rows, applied as soon as the setting changes.
                    Assert.Equal(7 + 2, bag.GetHeight());
                    string rows;
                    Assert.True(player.TryGetUniqueKeyValue("invrows", out rows));
                    // The row count is stored on the player under "invrows".
                    Assert.Equal("7", rows);
                    using (Game.Set("Inventory", "Manage backpack rows", false))
                    using (Game.Set("Inventory", "Extra backpack rows", 5))
                        Assert.Equal(7 + 2, bag.GetHeight());
                }
                Player other = world.LocalPlayer(name: "Other");
                using (Game.Set("Inventory", "Manage backpack rows", false))
                {
                    other.OnSpawned(false);
                    // Spawning with management off leaves the default 4 rows.
                    Assert.Equal(4, other.GetInventory().GetHeight());
                }
            }
        }

        [Fact]
        public void LoweringTheExtraRowsNeverShrinksABackpackAndSmallerSizesAreRaised()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                Inventory bag = player.GetInventory();
                player.SetInventorySize(8);
                player.OnSpawned(false);
                // Backpack rows, and Path of Valheiman's two cell rows below them.
                Assert.Equal(8 + 2, bag.GetHeight());
                using (Game.Set("Inventory", "Extra backpack rows", 0))
                {
                    // Extra rows set to 0 would mean 4 rows, but the bag keeps its 8.
                    Assert.Equal(8 + 2, bag.GetHeight());
                    player.SetInventorySize(3);
                    // A size below 4 + 0 is raised to 4.
                    Assert.Equal(4 + 2, bag.GetHeight());
                }
                // When the setting returns to its default, 4 + 1 = 5 rows.
                Assert.Equal(5 + 2, bag.GetHeight());
            }
        }

        [Fact]
        public void ItemStacksRewriteLeavesSingleUtilityItemsSingle()
        {
            using (var world = new World())
            {
                GameObject ring = ItemPrefab(world, "InventoryTestsRing", Item("$item_ring", type: ItemType.Utility));
                GameObject quiver = ItemPrefab(world, "InventoryTestsQuiver", Item("$item_quiver", max: 5, type: ItemType.Utility));
                GameObject wood = ItemPrefab(world, "InventoryTestsWood", Item("$item_wood", max: 50));
                GameObject go = world.Make("objectdb");
                go.SetActive(false);
                var db = go.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { ring, quiver, wood });
                // ItemStacksRewrite changes the stack sizes when ObjectDB wakes.
                go.SetActive(true);
                int multiplier = ItemStacksRewrite.ItemStacksRewrite.StackMultiplier.Value;
                // A single Utility item stays at 1. A Utility item that already stacks, and a
                // normal material, are multiplied.
                Assert.Equal(1, MaxStack(ring));
                Assert.Equal(5 * multiplier, MaxStack(quiver));
                Assert.Equal(50 * multiplier, MaxStack(wood));
            }
        }

        [Fact]
        public void MultiUserChestNeverSwapsACellItemIntoTheChest()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                player.SetInventorySize(5);
                Inventory bag = player.GetInventory();
                ItemDrop.ItemData axe = Item("$item_axe", type: ItemType.Tool);
                ItemDrop.ItemData wood = Item("$item_wood", 10, 50);
                bag.AddItem(axe, 0, 5);
                bag.AddItem(wood, 1, 1);
                Inventory chest = world.Make<Container>("chest").GetInventory();
                ItemDrop.ItemData sword = Item("$item_sword", type: ItemType.OneHandedWeapon);
                chest.AddItem(sword, 0, 0);

                // Swapping the chest's sword into the cell holding the axe is refused, and both
                // items stay where they were.
                Assert.False(ContainerHandler.RemoveItemFromChest(chest, sword, bag, new Vector2i(0, 5), axe));
                Assert.True(bag.ContainsItem(axe) && chest.ContainsItem(sword));
                // The same swap into the backpack slot holding the wood goes through.
                Assert.True(ContainerHandler.RemoveItemFromChest(chest, sword, bag, new Vector2i(1, 1), wood));
                Assert.True(bag.ContainsItem(sword) && chest.ContainsItem(wood));
                using (Game.Set("Multi User Chest", "Keep Path of Valheiman slots", false))
                    Assert.True(ContainerHandler.RemoveItemFromChest(chest, wood, bag, new Vector2i(0, 5), axe));
                Assert.True(chest.ContainsItem(axe));
            }
        }

        [Fact]
        public void MouseTweaksMovesACellItemOnlyWhenItsSlotIsCtrlClicked()
        {
            using (var world = new World())
            {
                InventoryGrid grid = OpenChest(world, out Inventory bag, out ItemDrop.ItemData hammer);
                // The element at column 2, row 5 of an 8-wide grid: the cell holding the hammer.
                GameObject slot = grid.GetElement(2, 5, 8).m_go;

                // A drag over the cell moves nothing; a Ctrl + click on it moves the hammer.
                Assert.False(MoveAndDrop.TryMove(grid, slot));
                Assert.True(bag.ContainsItem(hammer));
                CtrlClick(slot);
                Assert.False(bag.ContainsItem(hammer));

                ItemDrop.ItemData pickaxe = Item("$item_pickaxe", type: ItemType.Tool);
                bag.AddItem(pickaxe, 2, 5);
                using (Game.Set("MouseTweaks", "Keep Path of Valheiman slots", false))
                    Assert.True(MoveAndDrop.TryMove(grid, slot));
                Assert.False(bag.ContainsItem(pickaxe));
            }
        }

        [Fact]
        public void AClickLetsOnlyItsOwnSlotMoveAndOnlyInItsFrame()
        {
            using (var world = new World())
            {
                InventoryGrid grid = OpenChest(world, out Inventory bag, out ItemDrop.ItemData hammer);
                GameObject slot = grid.GetElement(2, 5, 8).m_go;
                GameObject other = grid.GetElement(3, 5, 8).m_go;

                // A click on another slot does not let this slot move.
                Click(other);
                Assert.False(MoveAndDrop.TryMove(grid, slot));
                Click(slot);
                // The click is over once the next frame runs.
                Game.Frames();
                Assert.False(MoveAndDrop.TryMove(grid, slot));
                Assert.True(bag.ContainsItem(hammer));
                Click(slot);
                // A click on the slot itself, in the same frame, lets it move.
                Assert.True(MoveAndDrop.TryMove(grid, slot));
            }
        }

        [Fact]
        public void QuickStackStoreOnlyLocksSlotsWithRuneheimQol()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                // The same id is used below to get this player's config.
                player.SetPlayerID(6006, "Tester");
                Inventory bag = player.GetInventory();
                ItemDrop.ItemData wood = Item("$item_wood", 10, 50);
                ItemDrop.ItemData amber = Item("$item_amber", 2, 20);
                ItemDrop.ItemData axe = Item("$item_axe", type: ItemType.Tool);
                bag.AddItem(wood, 0, 2);
                bag.AddItem(amber, 0, 3);
                bag.AddItem(axe, 0, 4);
                UserConfig config = UserConfig.GetPlayerConfig(6006);
                config.FavoritedItems.Add("$item_axe");
                config.TrashFlaggedItems.Add("$item_wood");

                // Only slot locking is active: neither the sort nor trashing amber does anything.
                SortModule.DoSort(player);
                TrashModule.TrashOrTrashFlagItem(player, amber, false);
                // the inventory opens: Quick Stack Store's buttons on it, the trash can among them, stay hidden
                var gui = world.Make<InventoryGui>("gui");
                gui.Show(null);
                // All of Quick Stack Store's buttons on the inventory exist but stay inactive.
                Assert.All(gui.GetComponentsInChildren<Button>(true), b => Assert.False(b.gameObject.activeSelf));
                Assert.Equal(new Vector2i(0, 2), wood.m_gridPos);
                Assert.True(bag.ContainsItem(amber));
                // The wood added to the trash flags is not treated as flagged.
                Assert.False(config.IsItemNameConsideredTrashFlagged(wood.m_shared));
                // The favourited axe is locked in place; the wood is not.
                Assert.False(InvActions.Movable(player, axe));
                Assert.True(InvActions.Movable(player, wood));

                using (Game.Set("Quick Stack Store", "Only slot locking with Runeheim QOL", false))
                {
                    Assert.True(InvActions.Movable(player, axe));
                    gui.Hide();
                    gui.Show(null);
                    Button[] buttons = gui.GetComponentsInChildren<Button>(true);
                    // With the setting off, reopening the inventory shows all nine buttons.
                    Assert.Equal(9, buttons.Length);
                    Assert.All(buttons, b => Assert.True(b.gameObject.activeSelf));
                    SortModule.DoSort(player);
                    // The sort now moves the wood, and quick trash removes it as a flagged item.
                    Assert.Equal(new Vector2i(0, 3), wood.m_gridPos);
                    TrashModule.DoQuickTrash(player);
                    Assert.False(bag.ContainsItem(wood));
                }
            }
        }

        private static ItemDrop.ItemData Item(string name, int stack = 1, int max = 1, ItemType type = ItemType.Material, int quality = 1)
        {
            // Defaults to a single quality 1 material that does not stack.
            var item = new ItemDrop.ItemData { m_stack = stack, m_quality = quality };
            item.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = max, m_itemType = type };
            return item;
        }

        // Fills every empty slot with a single stone.
        private static void Fill(Inventory bag)
        {
            while (bag.HaveEmptySlot()) bag.AddItem(Item("$item_stone"));
        }

        private static ItemDrop Drop(World world, ItemDrop.ItemData item, Vector3 at)
        {
            var drop = world.Make<ItemDrop>("InventoryTestsDrop");
            drop.m_itemData = item;
            drop.transform.position = at;
            return drop;
        }

        // Puts the drop at the place and runs one frame: true when auto pickup pulled it or picked it up.
        private static bool Pulled(ItemDrop drop, Vector3 at)
        {
            drop.transform.position = at;
            // The frame must return an empty string, so any report during it fails the test.
            Assert.Equal("", Game.Frames());
            // A picked up drop is destroyed, and a destroyed Unity object compares equal to null,
            // so pickup counts as pulled just like any movement away from the place.
            return drop == null || drop.transform.position != at;
        }

        // A physics item: a root with an empty or filled Mesh Collider, and a child at (0, 0.5, 0), scaled 2, with a mesh.
        private static GameObject PhysicsPrefab(World world, string name, Mesh collider)
        {
            GameObject prefab = world.Prefab(name);
            prefab.layer = 12;
            var child = new GameObject("model");
            child.transform.SetParent(prefab.transform, false);
            child.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            child.transform.localScale = new Vector3(2f, 2f, 2f);
            var mesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(1f, 0.5f, 0.2f)) };
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            prefab.AddComponent<ItemDrop>();
            prefab.AddComponent<Rigidbody>();
            // A null mesh stands for the broken collider; any mesh stands for a working one.
            prefab.AddComponent<MeshCollider>().sharedMesh = collider;
            return prefab;
        }

        private static GameObject ItemPrefab(World world, string name, ItemDrop.ItemData item)
        {
            GameObject prefab = world.Prefab(name);
            prefab.AddComponent<ItemDrop>().m_itemData = item;
            return prefab;
        }

        private static int MaxStack(GameObject prefab)
        {
            return prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        }

        // The local player's 5 backpack rows (Path of Valheiman's cells below, from row 5) in a grid, beside an open chest;
        // a hammer in the cell at (2, 5).
        private static InventoryGrid OpenChest(World world, out Inventory bag, out ItemDrop.ItemData hammer)
        {
            Player player = world.LocalPlayer();
            player.SetInventorySize(5);
            bag = player.GetInventory();
            // Opening the inventory with a chest container.
            world.Make<InventoryGui>("gui").Show(world.Make<Container>("chest"));
            var grid = world.Make<InventoryGrid>("grid");
            // The grid is bound to the bag before the hammer goes into the cell at (2, 5).
            grid.UpdateInventory(bag);
            hammer = Item("$item_hammer", type: ItemType.Tool);
            bag.AddItem(hammer, 2, 5);
            return grid;
        }

        private static void Click(GameObject slot)
        {
            var handler = slot.GetComponent<UIInputHandler>();
            // Calls the slot's left-button-down handler directly, as the game would on a press.
            handler.m_onLeftDown(handler);
        }

        private static void CtrlClick(GameObject slot)
        {
            // Control is held only for this click and released in finally, so a failed assert
            // never leaves it held for later tests.
            Input.Hold(KeyCode.LeftControl);
            try { Click(slot); }
            finally { Input.Release(KeyCode.LeftControl); }
        }
    }
}
