/*
 * Guards the local player's auto pickup against items that are pulled but never arrive. A prefix
 * on AutoPickup opens a window holding the player's inventory, and a finalizer closes it. Inside
 * that window, a postfix rechecks each yes from CanAddItem for that inventory and turns it into no
 * when the item has no room, has been pulled too long, or is blocked after a failed Pickup.
 * Per-item state lives in a table that is emptied whenever the inventory's contents change. Failed
 * AddItem calls from anywhere are counted and their callers logged, with all reports capped and
 * deduplicated.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Stops auto pickup from pulling an item the inventory cannot take.
    // The game's CanAddItem can report room that AddItem then refuses, so such an
    // item was pulled towards the player again and again without arriving.
    //
    // The guard asks again whether the item really fits, counts the frames an item
    // is pulled and blocks one that never arrives for a while, and leaves an item
    // alone a little longer each time its pickup fails. Nothing is deleted, replaced
    // or picked up twice.
    internal static class PickupGuard
    {
        // What to do with an item one frame wants to pull.
        private enum Pull { Allowed, Blocked, JustStuck }

        // Most pulled frames before an item counts as stuck and is blocked.
        private const int MaxPullSteps = 150;

        // A step further apart than this begins a new journey.
        private const float PullGap = 1f;

        // How long an item that never arrived is left alone.
        private const float StuckBlock = 3f;

        // How long an item is left alone after its first failed pickup.
        private const float FirstFailBlock = 5f;

        // The longest an item that keeps failing is left alone.
        private const float LongestBlock = 60f;

        // Upper bounds for everything kept below.
        private const int MaxTracked = 512;
        /// <summary>
        /// Distinct reason and item pairs reported before Report goes quiet.
        /// </summary>
        private const int MaxReports = 40;
        /// <summary>
        /// Distinct call chains AddItemPost will log.
        /// </summary>
        private const int MaxCallers = 20;
        /// <summary>
        /// Emptied in AutoPickupPre, so no entry survives a change in the inventory's contents.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Track> Tracked = new Dictionary<ItemDrop.ItemData, Track>();
        /// <summary>
        /// Holds the "reason|name" keys already logged.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static readonly HashSet<string> Callers = new HashSet<string>();

        // Inventory checks, bound by name.
        private static System.Func<Inventory, string, int, float, ItemDrop.ItemData> _findStack;
        /// <summary>
        /// Each delegate stays null when its method or type is not found, and Fits then skips its
        /// own checks.
        /// </summary>
        private static System.Func<Inventory, bool, Vector2i> _findEmpty;
        private static System.Func<Inventory, ItemDrop.ItemData, bool> _topFirst;
        private static System.Func<Inventory, bool> _owns;
        private static System.Func<ItemDrop.ItemData, bool> _isCoins;
        private static System.Func<ItemDrop.ItemData, bool> _isKey;

        // How many failed additions pass between lines on the log.
        private const int FailuresPerSummary = 200;

        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        // Set while the local player's auto pickup runs, with the inventory it fills.
        private static bool _inAutoPickup;
        /// <summary>
        /// Compared in CanAddPost so that only checks against the player's own inventory are
        /// changed.
        /// </summary>
        private static Inventory _inventory;

        // Failed AddItem calls counted so far.
        private static int _failures;

        // The number of stacks combined with their sizes, so a changed inventory is noticed.
        private static int _contents;

        // What is known about one item's pulls and failures.
        private sealed class Track
        {
            /// <summary>
            /// Pulled frames counted in the current journey.
            /// </summary>
            public int Steps;
            /// <summary>
            /// Seconds of the last failure block; 0 until the first failure.
            /// </summary>
            public float Backoff;
            /// <summary>
            /// Negative infinity, so the first step always starts a new journey and nothing is
            /// blocked at first.
            /// </summary>
            public float LastStep = float.NegativeInfinity;
            public float BlockedUntil = float.NegativeInfinity;
        }

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Auto Pickup", "Stop stuck pulls", true,
                "Stops auto pickup from pulling items the inventory cannot take. Off restores the game's behaviour. Applies at once.");

            var inventoryType = typeof(Inventory);
            _findStack = Bind<System.Func<Inventory, string, int, float, ItemDrop.ItemData>>(inventoryType, "FindFreeStackItem");
            _findEmpty = Bind<System.Func<Inventory, bool, Vector2i>>(inventoryType, "FindEmptySlot");
            _topFirst = Bind<System.Func<Inventory, ItemDrop.ItemData, bool>>(inventoryType, "TopFirst");
            // These types come from other plugins and are null when those plugins are absent; Bind
            // then returns null.
            _owns = Bind<System.Func<Inventory, bool>>(AccessTools.TypeByName("PassiveTree.Gear.EquipRows"), "Owns");
            _isCoins = Bind<System.Func<ItemDrop.ItemData, bool>>(AccessTools.TypeByName("PassiveTree.Gear.Wallet"), "IsCoins");
            _isKey = Bind<System.Func<ItemDrop.ItemData, bool>>(AccessTools.TypeByName("PassiveTree.Gear.State"), "IsKeyItem");

            // Priority.Last places these after other patches, so the postfixes see and adjust the
            // final result.
            harmony.Patch(AccessTools.Method(typeof(Player), "AutoPickup"),
                prefix: Own("AutoPickupPre"), finalizer: Own("AutoPickupDone"));
            harmony.Patch(AccessTools.Method(inventoryType, "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }),
                postfix: Own("CanAddPost"));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "Pickup"),
                postfix: Own("PickupPost"));
            harmony.Patch(AccessTools.Method(inventoryType, "AddItem", new[] { typeof(ItemDrop.ItemData) }),
                postfix: Own("AddItemPost"));
        }

        // Resolved by name because some types belong to other plugins, which need not be present.
        private static T Bind<T>(System.Type type, string name) where T : class
        {
            var method = type != null ? AccessTools.Method(type, name) : null;
            // With throwOnBindFailure set to false, a method whose signature does not suit the
            // delegate type yields null instead of an exception.
            return method != null ? System.Delegate.CreateDelegate(typeof(T), method, false) as T : null;
        }

        private static HarmonyMethod Own(string name)
        {
            return new HarmonyMethod(typeof(PickupGuard).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last };
        }

        private static void AutoPickupPre(Player __instance)
        {
            // False for other players or when the setting is off, so the postfixes then leave
            // every answer as it is.
            _inAutoPickup = _enabled.Value && __instance == Player.m_localPlayer;
            if (_inAutoPickup)
            {
                _inventory = __instance.GetInventory();
                int contents = Contents(_inventory);
                // Any change to the inventory may make room, so nothing stays blocked
                // by an old count; the table is also cleared when it grows too large.
                if (contents != _contents || Tracked.Count > MaxTracked)
                {
                    _contents = contents;
                    Tracked.Clear();
                }
            }
        }

        private static void AutoPickupDone()
        {
            // Runs even if AutoPickup throws, so CanAddItem calls outside auto pickup are never
            // changed.
            _inAutoPickup = false;
        }

        // The number of stacks combined with each stack's size.
        private static int Contents(Inventory inventory)
        {
            var all = inventory.GetAllItems();
            int n = all.Count;
            // Overflow wraps silently in unchecked arithmetic. Example: stacks of 5 and 3 give 2,
            // then 2*31+5=67, then 67*31+3=2080; one more item picked into the 3-stack gives 2081.
            for (int i = 0; i < all.Count; i++) n = n * 31 + all[i].m_stack;
            return n;
        }

        private static void CanAddPost(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a yes is ever turned into a no; the game's no is never overridden.
            if (!_inAutoPickup || !__result || item == null || __instance != _inventory) return;
            // Asked first whether the item really fits.
            if (!Fits(__instance, item)) { Report("no room", item, __instance); __result = false; return; }
            var step = NextPull(TrackOf(item), Time.time);
            if (step == Pull.JustStuck) Report("never reached the player", item, __instance);
            // Blocked and JustStuck both answer no; JustStuck is reported only on the frame the
            // item becomes stuck.
            __result = step == Pull.Allowed;
        }

        // Whether the inventory could really take the item. Without the gear checks
        // everything passes; coins and key items always pass.
        private static bool Fits(Inventory inventory, ItemDrop.ItemData item)
        {
            // Without every delegate, or when Owns returns false for this inventory, the game's
            // answer stands.
            if (_findStack == null || _findEmpty == null || _topFirst == null || _owns == null || !_owns(inventory)) return true;
            // && binds tighter than ||, so this reads as coins or key item, each checked only when
            // its delegate exists.
            if (_isCoins != null && _isCoins(item) || _isKey != null && _isKey(item)) return true;
            // A stackable item fits when a stack with the same name, quality and world level has
            // room.
            if (item.m_shared.m_maxStackSize > 1 && _findStack(inventory, item.m_shared.m_name, item.m_quality, item.m_worldLevel) != null) return true;
            // FindEmptySlot gives a negative x when no slot is free; TopFirst's result is passed
            // to it as its flag.
            return _findEmpty(inventory, _topFirst(inventory, item)).x >= 0;
        }

        private static Track TrackOf(ItemDrop.ItemData item)
        {
            Track track;
            if (!Tracked.TryGetValue(item, out track)) { track = new Track(); Tracked[item] = track; }
            return track;
        }

        // What to do with this frame's attempt, and the count of frames the journey has made.
        private static Pull NextPull(Track track, float now)
        {
            // While the item is blocked, its steps are not counted.
            if (now < track.BlockedUntil) return Pull.Blocked;
            // Example: a pull at 10.0 s after one at 8.5 s is 1.5 s apart, so the count restarts
            // at 1.
            if (now - track.LastStep > PullGap) track.Steps = 0;
            track.LastStep = now;
            // At 60 frames a second, the 151st pulled frame, about 2.5 s in, stops the item for 3
            // s and restarts the count.
            if (++track.Steps <= MaxPullSteps) return Pull.Allowed;
            track.Steps = 0;
            track.BlockedUntil = now + StuckBlock;
            return Pull.JustStuck;
        }

        // Each failed attempt is left alone for longer than the time before, capped,
        // so an item that keeps failing is rarely probed.
        private static void BlockAfterFailure(Track track, float now)
        {
            // Successive failures block for 5, 10, 20, 40 and then 60 s each time; Backoff lasts
            // until the table is cleared.
            track.Backoff = track.Backoff <= 0 ? FirstFailBlock : System.Math.Min(track.Backoff * 2f, LongestBlock);
            track.BlockedUntil = now + track.Backoff;
            track.Steps = 0;
        }

        private static void PickupPost(GameObject go, bool __result)
        {
            // Only failed pickups during auto pickup count; a successful one leaves the item's
            // track as it is.
            if (!_inAutoPickup || __result || go == null) return;
            var drop = go.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) return;
            BlockAfterFailure(TrackOf(drop.m_itemData), Time.time);
            Report("pickup failed", drop.m_itemData, _inventory);
        }

        // Failed additions are counted and summarised; the first few distinct callers
        // are logged, at most once a second.
        private static void AddItemPost(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            // Runs for every inventory and caller, not only during auto pickup.
            if (__result) return;
            _failures++;
            // Example: the 200th, 400th and every further 200th failure each log one line.
            if (_failures % FailuresPerSummary == 0) _log.LogInfo("Failed AddItem calls so far: " + _failures + ".");
            // Unscaled time keeps the once-a-second limit the same when the game is paused or
            // slowed.
            if (Callers.Count >= MaxCallers || Time.unscaledTime < _nextTrace) return;
            _nextTrace = Time.unscaledTime + 1f;
            string caller = CallersNow();
            // A call chain already logged is not logged again, though it still uses up that
            // second.
            if (!Callers.Add(caller)) return;
            var player = Player.m_localPlayer;
            _log.LogInfo("AddItem failed for " + NameOf(item)
                + (player != null && __instance == player.GetInventory() ? " in the player's inventory" : " in " + __instance.GetName())
                + ", called from: " + caller);
        }

        /// <summary>
        /// Starts at 0, so the first failure can be traced at once.
        /// </summary>
        private static float _nextTrace;

        // Up to six frames above this one, which identify the caller well enough to act on.
        private static string CallersNow()
        {
            // Skipping two frames leaves out this method and AddItemPost, so the list starts with
            // the frames above the postfix.
            var trace = new StackTrace(2, false);
            var sb = new StringBuilder();
            int frames = 0;
            for (int i = 0; i < trace.FrameCount && frames < 6; i++)
            {
                var method = trace.GetFrame(i).GetMethod();
                // Frames without a method are skipped and do not count towards the six.
                if (method == null) continue;
                if (frames++ > 0) sb.Append(" < ");
                // Innermost frame first, with each further caller joined after " < ".
                sb.Append(method.DeclaringType != null ? method.DeclaringType.FullName + "." + method.Name : method.Name);
            }
            return sb.ToString();
        }

        private static void Report(string reason, ItemDrop.ItemData item, Inventory inventory)
        {
            string name = NameOf(item);
            // Once 40 keys are held, nothing more is reported, even for new pairs.
            if (Reported.Count >= MaxReports || !Reported.Add(reason + "|" + name)) return;
            _log.LogInfo("Auto pickup stopped (" + reason + "): " + name + " x" + item.m_stack + ", quality " + item.m_quality
                + ", world level " + item.m_worldLevel + ", max stack " + item.m_shared.m_maxStackSize
                + "; inventory holds " + inventory.GetAllItems().Count + " stacks with room for "
                + inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + " more.");
        }

        private static string NameOf(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }
    }
}
