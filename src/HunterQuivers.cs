using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Hunter Legacy's quivers as Path of Valheiman quivers.
    //   [Hunter Legacy Quivers] Count as Path of Valheiman quivers, on (the default) -
    //     Hunter Legacy's quivers are put in Path of Valheiman's quiver category, become accessories
    //     instead of capes, and only one quiver is worn at a time: a worn quiver takes off the other
    //     kind, whichever it is.
    //   [Hunter Legacy Quivers] Use the quiver slot, on (the default) - Hunter Legacy quivers are
    //     registered with Path of Valheiman's quiver slot and open its arrow cells when worn, and
    //     are kept out of its utility cell.
    internal static class HunterQuivers
    {
        // Hunter Legacy's list of quivers in version 1.1.10, used when its own list cannot be read.
        private static readonly string[] KnownQuivers =
        {
            "ArmorForestSentinelQuiver_DO", "ArmorFrostpeakHarrierQuiver_DO",
            "ArmorGoldenStriderQuiver_DO",  "ArmorNocturneArrowQuiver_DO",
            "ArmorSapphireFalconQuiver_DO", "ArmorAshenExileQuiver_DO",
            "ArmorGraveMercenaryQuiver_DO", "ArmorDreadRenegadeQuiver_DO",
            "ArmorDemonHunterQuiver_DO"
        };

        // Quivers registered with PoV's quiver slot, by prefab name.
        private static readonly HashSet<string> Registered = new HashSet<string>();
        // Quivers put in PoV's quiver category: PoV sees them as quivers instead of capes.
        private static readonly HashSet<string> Category = new HashSet<string>();
        // PoV's Cells.At, Cells.MoveOut and its utility slot, to take a quiver out of the utility cell.
        private static MethodInfo _cellAt;
        private static MethodInfo _moveOut;
        private static object _utilitySlot;
        private static ManualLogSource _log;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            const string section = "Hunter Legacy Quivers";
            var enabled = config.Bind(section, "Use the quiver slot", true,
                "Hunter Legacy quivers go into the quiver slot on the equipment doll when worn, and give "
                + "its arrow cells. Off: Hunter Legacy keeps a worn quiver in the bag, as before. Needs "
                + "Path of Valheiman. Restart the game after a change.");
            var cells = config.Bind(section, "Arrow cells", 3, new ConfigDescription(
                "Arrow cells that a worn Hunter Legacy quiver opens in the quiver row. "
                + "Restart the game after a change.", new AcceptableValueRange<int>(1, 3)));
            var asPov = config.Bind(section, "Count as Path of Valheiman quivers", true,
                "Hunter Legacy quivers become accessories, like Path of Valheiman's quivers, instead of "
                + "capes, and only one quiver is worn at a time: wearing a Path of Valheiman quiver takes "
                + "off a Hunter Legacy quiver and the other way round. Path of Valheiman puts them in its "
                + "quiver category: the quiver tag for its affixes, sockets and corruption, the quiver "
                + "defence slot, and its quiver bonuses for the affixes it rolls on them. Hunter Legacy "
                + "still wears the quiver, so the quiver keeps its own stats and set bonus. Off: they stay "
                + "capes that Path of Valheiman sees as plain gear, as before. Needs Path of Valheiman. "
                + "Restart the game after a change.");
            if (asPov.Value)
            {
                try { CountAsQuivers(harmony, HunterLegacyQuivers()); }
                catch (Exception e)
                { log.LogError("Could not put Hunter Legacy quivers in Path of Valheiman's quiver category: " + e); }
            }
            if (!enabled.Value) return;
            int count;
            try { count = Register(HunterLegacyQuivers(), Math.Max(1, Math.Min(3, cells.Value))); }
            catch (Exception e)
            {
                log.LogError("Could not register Hunter Legacy quivers with Path of Valheiman. "
                    + "Its quivers stay in the bag: " + e);
                return;
            }
            try
            {
                KeepOutOfUtilityCell(harmony);
                _guardUtilityCell = true;
            }
            catch (Exception e)
            {
                log.LogError("Could not keep Hunter Legacy quivers out of Path of Valheiman's utility "
                    + "cell. A worn quiver may also show there: " + e);
            }
            log.LogInfo("Hunter Legacy quivers: " + count + " registered with Path of Valheiman's quiver "
                + "slot (" + cells.Value + " arrow cells).");
        }

        private static bool IsRegistered(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && Registered.Contains(item.m_dropPrefab.name);

        private static void CountAsQuivers(Harmony harmony, IEnumerable<string> prefabs)
        {
            // All lookups are checked before Category is filled or anything is patched, so a
            // missing Path of Valheiman method throws with Category still empty and InCategory
            // false everywhere.
            var povQuivers = AccessTools.TypeByName("PassiveTree.Quivers");
            var isQuiver = povQuivers == null ? null
                : AccessTools.Method(povQuivers, "Is", new[] { typeof(ItemDrop.ItemData) });
            var wearing = new[]
            {
                AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuiverSlot+Equip"), "Prefix"),
                AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuiverSlot+Check"), "Postfix"),
                AccessTools.Method(AccessTools.TypeByName("PassiveTree.Quivers+Tooltip"), "Postfix")
            };
            if (isQuiver == null || Array.IndexOf(wearing, null) >= 0)
                throw new MissingMethodException("Path of Valheiman's Quivers.Is, QuiverSlot.Equip, "
                    + "QuiverSlot.Check or Quivers.Tooltip was not found.");
            // Category is filled before Quivers.Is is patched, so CountAsQuiver has the names from
            // its first call.
            foreach (var prefab in prefabs) Category.Add(prefab);
            // Harmony runs a finalizer even when the patched method throws, so every
            // EnterOwnQuiverCode is matched by one LeaveOwnQuiverCode and the counter goes back to
            // zero.
            foreach (var method in wearing)
                harmony.Patch(method,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(EnterOwnQuiverCode))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(LeaveOwnQuiverCode))));
            harmony.Patch(isQuiver,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(CountAsQuiver))));
            _log.LogInfo("Hunter Legacy quivers: " + Category.Count + " in Path of Valheiman's quiver "
                + "category ([Hunter Legacy Quivers] Count as Path of Valheiman quivers).");
            // Each step has its own try, so a failure in one leaves the quiver category and the
            // other step in place.
            try { MakeAccessories(harmony); }
            catch (Exception e) { _log.LogError("Could not make Hunter Legacy quivers accessories. "
                + "They stay capes: " + e); }
            try { OneQuiverAtATime(harmony); }
            catch (Exception e) { _log.LogError("Could not keep one quiver worn at a time. A Path of "
                + "Valheiman quiver and a Hunter Legacy quiver may both be worn: " + e); }
        }

        private static bool InCategory(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && Category.Contains(item.m_dropPrefab.name);

        // --- Quivers in the category are made accessories (utility items) instead of capes in the
        //     ObjectDB, after it is set up or copied. ---
        private static void MakeAccessories(Harmony harmony)
        {
            // Priority.Last runs this after other ObjectDB postfixes, so it sees m_items as they
            // leave it.
            var retype = new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(RetypeQuivers))) { priority = Priority.Last };
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: retype);
            // A copied ObjectDB gets the prefabs again as capes, so it is retyped after the copy
            // too.
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), postfix: retype);
        }

        private static bool _retypeLogged;

        private static void RetypeQuivers(ObjectDB __instance)
        {
            if (__instance == null || __instance.m_items == null) return;
            int n = 0;
            foreach (var go in __instance.m_items)
            {
                if (go == null || !Category.Contains(go.name)) continue;
                var drop = go.GetComponent<ItemDrop>();
                // Only Shoulder items change. A second pass over the same ObjectDB finds them
                // already Utility and leaves them alone.
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) continue;
                drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                n++;
            }
            // Logged once. Later Awake or CopyOtherDB calls retype quietly.
            if (n > 0 && !_retypeLogged)
            {
                _retypeLogged = true;
                _log.LogInfo("Hunter Legacy quivers: " + n + " made accessories instead of capes.");
            }
        }

        // --- Only one quiver is worn at a time: a PoV quiver put in its slot takes off worn Hunter
        //     Legacy quivers, and a Hunter Legacy quiver put on takes off whatever PoV's slot holds. ---
        private static void OneQuiverAtATime(Harmony harmony)
        {
            var slot = AccessTools.TypeByName("PassiveTree.QuiverSlot");
            _povGet = slot == null ? null : AccessTools.Method(slot, "Get", new[] { typeof(Humanoid) });
            _povTake = slot == null ? null : AccessTools.Method(slot, "Take", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) });
            var put = slot == null ? null : AccessTools.Method(slot, "Put", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
            // All three methods are checked before either patch goes in, so a failure leaves both
            // directions unpatched.
            if (_povGet == null || _povTake == null || put == null)
                throw new MissingMethodException("Path of Valheiman's QuiverSlot.Get, Put or Take was not found.");
            harmony.Patch(put, postfix: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(AfterOwnQuiverWorn))));
            var equip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            harmony.Patch(equip, postfix: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers), nameof(AfterEquip))) { priority = Priority.Last });
        }

        private static MethodInfo _povGet, _povTake;

        // A PoV quiver went on: take off every worn Hunter Legacy quiver
        private static void AfterOwnQuiverWorn(Humanoid __0)
        {
            var player = __0 as Player;
            var inv = player == null ? null : player.GetInventory();
            if (inv == null) return;
            // The loop runs over a copy, so changes to the inventory during UnequipItem cannot
            // break it.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (InCategory(it) && player.IsItemEquiped(it)) player.UnequipItem(it, true);
        }

        // A Hunter Legacy quiver went on: take off whatever PoV's slot holds
        private static void AfterEquip(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only acts when EquipItem reported success, the item is in the category, the wearer
            // is a Player, and the item really is equipped afterwards.
            if (!__result || !InCategory(item) || !(__instance is Player) || !__instance.IsItemEquiped(item)) return;
            try
            {
                var worn = _povGet.Invoke(null, new object[] { __instance }) as ItemDrop.ItemData;
                if (worn != null) _povTake.Invoke(null, new object[] { __instance, worn, true });
            }
            catch (Exception e)
            { _log.LogWarning("Hunter Legacy quivers: could not take off the Path of Valheiman quiver: " + e.Message); }
        }

        // --- PoV's Quivers.Is also answers true for quivers in the category, except while PoV's own
        //     quiver slot equip, check and tooltip code runs. ---
        private static int _ownQuiverCode;

        /// <summary>
        /// A counter rather than a flag, so nested calls among PoV's patched methods stay inside
        /// until the outermost one leaves.
        /// </summary>
        private static void EnterOwnQuiverCode() { _ownQuiverCode++; }

        /// <summary>
        /// Never goes below zero, even if a finalizer runs without a matching prefix.
        /// </summary>
        private static void LeaveOwnQuiverCode() { if (_ownQuiverCode > 0) _ownQuiverCode--; }

        private static void CountAsQuiver(ItemDrop.ItemData __0, ref bool __result)
        {
            // Only turns false into true. Inside PoV's own equip, check and tooltip code the
            // counter is above zero, and PoV gets the original answer.
            if (__result || _ownQuiverCode != 0 || __0 == null || __0.m_dropPrefab == null) return;
            if (Category.Contains(__0.m_dropPrefab.name)) __result = true;
        }

        // --- Utility cell: PoV's State.UtilitySlotFor is skipped for registered quivers. ---
        private static void KeepOutOfUtilityCell(Harmony harmony)
        {
            var state = AccessTools.TypeByName("PassiveTree.Gear.State");
            var cells = AccessTools.TypeByName("PassiveTree.Gear.Cells");
            var slot = AccessTools.TypeByName("PassiveTree.Gear.Slot");
            // Looked up by name only, with no parameter types.
            var utilityFor = state == null ? null : AccessTools.Method(state, "UtilitySlotFor");
            _cellAt = cells == null ? null : AccessTools.Method(cells, "At");
            _moveOut = cells == null ? null : AccessTools.Method(cells, "MoveOut");
            if (utilityFor == null || _cellAt == null || _moveOut == null || slot == null)
                throw new MissingMethodException("Path of Valheiman's State.UtilitySlotFor, Cells.At "
                    + "or Cells.MoveOut was not found.");
            // Enum.Parse throws when the enum has no Utility member. Apply catches that, and the
            // utility guard stays off.
            _utilitySlot = Enum.Parse(slot, "Utility");
            harmony.Patch(utilityFor, prefix: new HarmonyMethod(AccessTools.Method(typeof(HunterQuivers),
                nameof(SkipQuivers))));
            _log.LogInfo("Patched PassiveTree.Gear.State.UtilitySlotFor.");
        }

        /// <summary>
        /// Returning false skips the original for a registered quiver, so the result keeps its
        /// default value.
        /// </summary>
        private static bool SkipQuivers(ItemDrop.ItemData __0) => !IsRegistered(__0);

        // Moves a registered quiver out of PoV's utility cell; false if there is none or it was not moved
        private static bool MoveOutOfUtilityCell(Player player)
        {
            var args = new object[] { player, _utilitySlot };
            // At and MoveOut get the same player and slot arguments. MoveOut is called only when
            // the utility cell holds a registered quiver.
            if (!(_cellAt.Invoke(null, args) is ItemDrop.ItemData q) || !IsRegistered(q)) return false;
            return (bool)_moveOut.Invoke(null, args);
        }

        // --- For thirty seconds after a player is first seen, the utility cell is checked once a
        //     second and a registered quiver is moved out of it. ---
        private static bool _guardUtilityCell;

        private static Player _player;
        private static float _checkUntil, _nextCheck;

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // Does nothing until the utility-cell patch is in, because _guardUtilityCell is set
            // only after it succeeds.
            if (player == null || !_guardUtilityCell) return;
            TakeOutOfUtilityCell(player);
        }

        private static void TakeOutOfUtilityCell(Player player)
        {
            var now = Time.time;
            // A different Player object, such as a new character, opens a new window. First seen
            // at time 100, the cell is checked at 100, 101 and so on up to 130.
            if (player != _player) { _player = player; _checkUntil = now + 30f; _nextCheck = now; }
            if (now > _checkUntil || now < _nextCheck) return;
            _nextCheck = now + 1f;
            try
            {
                if (MoveOutOfUtilityCell(player))
                {
                    // One successful move ends the window. So does one error, below. It opens
                    // again only for another Player object.
                    _checkUntil = 0f;
                    _log.LogInfo("Hunter Legacy quivers: moved a quiver out of Path of Valheiman's utility cell.");
                }
            }
            catch (Exception e)
            { _checkUntil = 0f; _log.LogWarning("Hunter Legacy quivers: could not check Path of Valheiman's utility cell: " + e.Message); }
        }

        // Hunter Legacy's own quiver list from CustomSlotSystem.LocalSlotPrefabs["quiver"], else the known list
        private static IEnumerable<string> HunterLegacyQuivers()
        {
            try
            {
                var slotSystem = AccessTools.TypeByName("Hunter_Legacy.CustomSlotSystem");
                var slotPrefabs = slotSystem == null ? null : AccessTools.Field(slotSystem, "LocalSlotPrefabs");
                var categories = slotPrefabs == null ? null : slotPrefabs.GetValue(null) as System.Collections.IDictionary;
                var quiver = categories == null || !categories.Contains("quiver") ? null
                    : categories["quiver"] as IEnumerable<string>;
                // Hunter Legacy's list is copied and used as it is, even when empty. A missing
                // field, a missing "quiver" key or a value that is not a string sequence falls
                // back to the known list.
                if (quiver != null) return new List<string>(quiver);
            }
            catch (Exception e)
            { _log.LogWarning("Hunter Legacy's quiver list could not be read, using the list of version 1.1.10: " + e.Message); }
            return KnownQuivers;
        }

        // Kept apart so that Path of Valheiman's types are only needed once this runs.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Register(IEnumerable<string> prefabs, int cells)
        {
            int count = 0;
            foreach (var prefab in prefabs)
            {
                // If RegisterQuiver throws partway, the quivers before it stay registered, and
                // Apply logs and returns before the utility guard.
                PassiveTree.Gear.EquipmentApi.RegisterQuiver(prefab, cells, Wear, TakeOff, Worn);
                Registered.Add(prefab);
                count++;
            }
            return count;
        }

        // How PoV's quiver slot wears, takes off and checks a registered quiver: through the game's
        // own equip calls.
        private static bool Wear(Player player, ItemDrop.ItemData item) =>
            player.IsItemEquiped(item) || player.EquipItem(item, true);

        /// <summary>
        /// Takes the item off through the game, so Hunter Legacy's own unequip handling runs.
        /// </summary>
        private static void TakeOff(Player player, ItemDrop.ItemData item) => player.UnequipItem(item, true);

        /// <summary>
        /// Null player or item counts as not worn.
        /// </summary>
        private static bool Worn(Player player, ItemDrop.ItemData item) =>
            player != null && item != null && player.IsItemEquiped(item);
    }
}
