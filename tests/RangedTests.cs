// Ranged and slots: crossbow poses and knockback, Hunter Legacy quivers and bow key, quiver cells, hip lantern.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Hunter_Legacy;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PathOfDranezaFixes.Tests
{
    public class RangedTests
    {
        /// <summary>
        /// Section name of the Valheim Armory settings that the crossbow pose tests change through
        /// Game.Set.
        /// </summary>
        private const string Armory = "Valheim Armory";
        // How Valheim Armory's crossbow models come, turned against the game's Arbalest.
        private static readonly Vector3 Crooked = new Vector3(15f, 90f, 20f);
        /// <summary>
        /// A half turn about X sends the model's front (+Z) to -Z and its top (+Y) to -Y, so a
        /// model built this way points backward and upside down.
        /// </summary>
        private static readonly Vector3 Backward = new Vector3(180f, 0f, 0f);

        /// <summary>
        /// The iron crossbow's box must end up where the Arbalest's box is, in world space, in a
        /// viking's hand and on an item stand; on the ballista only its turn is compared.
        /// </summary>
        [Fact]
        public void ArmoryCrossbowSitsLikeTheArbalestInTheHandOnStandsAndOnTheBallista()
        {
            using (var world = new World())
            {
                Items(world, Crossbow("CrossbowArbalest", Vector3.zero), Iron());
                SitsLike(Body(Viking(world, "CrossbowArbalest")), Body(Viking(world, "VACrossbowIron")));
                SitsLike(Body(Stand(world, "CrossbowArbalest")), Body(Stand(world, "VACrossbowIron")));
                // The Arbalest is mounted first, so its box's world rotation is the target that
                // the iron crossbow's box on a second ballista must match.
                Transform arbalest = Body(PovBallista(world, "CrossbowArbalest").holder);
                BallistaPiece ballista = PovBallista(world, "VACrossbowIron");
                Turned(arbalest.rotation, Body(ballista.holder));
                // Turning the crossbow must not leave the holder moved: it stays at the home
                // position the piece records.
                Assert.Equal(ballista.holder.localPosition, ballista.holderHome);
                // Its display copy holds the crossbow as the holder does.
                Transform copy = ballista.CrossbowCopy(ObjectDB.instance.GetItemPrefab("VACrossbowIron")).transform;
                // Passing false keeps the copy's local pose, so it sits under the mount exactly as
                // the crossbow sits under the holder.
                copy.SetParent(ballista.mount, false);
                SitsLike(Body(ballista.holder), Body(copy));
                Assert.Contains(Game.Log, l => l.Contains("Crossbow pose: VACrossbowIron turned"));
            }
        }

        [Fact]
        public void CrossbowTurnSettingsAddToThePoseReposeWhatIsShownAndOffLeavesTheModel()
        {
            using (var world = new World())
            {
                Items(world, Crossbow("CrossbowArbalest", Vector3.zero), Iron());
                Transform hand = Viking(world, "VACrossbowIron");
                Transform stand = Stand(world, "VACrossbowIron");
                Transform mount = PovBallista(world, "VACrossbowIron").mount;
                // Each setting is scoped by its using block, so the turns below hold only inside
                // it and later checks see the defaults again.
                using (Game.Set(Armory, "Crossbow hand rotation", "0, 0, 90"))
                using (Game.Set(Armory, "Crossbow rotation per crossbow", "junk; vacrossbowiron = 10, 0, 0"))
                using (Game.Set(Armory, "Crossbow item stand rotation", "0, 90, 0"))
                using (Game.Set(Armory, "Crossbow ballista rotation", "0, 90, 0"))
                {
                    Game.Frames(1);
                    // The per-crossbow turn (10, 0, 0) and the hand turn (0, 0, 90) add up to (10,
                    // 0, 90) relative to the hand.
                    Turned(hand.rotation * Quaternion.Euler(10f, 0f, 90f), Body(hand));
                    // On the stand the per-crossbow 10° on X joins the stand turn (0, 90, 0),
                    // giving (10, 90, 0).
                    Turned(stand.rotation * Quaternion.Euler(10f, 90f, 0f), Body(stand));
                    // On the stand it spins in place about the model's middle.
                    Assert.True(Vector3.Distance(stand.localToWorldMatrix.MultiplyPoint3x4(new Vector3(0f, 0.03f, 0.4f)), Body(stand).GetComponent<MeshRenderer>().bounds.center) < 0.001f);
                    // The ballista gets only its own (0, 90, 0); the per-crossbow 10° is not added
                    // there.
                    Turned(mount.rotation * Quaternion.Euler(0f, 90f, 0f), Body(mount));
                }
                // With the pose setting off, nothing is corrected: the box keeps the Crooked turn
                // it was built with, relative to hand, stand and mount alike.
                using (Game.Set(Armory, "Fix crossbow pose", false))
                {
                    Game.Frames(1);
                    Turned(hand.rotation * Quaternion.Euler(Crooked), Body(hand));
                    Turned(stand.rotation * Quaternion.Euler(Crooked), Body(stand));
                    Turned(mount.rotation * Quaternion.Euler(Crooked), Body(mount));
                }
            }
        }

        /// <summary>
        /// The front and top are read from the model, so a model built facing the other way is
        /// still turned round rather than only tilted.
        /// </summary>
        [Fact]
        public void AlignmentKeepsTheFrontAndTopFoundInTheModel()
        {
            using (var world = new World())
            {
                // Modelled pointing backward and upside down: turned round to face where the Arbalest faces.
                Items(world, Crossbow("CrossbowArbalest", Vector3.zero), Crossbow("VACrossbowBronze", Backward));
                SitsLike(Body(Viking(world, "CrossbowArbalest")), Body(Viking(world, "VACrossbowBronze")));
                // The log names the turn chosen for each place and reports that both front and top
                // were found in the model.
                Assert.Contains(Game.Log, l => l.Contains("Crossbow pose: VACrossbowBronze turned 180° in the hand and 180° on item stands (front found, top found)."));
            }
        }

        /// <summary>
        /// The bolt carries a push of 40 and the Crossbows skill; the game's ballista projectile
        /// carries 60.
        /// </summary>
        [Fact]
        public void CrossbowAndBallistaShotsPushWithNoForceWhileOffAndWithTheStrengthWhileOn()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                Turret ballista = GameBallista(world);
                var bolt = new HitData { m_pushForce = 40f, m_skill = Skills.SkillType.Crossbows };
                // With knockback off, both the crossbow bolt and the ballista shot keep no force
                // at all.
                Assert.Equal(0f, Shot(world, player, bolt, null));
                Assert.Equal(0f, Shoot(ballista));
                using (Game.Set("Combat", "Crossbow and ballista knockback", true))
                {
                    // At the default strength the bolt keeps its full 40.
                    Assert.Equal(40f, Shot(world, player, bolt, null));
                    using (Game.Set("Combat", "Crossbow and ballista knockback strength", 0.5f))
                    {
                        // Strength scales the push: 40 × 0.5 = 20 for the bolt and 60 × 0.5 = 30
                        // for the ballista shot.
                        Assert.Equal(20f, Shot(world, player, bolt, null));
                        Assert.Equal(30f, Shoot(ballista));
                    }
                }
            }
        }

        /// <summary>
        /// Knockback is left off here, so a shot that counts drops to 0 while a shot outside the
        /// rule keeps its 40.
        /// </summary>
        [Fact]
        public void OnlyCrossbowShotsOfPlayersOrNoOwnerAndBallistaShotsCount()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer();
                Humanoid skeleton = world.Make<Humanoid>("Skeleton");
                var crossbow = new ItemDrop.ItemData();
                crossbow.m_shared.m_skillType = Skills.SkillType.Crossbows;
                Assert.Equal(0f, Shoot(GameBallista(world)));
                // With no owner, the item's Crossbows skill makes the shot count even though the
                // hit names no skill.
                Assert.Equal(0f, Shot(world, null, new HitData { m_pushForce = 40f }, crossbow));
                // A creature's crossbow shot does not count and keeps its force, though both the
                // hit and the item say Crossbows.
                Assert.Equal(40f, Shot(world, skeleton, new HitData { m_pushForce = 40f, m_skill = Skills.SkillType.Crossbows }, crossbow));
                // A player's bow shot does not count.
                Assert.Equal(40f, Shot(world, player, new HitData { m_pushForce = 40f, m_skill = Skills.SkillType.Bows }, null));
            }
        }

        [Fact]
        public void HunterLegacyQuiversWearInTheQuiverSlotAsAccessoriesAndLeaveTheUtilityCell()
        {
            using (var world = new World())
            {
                Items(world);
                // The first prefab listed for the local "quiver" slot is one of Hunter Legacy's
                // quivers.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(CustomSlotSystem.LocalSlotPrefabs["quiver"][0]);
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Hunter Legacy makes it a cape; the game loads its ObjectDB again for the world.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
                Items(world);
                // Reloading must set the same shared data back to Utility.
                Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
                Player player = world.LocalPlayer();
                ItemDrop.ItemData quiver = Give(player, prefab);
                Assert.True(Quivers.Is(quiver));
                // Path of Valheiman's utility slot must not claim the quiver.
                Assert.Null(State.UtilitySlotFor(quiver));
                // Hunter Legacy still wears it (Path of Valheiman's own slot does not take it) and its arrow cells open.
                Assert.True(player.EquipItem(quiver));
                Assert.Same(quiver, player.m_utilityItem);
                Assert.Null(QuiverSlot.Get(player));
                // The quiver is worn as the game's utility item outside the quiver slot, and it
                // still opens three arrow cells.
                Assert.Equal(3, EquipmentApi.ArrowCells(player));
                // Path of Valheiman put it in its utility cell; the next frame's check moves it out.
                quiver.m_gridPos = new Vector2i(Cells.Column[Slot.Utility], EquipRows.FirstRow);
                Game.Frames(1);
                // One frame later the quiver sits above the equipment rows, and the move is logged
                // once.
                Assert.True(quiver.m_gridPos.y < EquipRows.FirstRow);
                Assert.Contains("[Info:Path of Draneza Fixes] Hunter Legacy quivers: moved a quiver out of Path of Valheiman's utility cell.", Game.Log);
            }
        }

        /// <summary>
        /// Equipping either kind of quiver takes the other off, so the quiver slot and the Hunter
        /// Legacy quiver are never worn together.
        /// </summary>
        [Fact]
        public void OneQuiverIsWornAtATimeWhicheverKindGoesOn()
        {
            using (var world = new World())
            {
                Items(world);
                Player player = world.LocalPlayer();
                ItemDrop.ItemData hunter = Give(player, ObjectDB.instance.GetItemPrefab("ArmorDemonHunterQuiver_DO"));
                GameObject own = world.Prefab("PoV_QuiverLeather");
                // The bare prefab gets an ItemDrop whose drop prefab is the prefab itself, as the
                // game's item prefabs have.
                own.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = own;
                ItemDrop.ItemData pov = Give(player, own);
                Assert.True(player.EquipItem(pov));
                Assert.Same(pov, QuiverSlot.Get(player));
                Assert.True(player.EquipItem(hunter));
                // Putting on the Hunter quiver empties Path of Valheiman's quiver slot.
                Assert.Null(QuiverSlot.Get(player));
                Assert.True(player.EquipItem(pov));
                Assert.Same(pov, QuiverSlot.Get(player));
                Assert.False(player.IsItemEquiped(hunter));
            }
        }

        [Fact]
        public void BowKeyPressCountsAsSecondaryAttackWhenSetAndInputIsFree()
        {
            using (var world = new World())
            {
                Items(world);
                Player player = world.LocalPlayer();
                Assert.True(player.EquipItem(Give(player, ObjectDB.instance.GetItemPrefab("BowHunterRecurve_DO"))));
                // With no key set, pressing the button starts no secondary attack.
                Assert.False(PressedWith(KeyCode.Mouse3));
                using (Game.Set("Hunter Legacy", "Bow secondary attack key", new KeyboardShortcut(KeyCode.Mouse3)))
                {
                    Assert.True(PressedWith(KeyCode.Mouse3));
                    // An open menu means input is not free, so the same key press is then ignored.
                    world.Make<Menu>("Menu").m_visible = true;
                    Assert.False(PressedWith(KeyCode.Mouse3));
                }
            }
        }

        [Fact]
        public void QuiverCellGroupIsHiddenAfterPlaceUnlessTurnedOff()
        {
            using (var world = new World())
            {
                // Path of Valheiman places its cells when the game's HUD wakes.
                world.Make<Hud>("Hud");
                // The groups are placed when the HUD wakes, and of the four only the third, the
                // quiver cells, is left hidden.
                Assert.Equal(new[] { true, true, false, true }, HudCells.groups.Select(g => g.gameObject.activeSelf));
                using (Game.Set("Path of Valheiman", "Hide quiver cells on the HUD", false))
                {
                    // A second HUD woken with hiding turned off leaves every group active.
                    world.Make<Hud>("Hud");
                    Assert.All(HudCells.groups, g => Assert.True(g.gameObject.activeSelf));
                }
            }
        }

        [Fact]
        public void BeltLanternCellTakesTheHipLanternAndShowsItWhileOpen()
        {
            using (var world = new World())
            {
                Items(world);
                Player player = world.LocalPlayer();
                ItemDrop.ItemData lantern = Give(player, HipLantern.HipLanternPlugin.Item);
                Assert.True(player.EquipItem(lantern));
                // The belt lantern slot accepts the hip lantern and the shoulder slot refuses it.
                Assert.True(State.Accepts(Slot.BeltLantern, lantern));
                Assert.False(State.Accepts(Slot.Shoulder, lantern));
                // While the belt lantern slot is closed it shows nothing, even though the lantern
                // is equipped.
                Assert.Null(State.Item(player, Slot.BeltLantern));
                // State.Closed persists between tests, so the slot is closed again in finally even
                // when an assertion fails.
                State.Closed.Remove(Slot.BeltLantern);
                try
                {
                    // One frame is needed before the open slot picks up the equipped lantern.
                    Game.Frames(1);
                    Assert.Same(lantern, State.Item(player, Slot.BeltLantern));
                    Assert.Same(lantern, EquipRows.Wanted(player, Slot.BeltLantern));
                }
                finally
                {
                    State.Closed.Add(Slot.BeltLantern);
                }
            }
        }

        // The game's prefabs live as long as the game, and the fix keeps what it measured of them: each is made once.
        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

        // A crossbow whose "attach" model is one box, 1 m long ahead of the grip and a little above it, turned by model.
        private static GameObject Crossbow(string name, Vector3 model, Vector3 attachAt = default(Vector3))
        {
            // Reuses the prefab already made under this name, so every test sees the same object
            // and whatever was measured from it.
            if (Made.TryGetValue(name, out GameObject made)) return made;
            GameObject prefab = GameObject.CreatePrefab(name);
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.transform.localPosition = attachAt;
            var body = new GameObject("body");
            body.transform.SetParent(attach.transform, false);
            body.transform.localRotation = Quaternion.Euler(model);
            // The box is 1 m long on Z, from -0.1 to 0.9 around its centre at 0.4, and its centre
            // is 3 cm up, so the model's front and top can be read from its shape.
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.03f, 0.4f), new Vector3(0.3f, 0.1f, 1f)) };
            body.AddComponent<MeshRenderer>();
            ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            // A two-handed weapon using the Crossbows skill, so it is handled as a crossbow.
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            item.m_shared.m_skillType = Skills.SkillType.Crossbows;
            return Made[name] = prefab;
        }

        // Its model sits crooked, on an "attach" moved off the prefab's origin.
        private static GameObject Iron()
        {
            // The attach offset of (0.05, 0.1, 0) means matching the Arbalest needs both a turn
            // and a shift.
            return Crossbow("VACrossbowIron", Crooked, new Vector3(0.05f, 0.1f, 0f));
        }

        private static void Items(World world, params GameObject[] prefabs)
        {
            // Each call makes a new ObjectDB holding the given prefabs and rebuilds its registers,
            // much as the game loads it again for a world.
            ObjectDB db = world.Make<ObjectDB>("ObjectDB");
            db.m_items.AddRange(prefabs);
            db.UpdateRegisters();
        }

        private static ItemDrop.ItemData Give(Humanoid who, GameObject prefab)
        {
            // Clones the prefab's item data so the inventory holds its own item and not the
            // prefab's.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            Assert.True(who.GetInventory().AddItem(item));
            return item;
        }

        // A viking holding the crossbow in the right hand; returns the hand.
        private static Transform Viking(World world, string crossbow)
        {
            var viking = world.Make("Viking", typeof(VisEquipment), typeof(Humanoid)).GetComponent<Humanoid>();
            Transform hand = world.Make("hand").transform;
            hand.SetParent(viking.transform, false);
            // The hand is tilted 30° about X, so the comparisons check a real turn and not just
            // the identity.
            hand.localRotation = Quaternion.Euler(30f, 0f, 0f);
            viking.GetComponent<VisEquipment>().m_rightHand = hand;
            Assert.True(viking.EquipItem(Give(viking, ObjectDB.instance.GetItemPrefab(crossbow))));
            // Runs one frame so the held item's visual is attached before the hand is returned.
            Game.Frames(1);
            return hand;
        }

        // An item stand showing the crossbow, as the game loads it from its ZDO.
        private static Transform Stand(World world, string crossbow)
        {
            // Makes a ZDOMan only if none exists, so the stand's ZNetView can hand out a ZDO.
            if (ZDOMan.instance == null) new ZDOMan();
            GameObject stand = world.Make("itemstand", typeof(ZNetView), typeof(ItemStand));
            // The stand is turned 45° about Y, so poses are checked away from the world axes.
            stand.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            // The stand reads the item's name from the ZDO's "item" key, as the game does when it
            // loads a stand.
            stand.GetComponent<ZNetView>().GetZDO().Set("item", crossbow);
            Game.Frames(1);
            return stand.transform;
        }

        // Path of Valheiman's ballista loaded with the crossbow; it mounts the crossbow on its holder in its first frame.
        private static BallistaPiece PovBallista(World world, string crossbow)
        {
            BallistaPiece piece = world.Make<BallistaPiece>("piece_ballista");
            piece.mount = world.Make("mount").transform;
            piece.mount.SetParent(piece.transform, false);
            // The mount is turned -30° about Y and the holder sits 0.2 up and 0.5 forward, so
            // neither pose is the identity.
            piece.mount.localRotation = Quaternion.Euler(0f, -30f, 0f);
            piece.holder = world.Make("holder").transform;
            piece.holder.SetParent(piece.mount, false);
            piece.holder.localPosition = new Vector3(0f, 0.2f, 0.5f);
            piece.snap.Crossbow = crossbow;
            // The mounting frame must produce no output.
            Assert.Equal("", Game.Frames(1));
            return piece;
        }

        private static Transform Body(Transform under)
        {
            // The first MeshRenderer below the transform is the crossbow's box.
            return under.GetComponentInChildren<MeshRenderer>().transform;
        }

        private static void SitsLike(Transform expected, Transform actual)
        {
            // Positions may differ by at most 1 mm; the message prints both points on failure.
            Assert.True(Vector3.Distance(expected.position, actual.position) < 0.001f, expected.position + " " + actual.position);
            Turned(expected.rotation, actual);
        }

        private static void Turned(Quaternion expected, Transform actual)
        {
            // Rotations may differ by at most half a degree.
            Assert.True(Quaternion.Angle(expected, actual.rotation) < 0.5f, expected + " " + actual.rotation);
        }

        // The force a projectile keeps after Setup.
        private static float Shot(World world, Character owner, HitData hit, ItemDrop.ItemData item)
        {
            Projectile bolt = world.Make<Projectile>("bolt");
            bolt.Setup(owner, Vector3.forward * 60f, 0f, hit, item, null);
            // Fires a bolt 60 m/s forward and returns the force left in it after Setup.
            return bolt.m_attackForce;
        }

        private static Turret GameBallista(World world)
        {
            Turret turret = world.Make<Turret>("piece_turret");
            turret.m_projectile = world.Prefab("turret_bolt");
            // The ballista's projectile prefab carries an attack force of 60.
            turret.m_projectile.AddComponent<Projectile>().m_attackForce = 60f;
            return turret;
        }

        private static float Shoot(Turret turret)
        {
            turret.ShootProjectile();
            // Finds the one spawned clone; it is destroyed so that a second Shoot in the same test
            // still finds exactly one, as Single requires.
            Projectile shot = Object.FindObjectsOfType<Projectile>().Single(p => p.name == "turret_bolt(Clone)");
            Object.Destroy(shot.gameObject);
            return shot.m_attackForce;
        }

        // Presses the key for a frame: whether Hunter Legacy's bow in the player's hands made its secondary attack.
        private static bool PressedWith(KeyCode key)
        {
            // Counts the bow's secondary attacks before the press; two frames give the press and
            // its attack time to register.
            int before = BowAttack.Secondary.Count;
            Input.Press(key);
            Game.Frames(2);
            return BowAttack.Secondary.Count > before;
        }
    }
}
