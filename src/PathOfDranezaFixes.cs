/*
 * Changes game behaviour through Harmony patches in five static classes, each set up by its own
 * Apply call. Each Apply binds BepInEx config entries, looks up its target methods by name with
 * AccessTools, and logs and skips its patch when a lookup fails. The patches keep characters drawn
 * near a close camera, roll bonus ammo for each batch of a bulk craft, keep a chest mod from
 * swapping items out of special inventory cells, extend how far creatures stay drawn by lowering
 * LODGroup heights, and recolour critical damage numbers. State is held in static fields, and
 * prefixes and postfixes of the same call pass values through them, so each pair depends on
 * Harmony running them in order around that call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Works in two ways: a postfix on Player.FixedUpdate shows a player again when the camera is
    /// within 2 m of the feet but outside the body capsule, and Tick turns on updateWhenOffscreen
    /// for the local player's skinned meshes, recording which ones it changed so that Restore
    /// undoes only those.
    /// </summary>
    internal static class CharacterVisibility
    {
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Open delegate over Character.SetVisible, taking the character as its first argument. It
        /// is bound in Apply before the patch is applied, so the postfix never sees it unset.
        /// </summary>
        private static Action<Character, bool> _setVisible;
        /// <summary>
        /// Unscaled-time mark before which Tick returns early. It starts at 0, so the first call
        /// scans.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Set after the first log of changed meshes, so that message is written once.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Meshes this class switched on. Restore turns only these back off, so meshes that already
        /// updated offscreen keep their own setting.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> Changed = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Reused scratch list for GetComponentsInChildren. It is cleared before and after each
        /// scan so it holds no renderers between scans.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> Found = new List<SkinnedMeshRenderer>();

        // The game hides a character, with its weapon, once the camera is within this
        // distance of its feet. A close third-person camera therefore made your own
        // character vanish (e.g. aiming up with a bow). Characters now stay hidden
        // only while the camera is inside their body.
        private const float VanillaHideDistance = 2f;
        /// <summary>
        /// A point more than 0.45 m from the body axis counts as outside the body.
        /// </summary>
        private const float BodyRadius = 0.45f;
        /// <summary>
        /// The lower end of the capsule sits 0.3 m above the transform position along the
        /// character's up axis.
        /// </summary>
        private const float FeetMargin = 0.3f;
        private const float HeadMargin = 0.15f;

        /// <summary>
        /// Patches only when both reflection lookups succeed. Turning the toggle off restores the
        /// meshes at once; turning it on takes effect at the next FixedUpdate and the next Tick
        /// scan.
        /// </summary>
        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Graphics", "Keep characters visible near the camera", true,
                "The game hides a character, with its weapon, while the camera is less than 2 m from its feet, "
                + "so a close third-person camera (for example aiming up with a bow) makes your own character vanish. "
                + "On: a character is hidden only while the camera is inside its body. "
                + "Your own armor and weapon are also kept from vanishing at the screen edge. Applies at once.");
            _enabled.SettingChanged += delegate
            {
                if (!_enabled.Value) Restore();
            };

            MethodInfo tick = AccessTools.Method(typeof(Player), "FixedUpdate");
            MethodInfo setVisible = AccessTools.Method(typeof(Character), "SetVisible");
            if (tick == null || setVisible == null)
            {
                log.LogWarning("Player.FixedUpdate or Character.SetVisible not found; characters near the camera are hidden as in Valheim.");
                return;
            }
            // With the target null and virtual call on, the delegate dispatches to the instance's
            // own override of SetVisible.
            _setVisible = AccessTools.MethodDelegate<Action<Character, bool>>(setVisible, null, true);
            harmony.Patch(tick,
                postfix: new HarmonyMethod(typeof(CharacterVisibility), nameof(AfterFixedUpdate)));
        }

        /// <summary>
        /// ___m_attachPointCamera is Harmony's injection of that private field. While it is
        /// non-null the patch does nothing.
        /// </summary>
        private static void AfterFixedUpdate(Player __instance, Transform ___m_attachPointCamera)
        {
            if (!_enabled.Value || __instance == null || ___m_attachPointCamera != null) return;
            GameCamera camera = GameCamera.instance;
            if (camera == null) return;

            Vector3 point = camera.transform.position;
            Vector3 position = __instance.transform.position;
            // From 2 m or more the game does not hide the character, so there is nothing to undo.
            // Example: a camera 1.2 m from the feet and 0.6 m from the body axis is inside 2 m but
            // outside the capsule, so the player is shown again.
            if (Vector3.Distance(point, position) >= VanillaHideDistance) return;
            if (InsideBody(__instance, point)) return;

            // As a postfix this runs after FixedUpdate's own work, so it overrides a hide made
            // there.
            _setVisible(__instance, true);
        }

        // True when the point lies within a capsule around the body, from just above
        // the feet to just above the eyes, along the character's own up axis.
        private static bool InsideBody(Player player, Vector3 point)
        {
            Vector3 up = player.transform.up;
            Vector3 feet = player.transform.position + up * FeetMargin;
            // Without an eye transform, the head end is placed 1.5 m above the lower end.
            Vector3 head = player.m_eye != null
                ? player.m_eye.position + up * HeadMargin
                : feet + up * 1.5f;
            Vector3 segment = head - feet;
            // t is where the point projects onto the segment, as a fraction of its length.
            // Clamping it to 0..1 keeps the nearest point between the two ends, and a near-zero
            // segment falls back to the lower end. Example: lower end at height 0.3, head at 1.9
            // and camera at 2.5 gives t = 1, so the distance is measured from the head.
            float t = segment.sqrMagnitude > 0.0001f
                ? Mathf.Clamp01(Vector3.Dot(point - feet, segment) / segment.sqrMagnitude)
                : 0f;
            // Strictly less than the radius, so a point exactly 0.45 m away counts as outside and
            // the character is shown.
            return Vector3.Distance(point, feet + segment * t) < BodyRadius;
        }

        /// <summary>
        /// Scans at most once per second of unscaled time, so pause or time scale does not change
        /// the rate. The mark advances before the enabled check, so a call made while disabled
        /// still uses up that second.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 1f;

            Player player = Player.m_localPlayer;
            if (!_enabled.Value || player == null) return;

            Found.Clear();
            // Passing true also collects meshes on inactive children.
            player.GetComponentsInChildren(true, Found);
            int changed = 0;
            foreach (SkinnedMeshRenderer mesh in Found)
            {
                // Meshes already updating offscreen are skipped and never recorded, so Restore
                // won't clear a setting this class did not make.
                if (mesh == null || mesh.updateWhenOffscreen) continue;
                mesh.updateWhenOffscreen = true;
                Changed.Add(mesh);
                changed++;
            }
            Found.Clear();
            // Removes destroyed renderers, which compare equal to null in Unity, so the list
            // doesn't keep dead entries.
            Changed.RemoveAll(renderer => renderer == null);

            if (changed > 0 && !_reported)
            {
                _reported = true;
                _log.LogInfo("Keep characters visible: bounds of " + changed + " skinned meshes on your character now follow the animation.");
            }
        }

        /// <summary>
        /// Each recorded mesh still alive goes back to not updating offscreen. Clearing the list
        /// afterwards lets a later Tick record them again.
        /// </summary>
        private static void Restore()
        {
            foreach (SkinnedMeshRenderer mesh in Changed)
            {
                if (mesh != null) mesh.updateWhenOffscreen = false;
            }
            Changed.Clear();
        }
    }

    /// <summary>
    /// Spreads the extra-ammo roll over every batch of a bulk craft. A prefix records the ammo
    /// count and the inventory's items, a first-priority postfix works out the batch count from how
    /// much the count grew, and a last-priority postfix rolls once for each batch after the first
    /// and hands the result to BonusDrop.
    /// </summary>
    internal static class BulkCraftExtra
    {
        private static ConfigEntry<bool> _on;
        private static ManualLogSource _log;
        private static Func<PassiveTree.Stat, float> _get;
        private static MethodInfo _bonusDrop;
        private static MethodInfo _craftedCopy;
        /// <summary>
        /// Batch count handed from CountPostfix to GivePostfix.
        /// </summary>
        private static int _batches;
        /// <summary>
        /// -1 means no count was taken; CountPostfix then leaves _batches at 0.
        /// </summary>
        private static int _count = -1;

        /// <summary>
        /// Items present before the craft. Template uses it to tell the newly crafted stack apart.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Before = new HashSet<ItemDrop.ItemData>();

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _on = config.Bind("Path of Valheiman", "Extra ammo for every bulk batch", true,
                "Path of Valheiman's chance for extra arrows, bolts and other ammo is rolled once for every batch of a bulk craft (5x, 10x), "
                + "the same as crafting the batches one by one. Off: a bulk craft rolls only once. Applies at once.");

            MethodInfo doCrafting = AccessTools.DeclaredMethod(typeof(InventoryGui), "DoCrafting");
            MethodInfo get = AccessTools.Method(typeof(PassiveTree.Crafting), "Get", new[] { typeof(PassiveTree.Stat) });
            _bonusDrop = AccessTools.Method(typeof(PassiveTree.Gathering), "BonusDrop");
            _craftedCopy = AccessTools.Method(typeof(PassiveTree.Crafting), "CraftedCopy", new[] { typeof(InventoryGui), typeof(Player) });
            // The parameter count is checked because GivePostfix passes BonusDrop a fixed
            // seven-element argument array.
            if (doCrafting == null || get == null || _bonusDrop == null || _bonusDrop.GetParameters().Length != 7)
            {
                log.LogWarning("Path of Valheiman's crafting bonus was not found. It may have changed. [Path of Valheiman] Extra ammo for every bulk batch does nothing.");
                return;
            }
            // A delegate with no target, so Get has to be static for it to bind.
            _get = (Func<PassiveTree.Stat, float>)Delegate.CreateDelegate(typeof(Func<PassiveTree.Stat, float>), get);

            HarmonyMethod prefix = new HarmonyMethod(AccessTools.Method(typeof(BulkCraftExtra), nameof(Prefix)));
            // First priority lets the count postfix run before other postfixes on DoCrafting, so
            // ammo they add is not counted as crafted.
            prefix.priority = Priority.First;
            HarmonyMethod countPostfix = new HarmonyMethod(AccessTools.Method(typeof(BulkCraftExtra), nameof(CountPostfix)));
            countPostfix.priority = Priority.First;
            harmony.Patch(doCrafting, prefix: prefix, postfix: countPostfix);

            HarmonyMethod givePostfix = new HarmonyMethod(AccessTools.Method(typeof(BulkCraftExtra), nameof(GivePostfix)));
            // Last priority makes the extra rolls run after every other postfix on the same craft.
            givePostfix.priority = Priority.Last;
            harmony.Patch(doCrafting, postfix: givePostfix);

            log.LogInfo("Bulk crafting: Path of Valheiman's extra ammo chance rolls for every batch (" + (_on.Value ? "on" : "off") + ").");
        }

        private static ItemDrop.ItemData.SharedData Product(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null) return null;
            return recipe.m_item.m_itemData.m_shared;
        }

        /// <summary>
        /// Sums stack sizes of every item whose shared name matches, across all stacks; gives 0
        /// when none match.
        /// </summary>
        private static int Count(Inventory inventory, string name)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name == name)
                    total += item.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Resets all shared state first, so a skipped or failed craft never reuses the batches of
        /// an earlier one. Only the local player's ammo recipes are tracked.
        /// </summary>
        private static void Prefix(Player player, Recipe ___m_craftRecipe)
        {
            _count = -1;
            _batches = 0;
            Before.Clear();
            try
            {
                if (!_on.Value || player == null || player != Player.m_localPlayer) return;
                ItemDrop.ItemData.SharedData product = Product(___m_craftRecipe);
                if (product == null || !PassiveTree.CraftAttributes.IsAmmo(product)) return;
                Inventory inventory = player.GetInventory();
                if (inventory == null) return;

                // The count of this ammo before the craft; a value of 0 or more lets CountPostfix
                // go on.
                _count = Count(inventory, product.m_name);
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item != null) Before.Add(item);
                }
            }
            catch (Exception e)
            {
                _count = -1;
                _log.LogWarning("Bulk crafting check failed: " + e.Message);
            }
        }

        private static void CountPostfix(Player player, Recipe ___m_craftRecipe)
        {
            try
            {
                if (_count < 0 || player == null || player != Player.m_localPlayer) return;
                ItemDrop.ItemData.SharedData product = Product(___m_craftRecipe);
                Inventory inventory = player.GetInventory();
                if (product == null || inventory == null) return;

                // Example: 20 arrows before, recipe amount 20, 120 after gives gained 100 and 5
                // batches. Integer division drops a partial batch, and a drop in the count gives
                // fewer than two batches, so GivePostfix does nothing.
                int gained = Count(inventory, product.m_name) - _count;
                // Max(1, ...) keeps a recipe amount of 0 from dividing by zero.
                int perBatch = Mathf.Max(1, ___m_craftRecipe.m_amount);
                _batches = gained / perBatch;
            }
            catch (Exception e)
            {
                _batches = 0;
                _log.LogWarning("Bulk crafting count failed: " + e.Message);
            }
        }

        private static void GivePostfix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe)
        {
            // Shared state is read and cleared before anything that can throw, so the next craft
            // starts fresh.
            int batches = _batches;
            _batches = 0;
            _count = -1;
            try
            {
                // With fewer than two batches there is no roll beyond the first batch's to add.
                if (batches < 2 || player == null || player != Player.m_localPlayer) return;
                float chance = _get(PassiveTree.Stat.ExtraAmmoChance);
                if (chance <= 0f) return;
                Recipe recipe = ___m_craftRecipe;
                if (recipe == null || recipe.m_item == null) return;

                int perBatch = Mathf.Max(1, recipe.m_amount);
                int extra = 0;
                // The loop starts at 1, so the first batch's roll is left to the craft itself and
                // 5 batches add 4 rolls. Each roll's result is multiplied by the recipe amount;
                // for example, 1 with amount 20 adds 20.
                for (int i = 1; i < batches; i++)
                {
                    extra += PassiveTree.ChainRolls.Roll(chance) * perBatch;
                }
                if (extra <= 0) return;

                ItemDrop.ItemData template = Template(__instance, player, recipe.m_item.m_itemData.m_shared);
                // Arguments follow BonusDrop's seven parameters by position, with the template
                // last.
                _bonusDrop.Invoke(null, new object[] { player, recipe.m_item.gameObject, null, extra, null, true, template });
                _log.LogInfo("Bulk craft: " + batches + "x " + recipe.m_item.gameObject.name + ", " + (batches - 1)
                    + " more extra ammo rolls gave +" + extra + ".");
            }
            catch (Exception e)
            {
                _log.LogWarning("Bulk crafting extra ammo failed: " + e.Message);
            }
            finally
            {
                // Runs on every path, so the snapshot never outlives this craft.
                Before.Clear();
            }
        }

        /// <summary>
        /// Prefers a one-item, unequipped clone of a matching item that was not in the snapshot,
        /// which is the newly crafted stack. When the crafted ammo joined a stack that already
        /// existed, that stack is in Before, so it falls back to CraftedCopy when found, and
        /// otherwise returns null.
        /// </summary>
        private static ItemDrop.ItemData Template(InventoryGui gui, Player player, ItemDrop.ItemData.SharedData shared)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item != null && !Before.Contains(item) && item.m_shared != null && item.m_shared.m_name == shared.m_name)
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = 1;
                    copy.m_equipped = false;
                    return copy;
                }
            }
            if (_craftedCopy != null)
                return _craftedCopy.Invoke(null, new object[] { gui, player }) as ItemDrop.ItemData;
            return null;
        }
    }

    /// <summary>
    /// Active only when both the chest mod's handler type and the EquipRows type are loaded. A
    /// prefix on RemoveItemFromChest cancels the call when the item would be swapped into one of
    /// EquipRows' cells in the local player's inventory.
    /// </summary>
    internal static class ChestSwap
    {
        private static ConfigEntry<bool> _keepCells;
        private static Func<Player, Vector2i, bool> _isCell;
        private static ManualLogSource _log;
        private static int _refused;
        private static float _reportAt;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            Type handler = AccessTools.TypeByName("MultiUserChest.ContainerHandler");
            Type rows = AccessTools.TypeByName("PassiveTree.Gear.EquipRows");
            // Without either mod, nothing is bound or logged.
            if (handler == null || rows == null) return;

            _log = log;
            _keepCells = config.Bind("Multi User Chest", "Keep Path of Valheiman slots", true,
                "On: taking an item from a chest that another player's game holds never sends the tool, food, potion or other item in one of Path of Valheiman's slots into the chest. "
                + "Multi User Chest swapped that slot's item into the chest in place of the taken item. Off: Multi User Chest swaps as before. Applies at once.");

            MethodInfo remove = AccessTools.Method(handler, "RemoveItemFromChest");
            MethodInfo isCell = AccessTools.Method(rows, "IsCell", new[] { typeof(Player), typeof(Vector2i) });
            if (remove == null || isCell == null)
            {
                log.LogError("Multi User Chest's RemoveItemFromChest or Path of Valheiman's EquipRows.IsCell not found. One of them may have changed. Tools may still swap into chests.");
                return;
            }
            // Bound with no target, so IsCell has to be static.
            _isCell = (Func<Player, Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Player, Vector2i, bool>), isCell);
            harmony.Patch(remove,
                prefix: new HarmonyMethod(typeof(ChestSwap), nameof(KeepCellItem)));
            log.LogInfo("Multi User Chest never swaps Path of Valheiman's slot items into chests ([Multi User Chest] Keep Path of Valheiman slots).");
        }

        /// <summary>
        /// Harmony fills these arguments by matching parameter names with the patched method.
        /// Returning false skips RemoveItemFromChest entirely; true lets it run.
        /// </summary>
        private static bool KeepCellItem(Inventory destinationInventory, Vector2i to, ItemDrop.ItemData switchItem)
        {
            if (switchItem == null || !_keepCells.Value) return true;
            Player player = Player.m_localPlayer;
            // Only swaps into the local player's own inventory at a cell that IsCell accepts are
            // blocked.
            if (player == null || destinationInventory != player.GetInventory() || !_isCell(player, to)) return true;

            _refused++;
            float now = Time.time;
            // Logs the first refusal and then at most once every 600 s of scaled game time, while
            // _refused keeps counting in between.
            if (_refused == 1 || now >= _reportAt)
            {
                _reportAt = now + 600f;
                _log.LogInfo("Multi User Chest: kept " + switchItem.m_shared.m_name
                    + " in its Path of Valheiman slot instead of swapping it into the chest (" + _refused + " so far).");
            }
            return false;
        }
    }

    /// <summary>
    /// Lowers the culling height of the last LOD of creature LODGroups so creatures stay drawn out
    /// to a set distance. Each group's original heights are cached when its Character awakes, so a
    /// later change of the setting can refit every cached group from the game's own values.
    /// </summary>
    internal static class CreatureViewDistance
    {
        /// <summary>
        /// Once more than this many groups are cached, destroyed ones are dropped before more are
        /// added.
        /// </summary>
        private const int PurgeAt = 4096;

        private static ConfigEntry<float> _distance;
        private static ManualLogSource _log;
        private static ConfigEntryBase _cameraFov;
        /// <summary>
        /// Set after the first search, so the plugin list is searched once even when nothing is
        /// found.
        /// </summary>
        private static bool _cameraSearched;
        private static bool _reported;
        private static bool _failed;

        /// <summary>
        /// Keyed by LODGroup instance ID. Heights keeps the original transition heights, so every
        /// refit starts from the game's values and not from an earlier change.
        /// </summary>
        private static readonly Dictionary<int, Entry> Groups = new Dictionary<int, Entry>();

        private sealed class Entry
        {
            public LODGroup Group;
            public float[] Heights;
            public string Name;
        }

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _distance = config.Bind("Graphics", "Creature view distance", 100f, new ConfigDescription(
                "Metres from the camera out to which creatures (animals, monsters, bosses, tamed animals and summons) stay visible instead of vanishing. "
                + "The game hides each creature at a distance set by its size, which is short for small and middle-sized ones and shorter still with the camera far behind the player. "
                + "Worked out from the camera's field of view and the LOD bias. Creatures that already stay visible farther are left as they are, and their detail nearer in stays the game's own. "
                + "Players are not touched. 0 = the game's own. Higher costs some FPS where many creatures are around. Applies at once.",
                new AcceptableValueRange<float>(0f, 200f)));

            MethodInfo awake = AccessTools.Method(typeof(Character), "Awake");
            if (awake == null)
            {
                log.LogWarning("Character.Awake not found; creatures vanish at the game's own distance.");
                return;
            }
            harmony.Patch(awake,
                postfix: new HarmonyMethod(typeof(CreatureViewDistance), nameof(AfterAwake)));
            // Any change of the distance refits all cached groups at once.
            _distance.SettingChanged += (sender, args) => FitAll();
            log.LogInfo("Creatures stay visible to [Graphics] Creature view distance (" + _distance.Value + " m).");
        }

        private static void AfterAwake(Character __instance)
        {
            // Players are never touched.
            if (__instance == null || __instance is Player) return;
            try
            {
                if (Groups.Count > PurgeAt) Purge();
                LODGroup[] groups = __instance.GetComponentsInChildren<LODGroup>(true);
                if (groups.Length == 0) return;

                float distance = Distance();
                float bias = Bias();
                float tanHalf = TanHalf();
                string name = Utils.GetPrefabName(__instance.gameObject);
                foreach (LODGroup group in groups)
                {
                    Entry entry = Remember(group, name);
                    if (entry != null) Fit(entry, distance, bias, tanHalf);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a repeating error does not fill the log.
                if (!_failed)
                {
                    _failed = true;
                    _log.LogError("Creature view distance could not be applied: " + e);
                }
            }
        }

        /// <summary>
        /// Makes a new entry when the ID is new, when the stored group is a different or destroyed
        /// object, or when the LOD count has changed. Otherwise it returns the cached entry with
        /// its original heights.
        /// </summary>
        private static Entry Remember(LODGroup group, string name)
        {
            if (group == null) return null;
            LOD[] lods = group.GetLODs();
            if (lods == null || lods.Length == 0) return null;

            int id = group.GetInstanceID();
            Entry entry;
            if (!Groups.TryGetValue(id, out entry) || entry.Group != group || entry.Heights.Length != lods.Length)
            {
                entry = new Entry();
                entry.Group = group;
                entry.Name = name;
                entry.Heights = new float[lods.Length];
                for (int i = 0; i < lods.Length; i++)
                {
                    entry.Heights[i] = lods[i].screenRelativeTransitionHeight;
                }
                Groups[id] = entry;
            }
            return entry;
        }

        private static void Fit(Entry entry, float distance, float bias, float tanHalf)
        {
            LODGroup group = entry.Group;
            LOD[] lods = group.GetLODs();
            if (lods == null || lods.Length != entry.Heights.Length) return;

            // The last LOD's transition height is the screen fraction below which Unity culls the
            // object.
            int last = lods.Length - 1;
            float original = entry.Heights[last];
            float height = original;
            if (distance > 0f && original > 0f)
            {
                Vector3 scale = group.transform.lossyScale;
                // World size is the group's local size times the largest absolute axis of its
                // lossy scale.
                float size = group.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                if (size > 0f)
                {
                    // Solves for the screen fraction the object has at the wanted distance, with
                    // LOD bias scaling it. Example: size 1.5, bias 1, 100 m and a 65 degree field
                    // of view (tanHalf about 0.637) give 1.5 / 127.4, about 0.0118.
                    float wanted = size * bias / (2f * distance * tanHalf);
                    // Only ever lowers the threshold, so creatures that already stay drawn farther
                    // keep their own.
                    if (original > wanted)
                    {
                        height = wanted;
                        if (!_reported)
                        {
                            _reported = true;
                            _log.LogInfo(string.Format(
                                "Creature view distance: {0} vanished at {1:0} m from the camera, now stays visible to {2:0} m (field of view {3:0.#}, LOD bias {4:0.##}). Other creatures follow the same rule.",
                                entry.Name, size * bias / (2f * original * tanHalf), distance, Mathf.Atan(tanHalf) * 2f * Mathf.Rad2Deg, bias));
                        }
                    }
                }
            }
            // When the distance is 0 or no lowering applies, height is the original value, so this
            // also restores the game's height after the setting is reduced.
            if (!Mathf.Approximately(lods[last].screenRelativeTransitionHeight, height))
            {
                lods[last].screenRelativeTransitionHeight = height;
                // GetLODs returns a copy of the array, so the change only takes effect through
                // SetLODs.
                group.SetLODs(lods);
            }
        }

        private static void FitAll()
        {
            try
            {
                // Purges first so destroyed groups are not fitted or counted.
                Purge();
                float distance = Distance();
                float bias = Bias();
                float tanHalf = TanHalf();
                int fitted = 0;
                foreach (Entry entry in Groups.Values)
                {
                    Fit(entry, distance, bias, tanHalf);
                    fitted++;
                }
                _log.LogInfo(string.Format("Creature view distance {0:0} m applied to {1} creature model(s) in the world.", distance, fitted));
            }
            catch (Exception e)
            {
                _log.LogError("Creature view distance could not be applied: " + e.Message);
            }
        }

        private static void Purge()
        {
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Entry> pair in Groups)
            {
                if (pair.Value.Group == null) gone.Add(pair.Key);
            }
            foreach (int id in gone)
            {
                Groups.Remove(id);
            }
        }

        private static float Distance()
        {
            return Mathf.Clamp(_distance.Value, 0f, 200f);
        }

        private static float Bias()
        {
            // The clamp keeps an extreme bias from pushing the wanted height toward 0 or 1.
            return Mathf.Clamp(QualitySettings.lodBias, 0.25f, 10f);
        }

        private static float TanHalf()
        {
            return Mathf.Tan(FieldOfView() * 0.5f * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Takes the widest of 65, the game camera's m_fov, the main camera's field of view and the
        /// CameraTweaks setting, clamped to 30..120. A wider field lowers the wanted height, so
        /// using the largest keeps creatures drawn to the set distance under each of them.
        /// </summary>
        private static float FieldOfView()
        {
            float fov = 65f;
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera != null) fov = Mathf.Max(fov, gameCamera.m_fov);
            Camera camera = Camera.main;
            if (camera != null) fov = Mathf.Max(fov, camera.fieldOfView);
            ConfigEntryBase tweaks = CameraTweaksFov();
            if (tweaks != null && tweaks.BoxedValue is float)
                fov = Mathf.Max(fov, (float)tweaks.BoxedValue);
            return Mathf.Clamp(fov, 30f, 120f);
        }

        /// <summary>
        /// Looks for a plugin whose GUID contains CameraTweaks and a float entry keyed Field of
        /// View. The first match is cached and reused.
        /// </summary>
        private static ConfigEntryBase CameraTweaksFov()
        {
            if (_cameraSearched) return _cameraFov;
            _cameraSearched = true;

            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                if (plugin == null || plugin.Instance == null
                    || plugin.Metadata.GUID.IndexOf("CameraTweaks", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> setting in plugin.Instance.Config)
                {
                    if (setting.Key.Key == "Field of View" && setting.Value.BoxedValue is float)
                    {
                        _cameraFov = setting.Value;
                        return _cameraFov;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A prefix on SpawnNumber records whether the number is a critical hit, Paint as a prefix on
    /// Emit changes colour and size while that flag is set, and a finalizer clears the flag even
    /// when SpawnNumber throws. Only Emit calls made while SpawnNumber runs see the flag set.
    /// </summary>
    internal static class CritNumbers
    {
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<Color> _color;
        private static ConfigEntry<float> _scale;
        private static bool _crit;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            Type manager = AccessTools.TypeByName("HPBarheim.Hud.DamageNumberManager");
            if (manager == null) return;

            MethodInfo spawn = AccessTools.Method(manager, "SpawnNumber");
            MethodInfo emit = AccessTools.Method(manager, "Emit");
            if (spawn == null || emit == null)
            {
                log.LogWarning("HP Barheim's damage number methods were not found; critical hits keep HP Barheim's colours.");
                return;
            }

            _on = config.Bind("Damage Numbers", "Yellow critical hits", true,
                "Path of Valheiman's critical hits show in HP Barheim in the colour and size below, every part of the hit. Kills and damage you take keep HP Barheim's colours. Applies at once.");
            _color = config.Bind("Damage Numbers", "Critical hit color", new Color(1f, 0.85f, 0.1f, 1f),
                "Colour of a critical hit number when Yellow critical hits is on.");
            _scale = config.Bind("Damage Numbers", "Critical hit scale", 2f, new ConfigDescription(
                "Size of a critical hit number, like HP Barheim's DamageNumberHeavyScale. 1 = a normal number.",
                new AcceptableValueRange<float>(0.5f, 4f)));

            harmony.Patch(spawn,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CritNumbers), nameof(MarkCrit))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(CritNumbers), nameof(ClearCrit))));
            harmony.Patch(emit,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CritNumbers), nameof(Paint))));
            log.LogInfo("HP Barheim critical hit numbers follow [Damage Numbers] Yellow critical hits.");
        }

        private static void MarkCrit(bool kill, bool isPlayer, bool crit)
        {
            // Kills and numbers with isPlayer set are never marked; Harmony matches these
            // arguments by parameter name.
            _crit = crit && !kill && !isPlayer && _on.Value;
        }

        /// <summary>
        /// Returning the received exception leaves SpawnNumber's outcome unchanged, and returns
        /// null when it did not throw.
        /// </summary>
        private static Exception ClearCrit(Exception __exception)
        {
            _crit = false;
            return __exception;
        }

        /// <summary>
        /// The ref arguments replace Emit's colour and scale before Emit's own body runs.
        /// </summary>
        private static void Paint(ref Color color, ref float scale)
        {
            if (_crit)
            {
                color = _color.Value;
                scale = _scale.Value;
            }
        }
    }
}
