/*
 * Makes SeneaL UI's nearby-chest features work with Runic Anvils and Runic Chests by patching
 * SeneaL's code with Harmony, but only when SeneaL's plugin is loaded and every required type and
 * member resolves. Postfixes on SeneaL's two Nearby list methods drop anvils and rune chests from
 * its lists. A postfix on QuickStack then moves bag items into the anvils and rune chests in stack
 * range. A Count postfix adds anvil dust and rune chest stock, and a Remove prefix/postfix pair
 * takes whatever SeneaL's own sources could not cover, first from anvil dust and then from rune
 * chests. The patches share static state: _inner turns the Count postfix off, the forced
 * containers get past the other mod's open checks, and the per-frame totals are cleared whenever
 * stock changes.
 */
using System;
using System.Collections;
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
    /// SeneaL UI's chest handling with Path of Valheiman's Runic Anvils and Runic
    /// Chests: they are left out of SeneaL's chest lists, its quick stack puts the
    /// matching items into them, and its crafting counts and takes materials from
    /// them (anvil dust first, then Runic Chests).
    /// </summary>
    internal static class SenealStorage
    {
        /// <summary>
        /// Looked up in Chainloader.PluginInfos; when SeneaL is not loaded, Apply returns before
        /// binding config or patching anything.
        /// </summary>
        internal const string SenealGuid = "seneaL.valheim.ui";

        /// <summary>
        /// Assigned only after the plugin check, before any patch is installed, so every patch
        /// callback can use it.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Both entries are read through .Value on each call, so toggling them takes effect without
        /// a restart.
        /// </summary>
        private static ConfigEntry<bool> _stackInto;
        private static ConfigEntry<bool> _craftFrom;

        /// <summary>
        /// Component types on the container objects; IsAnvil and IsRune test for them, and
        /// AnvilStock and Book call methods on them.
        /// </summary>
        private static Type _anvilStore;
        private static Type _runeStore;
        /// <summary>
        /// Members resolved by name in Apply; several may stay null, and Call returns false for a
        /// null method, so those features turn off instead of throwing.
        /// </summary>
        private static MethodInfo _anvilIsCache;
        private static MethodInfo _anvilCanWrite;
        private static MethodInfo _anvilDeposit;
        private static MethodInfo _anvilStoreCount;
        private static MethodInfo _stockable;
        private static MethodInfo _isDust;
        private static MethodInfo _nearDust;
        private static MethodInfo _takeNearDust;
        private static MethodInfo _runeIsRecovery;
        private static MethodInfo _runeCurrency;
        private static MethodInfo _runeStackFrom;
        private static MethodInfo _runeSpend;
        private static MethodInfo _runeRead;
        /// <summary>
        /// Fields read from each value of the dictionary that a rune chest store's Read returns.
        /// </summary>
        private static FieldInfo _balanceCount;
        private static FieldInfo _balanceSample;
        /// <summary>
        /// _stockAll holds SeneaL's list of known containers that InRange walks; _stockBuild, when
        /// true, makes Totals use the build range.
        /// </summary>
        private static FieldInfo _stockAll;
        private static FieldInfo _stockBuild;
        /// <summary>
        /// SeneaL's own rule for which bag items stay put, so hotbar and locked slots are left
        /// alone here too.
        /// </summary>
        private static MethodInfo _keep;
        private static MethodInfo _count;
        /// <summary>
        /// Property getters for SeneaL's ranges, read through Range.
        /// </summary>
        private static MethodInfo _stackRange;
        private static MethodInfo _chestRange;
        private static MethodInfo _buildRange;
        // The crafting balance: item name -> summed amount, recomputed once a frame.
        private static int _totalsFrame = -1;
        /// <summary>
        /// Keyed by the item's shared display name, the same key AddCount and FromRuneChests
        /// compare against the name SeneaL passes in.
        /// </summary>
        private static readonly Dictionary<string, long> RuneTotals =
            new Dictionary<string, long>();
        /// <summary>
        /// The rune chests that passed Totals' checks, in InRange's nearest-first order;
        /// FromRuneChests spends from them in this order.
        /// </summary>
        private static readonly List<Container> RuneNear = new List<Container>();
        // Container.CheckAccess(long) is private; if it is missing, access is allowed.
        private static readonly MethodInfo CheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });

        // Container.m_nview is private.
        private static readonly FieldInfo ContainerView =
            AccessTools.Field(typeof(Container), "m_nview");
        // The anvil being filled and the rune chest being spent from pass the mod's open checks.
        private static Container _forcedAnvil;
        /// <summary>
        /// Checked by ForceOpen, and set only for the duration of a Spend call.
        /// </summary>
        private static Container _forcedRune;
        /// <summary>
        /// True only while BeforeRemove calls SeneaL's Count, so AddCount leaves that count
        /// unchanged.
        /// </summary>
        private static bool _inner;
        // Item name -> prefab name, rebuilt when ObjectDB's item count changes.
        private static int _prefabCount;
        /// <summary>
        /// When two items share a display name, the first one found in ObjectDB is kept.
        /// </summary>
        private static readonly Dictionary<string, string> Prefabs =
            new Dictionary<string, string>();
        /// <summary>
        /// Each of these makes its info message appear only once while the game runs.
        /// </summary>
        private static bool _toldDust, _toldRune;

        /// <summary>
        /// Resolves SeneaL's and the Runic mod's types and warns and stops if any is missing, then
        /// binds the config and resolves members. A second check covers the members the patches
        /// cannot do without, and only then are the patches installed. Members missing from the
        /// second check are handled where they are used.
        /// </summary>
        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.ContainsKey(SenealGuid)) return;
            _log = log;
            Type stack = AccessTools.TypeByName("SeneaLUI.Mods.Stack");
            Type stock = AccessTools.TypeByName("SeneaLUI.Core.Stock");
            Type transfer = AccessTools.TypeByName("SeneaLUI.Inv.Transfer");
            Type policy = AccessTools.TypeByName("SeneaLUI.Net.Policy");
            Type anvil = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil");
            Type defs = AccessTools.TypeByName("PassiveTree.RunicCraft.Defs");
            Type chest = AccessTools.TypeByName("PassiveTree.RuneChest");
            _anvilStore = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil+Store");
            _runeStore = AccessTools.TypeByName("PassiveTree.RuneChest+Store");
            Type balance = AccessTools.TypeByName("PassiveTree.RuneChest+Balance");
            if (stack == null || stock == null || transfer == null || policy == null
                || anvil == null || chest == null || _anvilStore == null
                || _runeStore == null || balance == null)
            {
                log.LogWarning("SeneaL UI's chest code or Path of Valheiman's Runic Anvil / Runic Chest " +
                    "was not found; SeneaL keeps its own handling.");
                return;
            }
            _stackInto = config.Bind("SeneaL UI", "Quick stack into Runic Anvils and Runic Chests", true,
                "SeneaL UI's quick stack also puts Glyph Alloys, Azurite Dust and the other anvil items " +
                "into Runic Anvils in its range, and runes, runestones and the other rune chest items into " +
                "Runic Chests in its range. Its hotbar and locked slot rules apply. Applies at once.");
            _craftFrom = config.Bind("SeneaL UI", "Craft from Runic Chests", true,
                "SeneaL UI's crafting and building from nearby chests also count and use what Runic " +
                "Chests in its chest range hold. Applies at once.");
            _anvilIsCache = AccessTools.Method(anvil, "IsCache", new Type[] { typeof(Container) });
            _anvilCanWrite = AccessTools.Method(anvil, "CanWrite", new Type[] { typeof(Container), typeof(Player) });
            _anvilDeposit = AccessTools.Method(anvil, "Deposit",
                new Type[] { typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
            _anvilStoreCount = AccessTools.Method(_anvilStore, "Count", new Type[] { typeof(string) });
            // Defs is not part of the first check, so _stockable can be null, and IntoAnvils then
            // moves nothing.
            _stockable = defs == null ? null : AccessTools.Method(defs, "Stockable", new Type[] { typeof(string) });
            _isDust = AccessTools.Method(anvil, "IsDust", new Type[] { typeof(string) });
            _nearDust = AccessTools.Method(anvil, "NearDust", new Type[] { typeof(Player), typeof(string) });
            _takeNearDust = AccessTools.Method(anvil, "TakeNearDust",
                new Type[] { typeof(Player), typeof(string), typeof(int) });
            MethodInfo forceViewing = AccessTools.Method(anvil, "Viewing", new Type[] { typeof(Container) });
            _runeIsRecovery = AccessTools.Method(chest, "IsRecovery", new Type[] { typeof(Container) });
            _runeCurrency = AccessTools.Method(chest, "Currency", new Type[] { typeof(ItemDrop.ItemData) });
            // Looked up by name alone; it is invoked with a container, an item list and true.
            _runeStackFrom = AccessTools.Method(chest, "StackFrom");
            _runeSpend = AccessTools.Method(chest, "Spend",
                new Type[] { typeof(Container), typeof(string), typeof(int) });
            MethodInfo forceOpen = AccessTools.Method(chest, "Open", new Type[] { typeof(Container) });
            _runeRead = AccessTools.Method(_runeStore, "Read");
            _balanceCount = AccessTools.Field(balance, "Count");
            _balanceSample = AccessTools.Field(balance, "Sample");
            _stockAll = AccessTools.Field(stock, "All");
            _stockBuild = AccessTools.Field(stock, "Build");
            _keep = AccessTools.Method(transfer, "Keep", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
            _count = AccessTools.Method(stock, "Count", new Type[] { typeof(Player), typeof(string), typeof(int) });
            _stackRange = AccessTools.PropertyGetter(policy, "StackRange");
            _chestRange = AccessTools.PropertyGetter(policy, "ChestRange");
            _buildRange = AccessTools.PropertyGetter(policy, "BuildRange");
            MethodInfo nearbyList = AccessTools.Method(stack, "Nearby", new Type[] { typeof(Vector3) });
            MethodInfo nearby = AccessTools.Method(stock, "Nearby", new Type[] { typeof(Vector3) });
            MethodInfo quick = AccessTools.Method(stack, "QuickStack", new Type[] { typeof(Player) });
            MethodInfo remove = AccessTools.Method(stock, "Remove",
                new Type[] { typeof(Player), typeof(string), typeof(int), typeof(int) });
            if (_stockAll == null || _keep == null || _count == null || _stackRange == null
                || _chestRange == null || _buildRange == null || nearbyList == null
                || nearby == null || quick == null || remove == null || _anvilDeposit == null
                || forceViewing == null || forceOpen == null || _runeSpend == null
                || _runeRead == null || _runeStackFrom == null || _runeCurrency == null
                || _balanceCount == null || _balanceSample == null)
            {
                log.LogWarning("Parts of SeneaL UI's chest code or of Path of Valheiman's Runic Anvil / Runic " +
                    "Chest were not found; SeneaL keeps its own handling.");
                return;
            }
            // The same postfix serves both Nearby methods, since both return a List<Container>.
            HarmonyMethod leave = new HarmonyMethod(
                AccessTools.Method(typeof(SenealStorage), nameof(LeaveOut)));
            harmony.Patch(nearbyList, postfix: leave);
            harmony.Patch(nearby, postfix: leave);
            harmony.Patch(quick, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(SenealStorage), nameof(AfterQuickStack))));
            harmony.Patch(_count, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(SenealStorage), nameof(AddCount))));
            // The prefix's __state is handed to the postfix, which carries the shortfall from
            // before the removal to after it.
            harmony.Patch(remove,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SenealStorage), nameof(BeforeRemove))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SenealStorage), nameof(AfterRemove))));
            // These postfixes only turn a false result to true for the container this class is
            // working on at that moment.
            harmony.Patch(forceViewing, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(SenealStorage), nameof(ForceViewing))));
            harmony.Patch(forceOpen, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(SenealStorage), nameof(ForceOpen))));
            log.LogInfo("SeneaL UI leaves Runic Anvils and Runic Chests out of its chest lists, quick stacks into them and takes Rune Carver dust from anvils.");
        }

        /// <summary>
        /// A CheckAccess that was never found allows access, but one that throws when invoked
        /// denies it, since CallCheckAccess returns false.
        /// </summary>
        private static bool Access(Container c, long pid)
        {
            return CheckAccess == null || CallCheckAccess(c, pid);
        }

        private static bool CallCheckAccess(Container c, long pid)
        {
            try { return (bool)CheckAccess.Invoke(c, new object[] { pid }); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A container counts as an anvil when it carries the anvil Store component, whatever its
        /// name.
        /// </summary>
        private static bool IsAnvil(Container c)
        {
            return c != null && c.GetComponent(_anvilStore) != null;
        }

        private static bool IsRune(Container c)
        {
            return c != null && c.GetComponent(_runeStore) != null;
        }

        /// <summary>
        /// Invokes a static method and treats a null method, a thrown exception or a result that is
        /// not a bool as false.
        /// </summary>
        private static bool Call(MethodInfo method, params object[] args)
        {
            try { return method != null && (bool)method.Invoke(null, args); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Falls back to 20 when the getter is null, throws, or returns something that cannot be
        /// converted.
        /// </summary>
        private static float Range(MethodInfo getter)
        {
            try { return Convert.ToSingle(getter.Invoke(null, null)); }
            catch (Exception) { return 20f; }
        }

        /// <summary>
        /// Postfix on the anvil's Viewing check; it lets Fill deposit into the anvil it has set
        /// without the anvil being open in the UI.
        /// </summary>
        private static void ForceViewing(Container c, ref bool __result)
        {
            if (!__result && c != null && c == _forcedAnvil) __result = true;
        }

        private static void ForceOpen(Container c, ref bool __result)
        {
            // Same idea as ForceViewing for rune chests, but it also requires this client to own
            // the chest.
            if (!__result && c != null && c == _forcedRune && c.IsOwner()) __result = true;
        }

        /// <summary>
        /// Edits SeneaL's returned list in place; it walks backwards so that RemoveAt does not
        /// shift entries that have not been checked yet.
        /// </summary>
        private static void LeaveOut(List<Container> __result)
        {
            if (__result == null) return;
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                Container c = __result[i];
                if (c != null && (IsAnvil(c) || IsRune(c))) __result.RemoveAt(i);
            }
        }

        // SeneaL's known chests of one kind (anvils or rune chests) in range, nearest first.
        private static List<Container> InRange(Vector3 at, float range, bool anvils)
        {
            List<Container> found = new List<Container>();
            IList all = _stockAll.GetValue(null) as IList;
            if (all == null) return found;
            // Compares squared distances to avoid a square root: with range 20, max is 400, so a
            // chest 21 away (441) is skipped and one exactly 20 away is kept.
            float max = range * range;
            foreach (object item in all)
            {
                Container c = item as Container;
                if (c == null) continue;
                if (anvils ? !IsAnvil(c) : !IsRune(c)) continue;
                // Containers whose network view is gone or invalid are skipped, so they are never
                // handled in the later steps.
                ZNetView view = ContainerView.GetValue(c) as ZNetView;
                if (view == null || !view.IsValid()) continue;
                if ((c.transform.position - at).sqrMagnitude > max) continue;
                found.Add(c);
            }
            // Ascending squared distance, so index 0 is the nearest; IntoAnvils relies on this for
            // its fallback anvil.
            found.Sort(delegate(Container a, Container b)
            {
                Vector3 pa = a.transform.position - at;
                Vector3 pb = b.transform.position - at;
                return pa.sqrMagnitude.CompareTo(pb.sqrMagnitude);
            });
            return found;
        }

        // Access through the chest and ward access at its position; ownership is
        // claimed unless another player has the chest open.
        private static bool Reachable(Container c, Player p)
        {
            // The checks run in order: valid view, the chest's own access check, ward access, and
            // then ownership.
            ZNetView view = ContainerView.GetValue(c) as ZNetView;
            if (view == null || !view.IsValid()) return false;
            if (!Access(c, p.GetPlayerID())) return false;
            if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            if (!view.IsOwner())
            {
                // When another client has the chest open, this client does not take its ownership.
                if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;
                view.ClaimOwnership();
            }
            // Ownership is checked again after the claim, so the result reflects whether the claim
            // actually held.
            return view.IsOwner();
        }

        /// <summary>
        /// Returns true for items that must stay in the bag. Equipped items, items without a drop
        /// prefab and any failure of SeneaL's rule all count as kept, which also protects later
        /// reads of m_dropPrefab.name.
        /// </summary>
        private static bool Keep(Inventory bag, ItemDrop.ItemData item)
        {
            if (item == null || item.m_equipped || item.m_dropPrefab == null) return true;
            try { return (bool)_keep.Invoke(null, new object[] { bag, item }); }
            catch (Exception) { return true; }
        }

        // After SeneaL's quick stack, the anvils and rune chests in its stack range
        // take the matching items, with SeneaL's hotbar and locked slot rules.
        private static void AfterQuickStack(Player p, ref int __result)
        {
            // Runs only for the local player and only while the option is on.
            if (!_stackInto.Value || p == null || p != Player.m_localPlayer) return;
            try
            {
                Inventory bag = p.GetInventory();
                float stack = Range(_stackRange);
                Vector3 at = p.transform.position;
                // __result becomes SeneaL's count plus the stacks moved here; anvils are filled
                // before rune chests.
                __result += IntoAnvils(p, bag, InRange(at, stack, true));
                __result += IntoRuneChests(p, bag, InRange(at, stack, false));
            }
            catch (Exception e)
            {
                _log.LogWarning("Quick stack into Runic Anvils / Runic Chests failed: " + e.Message);
            }
        }

        // The mod's own count of one item in an anvil.
        private static long AnvilStock(Container anvil, string id)
        {
            // Any failure or missing store reads as 0, which only makes the first pass of
            // IntoAnvils skip that item.
            try
            {
                Component store = anvil.GetComponent(_anvilStore);
                return store == null || _anvilStoreCount == null
                    ? 0 : Convert.ToInt64(_anvilStoreCount.Invoke(store, new object[] { id }));
            }
            catch (Exception) { return 0; }
        }

        private static int IntoAnvils(Player p, Inventory bag, List<Container> anvils)
        {
            // The candidate list is built once, and Fill takes items off it as they are deposited.
            if (anvils.Count == 0 || _stockable == null) return 0;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in bag.GetAllItems())
            {
                if (Keep(bag, it)) continue;
                if (Call(_stockable, it.m_dropPrefab.name)) items.Add(it);
            }
            if (items.Count == 0) return 0;
            List<Container> ok = new List<Container>();
            foreach (Container a in anvils)
            {
                // Cache anvils, anvils the player may not write to and unreachable anvils are left
                // out of both passes.
                if (Call(_anvilIsCache, a)) continue;
                if (!Call(_anvilCanWrite, a, p)) continue;
                if (!Reachable(a, p)) continue;
                ok.Add(a);
            }
            int moved = 0;
            // Each anvil first takes the items it already holds; whatever is left
            // goes into the nearest one.
            foreach (Container a in ok)
            {
                moved += Fill(a, bag, items, delegate(ItemDrop.ItemData it)
                {
                    return AnvilStock(a, it.m_dropPrefab.name) > 0;
                });
            }
            // Example: with item A held only by the second anvil and item B held by none, the
            // first pass puts A there and this call puts B into the nearest anvil.
            if (ok.Count > 0) moved += Fill(ok[0], bag, items, null);
            return moved;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt is safe, deposits whole stacks, and counts stacks,
        /// not units. An item whose deposit fails stays on the list for the next anvil or pass.
        /// </summary>
        private static int Fill(Container anvil, Inventory bag, List<ItemDrop.ItemData> items, System.Func<ItemDrop.ItemData, bool> wanted)
        {
            int moved = 0;
            // The finally clears this even when a deposit throws, so ForceViewing never keeps
            // forcing an anvil.
            _forcedAnvil = anvil;
            try
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    ItemDrop.ItemData it = items[i];
                    // Skips items that are no longer in the bag.
                    if (!bag.ContainsItem(it)) continue;
                    if (wanted != null && !wanted(it)) continue;
                    if (!Call(_anvilDeposit, anvil, bag, it, it.m_stack)) continue;
                    items.RemoveAt(i);
                    moved++;
                }
                return moved;
            }
            finally { _forcedAnvil = null; }
        }

        private static int IntoRuneChests(Player p, Inventory bag, List<Container> chests)
        {
            if (chests.Count == 0) return 0;
            int moved = 0;
            // The bag is read again for each chest, since the one before may have
            // taken items; once nothing matches, the rest are skipped.
            foreach (Container c in chests)
            {
                // Recovery chests and unreachable chests are skipped; the rest are tried nearest
                // first.
                if (Call(_runeIsRecovery, c) || !Reachable(c, p)) continue;
                List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData it in bag.GetAllItems())
                {
                    if (Keep(bag, it)) continue;
                    if (Call(_runeCurrency, it)) items.Add(it);
                }
                if (items.Count == 0) break;
                // Reflection wraps the chest's own exception, so the log shows the inner one when
                // there is one.
                try { moved += Convert.ToInt32(_runeStackFrom.Invoke(null, new object[] { c, items, true })); }
                catch (Exception e)
                {
                    _log.LogWarning("Quick stack into a Runic Chest failed: " +
                        (e.InnerException ?? e).Message);
                }
            }
            if (moved > 0)
            {
                // Chest contents changed, so the next count recomputes the totals instead of using
                // this frame's cache.
                _totalsFrame = -1;
                if (!_toldRune)
                {
                    _toldRune = true;
                    _log.LogInfo("SeneaL quick stack put " + moved + " stacks into Runic Chests.");
                }
            }
            return moved;
        }

        // The prefab name of an item, looked up by its display name.
        private static string PrefabOf(string name)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(name)) return null;
            // The name map is rebuilt only when ObjectDB's item count differs from the count seen
            // at the last build.
            if (db.m_items.Count != _prefabCount)
            {
                Prefabs.Clear();
                _prefabCount = db.m_items.Count;
                foreach (GameObject go in db.m_items)
                {
                    ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    if (!Prefabs.ContainsKey(drop.m_itemData.m_shared.m_name))
                        Prefabs[drop.m_itemData.m_shared.m_name] = go.name;
                }
            }
            string prefab;
            return Prefabs.TryGetValue(name, out prefab) ? prefab : null;
        }

        /// <summary>
        /// Reads a balance count through its text form: null gives 0, "12" gives 12, and text that
        /// is not a long gives long.MaxValue / 4, so four such values can be added in Totals
        /// without overflowing a long.
        /// </summary>
        private static long Big(object value)
        {
            if (value == null) return 0;
            long big;
            return long.TryParse(value.ToString(), out big) ? big : long.MaxValue / 4;
        }

        /// <summary>
        /// The keys of this dictionary are the ids passed to Spend, and the values are Balance
        /// objects; any failure gives null and the chest is skipped.
        /// </summary>
        private static IDictionary Book(Container chest)
        {
            try
            {
                Component store = chest.GetComponent(_runeStore);
                return store == null ? null : _runeRead.Invoke(store, null) as IDictionary;
            }
            catch (Exception) { return null; }
        }

        // True when the chest is not valid or another player has it open.
        private static bool OpenToOthers(Container chest)
        {
            ZNetView view = ContainerView.GetValue(chest) as ZNetView;
            // && binds tighter than ||, so this means no view, or an invalid view, or (not owner
            // and in use by someone).
            return view == null || !view.IsValid() || !view.IsOwner()
                && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        // What the rune chests in range hold, by item name, recomputed once a frame.
        // Recovery chests and chests without access are left out; the chests counted
        // are kept for the spend.
        private static void Totals(Player p)
        {
            // Several Count calls in the same frame share one scan; setting _totalsFrame to -1
            // forces the next call to scan again.
            if (_totalsFrame == Time.frameCount) return;
            _totalsFrame = Time.frameCount;
            RuneTotals.Clear();
            RuneNear.Clear();
            // Building uses SeneaL's build range, crafting its chest range.
            bool build = _stockBuild != null && (bool)_stockBuild.GetValue(null);
            float range = Range(build ? _buildRange : _chestRange);
            foreach (Container c in InRange(p.transform.position, range, false))
            {
                if (OpenToOthers(c)) continue;
                if (Call(_runeIsRecovery, c)) continue;
                if (!Access(c, p.GetPlayerID())) continue;
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                IDictionary book = Book(c);
                if (book == null) continue;
                RuneNear.Add(c);
                foreach (DictionaryEntry e in book)
                {
                    ItemDrop.ItemData sample = _balanceSample.GetValue(e.Value) as ItemDrop.ItemData;
                    if (sample == null || sample.m_shared == null) continue;
                    long have;
                    RuneTotals.TryGetValue(sample.m_shared.m_name, out have);
                    // Sums across chests: two chests holding 30 each of an item give 60.
                    RuneTotals[sample.m_shared.m_name] = have + Big(_balanceCount.GetValue(e.Value));
                }
            }
        }

        // What the anvils in range hold of a dust item.
        private static int Dust(Player p, string name)
        {
            // Only items whose prefab the anvil code treats as dust get an anvil count; anything
            // else adds 0.
            string prefab = PrefabOf(name);
            if (prefab == null || !Call(_isDust, prefab)) return 0;
            try { return (int)_nearDust.Invoke(null, new object[] { p, prefab }); }
            catch (Exception) { return 0; }
        }

        // Adds anvil dust and rune chest stock to SeneaL's count, except while
        // BeforeRemove asks for SeneaL's own count.
        private static void AddCount(Player p, string name, int quality, ref int __result)
        {
            // Counts asked for quality above 1 are left as SeneaL computed them.
            if (_inner || p == null || p != Player.m_localPlayer || quality > 1) return;
            try
            {
                long count = Dust(p, name);
                if (_craftFrom.Value)
                {
                    Totals(p);
                    long near;
                    if (RuneTotals.TryGetValue(name, out near)) count += near;
                }
                // The sum is done in long and capped: a result of int.MaxValue - 5 plus 10 gives
                // int.MaxValue.
                __result = (int)Math.Min(int.MaxValue, __result + count);
            }
            catch (Exception) { }
        }

        // Before SeneaL removes materials, this notes how much its own sources
        // cannot cover; afterwards that rest is taken from the anvils, then from
        // the rune chests.
        private static void BeforeRemove(Player p, string name, int amount, int quality, out int __state)
        {
            __state = 0;
            // Leaves __state at 0 for other players or a non-positive amount, so AfterRemove does
            // nothing.
            if (p == null || p != Player.m_localPlayer || amount <= 0) return;
            _inner = true;
            try
            {
                // SeneaL's own count is taken with _inner set, so AddCount adds nothing to it and
                // ownCount covers only SeneaL's own sources. For example, amount 10 with 6 of its
                // own leaves 4 for after the removal; a negative count is treated as 0.
                int ownCount = (int)_count.Invoke(null, new object[] { p, name, quality });
                __state = Math.Max(0, amount - Math.Max(0, ownCount));
            }
            catch (Exception) { __state = 0; }
            finally { _inner = false; }
        }

        /// <summary>
        /// Runs after SeneaL's own removal and takes only the shortfall that BeforeRemove noted.
        /// </summary>
        private static void AfterRemove(Player p, string name, int __state)
        {
            if (__state <= 0) return;
            int left = __state;
            try
            {
                string prefab = PrefabOf(name);
                if (prefab != null && Call(_isDust, prefab) && _takeNearDust != null)
                {
                    // Example: 4 still needed and 3 taken from the anvils leaves 1 for the rune
                    // chests.
                    int took = (int)_takeNearDust.Invoke(null, new object[] { p, prefab, left });
                    left -= took;
                    if (took > 0 && !_toldDust)
                    {
                        _toldDust = true;
                        _log.LogInfo("Rune Carver took " + took + " " + prefab + " from nearby Runic Anvils (SeneaL crafting).");
                    }
                }
                if (left > 0 && _craftFrom.Value) left = FromRuneChests(p, name, left);
            }
            catch (Exception e)
            {
                _log.LogWarning("Taking materials from Runic Anvils / Runic Chests failed: " +
                    (e.InnerException ?? e).Message);
            }
            // Anvil or chest stock may have changed, so the cached totals are dropped.
            _totalsFrame = -1;
            if (left > 0)
                _log.LogWarning("SeneaL crafting was short of " + left + " " + name + " after bag, chests, anvils and Runic Chests.");
        }

        // Spends from the counted rune chests, nearest first; returns what is still missing.
        private static int FromRuneChests(Player p, string name, int left)
        {
            // Recomputes now, so RuneNear lists the chests as they are at the time of spending.
            _totalsFrame = -1;
            Totals(p);
            // Walks a copy, so changes to RuneNear during the loop do not disturb the iteration.
            foreach (Container c in new List<Container>(RuneNear))
            {
                if (left <= 0) break;
                if (!Reachable(c, p)) continue;
                IDictionary book = Book(c);
                if (book == null) continue;
                foreach (DictionaryEntry e in book)
                {
                    ItemDrop.ItemData sample = _balanceSample.GetValue(e.Value) as ItemDrop.ItemData;
                    if (sample == null || sample.m_shared == null || sample.m_shared.m_name != name) continue;
                    // Takes no more than the chest holds: 4 needed and 3 in the chest spends 3 and
                    // leaves 1 for the next chest.
                    int want = (int)Math.Min(left, Big(_balanceCount.GetValue(e.Value)));
                    if (want <= 0) continue;
                    // Lets ForceOpen approve this chest for the Spend call only; the finally
                    // clears it again.
                    _forcedRune = c;
                    try { if (Call(_runeSpend, c, e.Key as string, want)) left -= want; }
                    finally { _forcedRune = null; }
                    // Only the first entry matching the name in each chest is tried, whether or
                    // not the spend succeeded.
                    break;
                }
            }
            // Whatever is still missing goes back to AfterRemove, which warns about it.
            return left;
        }
    }

}
