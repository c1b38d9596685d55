/*
 * Lets RuneheimQOL's chest logistics use the runic storage of the PassiveTree types. Apply looks
 * up their types, methods and fields by name and patches eight methods with Harmony, but only when
 * both plugins are loaded and every required lookup succeeds. The counting postfixes add runes
 * from reachable Runic Chests and, at a Rune Carver, nearby anvil dust. Inside the consume
 * postfix, a take postfix covers any shortfall from the same sources and records all that was
 * taken in Taken, which FixBill then adds to the other plugin's bill. A Store postfix moves
 * leftover stackable backpack items into chests and anvils that already hold their kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes;

// Runic Anvils and Runic Chests for Runeheim QOL.
//
// Runeheim QOL sees only plain chest grids. With this on, its Store also puts backpack items into the
// Runic Chests and Runic Anvils in range that already hold their kind, and its crafting and building from
// chests also count and take runes in Runic Chests and, at the Rune Carver, dust in Runic Anvils. What it
// took is added to the bill of Path of Valheiman's crafting from chests, so that is not taken a second time.
internal static class RuneheimStorage
{
    /// <summary>
    /// Plugin ids that must both be in the chainloader's list before Apply binds or patches
    /// anything.
    /// </summary>
    private const string RuneheimQolGuid = "daytreee.runeheimqol";
    private const string PovGuid = "treextr.pathofvalheiman";

    /// <summary>
    /// Stays null when either plugin is absent, which On() reads as off.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _log;

    /// <summary>
    /// Component types whose presence marks a container as a Runic Anvil or a Runic Chest, as
    /// tested by IsAnvil and IsRune.
    /// </summary>
    private static Type _anvilStore;
    private static Type _runeStore;

    // PoV's Anvil
    private static MethodInfo _anvilIsCache;
    private static MethodInfo _anvilCanWrite;
    private static MethodInfo _anvilDeposit;
    private static MethodInfo _anvilStoreCount;
    private static MethodInfo _stockable;
    private static MethodInfo _isDust;
    private static MethodInfo _atTable;
    private static MethodInfo _nearDust;
    private static MethodInfo _takeNearDust;

    // PoV's RuneChest
    private static MethodInfo _runeIsRecovery;
    private static MethodInfo _runeCurrency;
    private static MethodInfo _runeStackFrom;
    private static MethodInfo _runeSpend;
    private static MethodInfo _runeRead;
    /// <summary>
    /// Fields of each balance entry in a chest's book: its count, which is read through Big, and a
    /// sample item whose shared name identifies the item.
    /// </summary>
    private static FieldInfo _balanceCount;
    private static FieldInfo _balanceSample;

    // PoV's Conveniences
    private static FieldInfo _billBefore;

    // Runeheim QOL
    private static FieldInfo _chestsAll;
    /// <summary>
    /// _range holds a config entry that Range() reads; _pullStoreOn is a property getter that gates
    /// AfterStore.
    /// </summary>
    private static FieldInfo _range;
    private static MethodInfo _pullStoreOn;
    private static MethodInfo _movable;

    /// <summary>
    /// The container's private net view and its access check, both looked up once; Access treats a
    /// null CheckAccess as allowed.
    /// </summary>
    private static readonly FieldInfo ContainerView = AccessTools.Field(typeof(Container), "m_nview");
    private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

    private static Container _forcedAnvil;             // Container a Viewing() must say is open
    private static Container _forcedRune;              // Container an Open() must let this player take runes out of
    private static bool _inConsume;                    // inside Runeheim QOL's crafting from chests
    // What Runeheim QOL's crafting from chests took, per item name
    private static readonly Dictionary<string, int> Taken = new Dictionary<string, int>();
    /// <summary>
    /// Rune sums per item name, with the chests they came from, as built by Totals; RuneNear keeps
    /// InRange's nearest-first order.
    /// </summary>
    private static readonly Dictionary<string, long> RuneTotals = new Dictionary<string, long>();
    private static readonly List<Container> RuneNear = new List<Container>();
    /// <summary>
    /// The frame, point and range of the last Totals build, used as its cache key; setting
    /// _totalsFrame to -1 forces a rebuild.
    /// </summary>
    private static Vector3 _totalsAt;
    private static float _totalsRange;
    private static int _totalsFrame = -1;
    /// <summary>
    /// One-shot flags, so each info message is logged only once; _failed does the same for Fail.
    /// </summary>
    private static bool _toldStore;
    private static bool _toldTake;
    private static bool _toldBill;
    private static bool _failed;
    /// <summary>
    /// At -1, this forces PrefabOf to fill Prefabs (shared item name to prefab name) on first use.
    /// </summary>
    private static int _prefabCount = -1;
    private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>();

    public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        // If either plugin is missing, Apply returns before binding the setting or installing any
        // patch.
        if (!Chainloader.PluginInfos.ContainsKey(RuneheimQolGuid)
            || !Chainloader.PluginInfos.ContainsKey(PovGuid))
            return;

        _log = log;
        // The setting is bound before the type checks, so it exists even when Apply later gives up
        // without patching.
        _enabled = config.Bind("Runeheim QOL", "Runic Anvils and Runic Chests", true,
            "Runeheim QOL works with Path of Valheiman's Runic Anvils and Runic Chests. Its Store also puts runes " +
            "into Runic Chests that already hold them and dust and metals into Runic Anvils that already hold them. Its " +
            "crafting and building from chests also use runes in Runic Chests and, at the Rune Carver, dust in " +
            "Runic Anvils. It never touches the item on an anvil's forge, and Path of Valheiman's own crafting from " +
            "chests does not take the same materials a second time. Off: Runeheim QOL sees only the plain chest grid, as before.");

        // Types are resolved by full name, and nested types use '+'.
        var anvil = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil");
        var defs = AccessTools.TypeByName("PassiveTree.RunicCraft.Defs");
        var runeChest = AccessTools.TypeByName("PassiveTree.RuneChest");
        var balanceType = AccessTools.TypeByName("PassiveTree.RuneChest+Balance");
        var billType = AccessTools.TypeByName("PassiveTree.Conveniences+Player_ConsumeResources_Chests+Bill");
        var conveniences = AccessTools.TypeByName("PassiveTree.Conveniences+Player_ConsumeResources_Chests");
        var chestsType = AccessTools.TypeByName("RuneheimQOL.Chests");
        var logisticsType = AccessTools.TypeByName("RuneheimQOL.Logistics");
        var invActions = AccessTools.TypeByName("RuneheimQOL.InvActions");
        var consumeType = AccessTools.TypeByName("RuneheimQOL.Logistics+Consume");

        _anvilStore = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil+Store");
        _runeStore = AccessTools.TypeByName("PassiveTree.RuneChest+Store");

        // Only these types are checked here; a null defs, balance, bill or conveniences type
        // leaves its members null, and the missing list below catches that.
        if (anvil == null || runeChest == null || _anvilStore == null || _runeStore == null || chestsType == null
            || logisticsType == null || invActions == null || consumeType == null) {
            log.LogWarning("Runeheim QOL / Path of Valheiman types not found; Runeheim QOL keeps seeing only plain chest grids.");
            return;
        }

        _anvilIsCache = AccessTools.Method(anvil, "IsCache", new[] { typeof(Container) });
        _anvilCanWrite = AccessTools.Method(anvil, "CanWrite", new[] { typeof(Container), typeof(Player) });
        _anvilDeposit = AccessTools.Method(anvil, "Deposit", new[] { typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
        _anvilStoreCount = AccessTools.Method(_anvilStore, "Count", new[] { typeof(string) });
        _stockable = defs == null ? null : AccessTools.Method(defs, "Stockable", new[] { typeof(string) });
        _isDust = AccessTools.Method(anvil, "IsDust", new[] { typeof(string) });
        _atTable = AccessTools.Method(anvil, "AtTable", new[] { typeof(Player) });
        _nearDust = AccessTools.Method(anvil, "NearDust", new[] { typeof(Player), typeof(string) });
        _takeNearDust = AccessTools.Method(anvil, "TakeNearDust", new[] { typeof(Player), typeof(string), typeof(int) });
        var viewing = AccessTools.Method(anvil, "Viewing", new[] { typeof(Container) });

        _runeIsRecovery = AccessTools.Method(runeChest, "IsRecovery", new[] { typeof(Container) });
        _runeCurrency = AccessTools.Method(runeChest, "Currency", new[] { typeof(ItemDrop.ItemData) });
        // StackFrom is looked up by name alone; AfterStore later invokes it with a container, a
        // list of items and true.
        _runeStackFrom = AccessTools.Method(runeChest, "StackFrom");
        _runeSpend = AccessTools.Method(runeChest, "Spend", new[] { typeof(Container), typeof(string), typeof(int) });
        var open = AccessTools.Method(runeChest, "Open", new[] { typeof(Container) });
        _runeRead = AccessTools.Method(_runeStore, "Read");
        _balanceCount = balanceType == null ? null : AccessTools.Field(balanceType, "Count");
        _balanceSample = balanceType == null ? null : AccessTools.Field(balanceType, "Sample");

        _billBefore = billType == null ? null : AccessTools.Field(billType, "Before");

        _chestsAll = AccessTools.Field(chestsType, "All");
        _range = AccessTools.Field(logisticsType, "Range");
        _pullStoreOn = AccessTools.PropertyGetter(logisticsType, "PullStoreOn");
        _movable = AccessTools.Method(invActions, "Movable", new[] { typeof(Player), typeof(ItemDrop.ItemData) });

        var nearby = AccessTools.Method(chestsType, "Nearby");
        var take = AccessTools.Method(chestsType, "Take");
        var countNearby = AccessTools.Method(logisticsType, "CountNearby", new[] { typeof(string), typeof(Vector3) });
        var store = AccessTools.Method(invActions, "Store", Type.EmptyTypes);
        var postfix = AccessTools.Method(consumeType, "Postfix");
        var finalizer = conveniences == null ? null : AccessTools.Method(conveniences, "Finalizer");

        // All checks run before the first Harmony.Patch, so either all eight patches are installed
        // or none are.
        var missing = new List<string>();
        if (nearby == null) missing.Add("Chests.Nearby");
        if (take == null) missing.Add("Chests.Take");
        if (countNearby == null) missing.Add("Logistics.CountNearby");
        if (store == null) missing.Add("InvActions.Store");
        if (postfix == null) missing.Add("Logistics+Consume.Postfix");
        if (_chestsAll == null || _range == null || _movable == null || _pullStoreOn == null) missing.Add("Chests.All / Logistics.Range / PullStoreOn / InvActions.Movable");
        if (viewing == null || open == null || _anvilDeposit == null || _anvilCanWrite == null || _anvilStoreCount == null || _stockable == null)
            missing.Add("Anvil.Viewing / Deposit / CanWrite / Store.Count / Defs.Stockable");
        if (_runeRead == null || _runeSpend == null || _runeStackFrom == null || _runeCurrency == null || _balanceCount == null || _balanceSample == null)
            missing.Add("RuneChest.Store.Read / Spend / StackFrom / Currency / Balance");
        if (_atTable == null || _isDust == null || _nearDust == null || _takeNearDust == null)
            missing.Add("Anvil.AtTable / IsDust / NearDust / TakeNearDust");
        if (finalizer == null || _billBefore == null)
            missing.Add("Conveniences+Player_ConsumeResources_Chests.Finalizer / Bill.Before");

        if (missing.Count > 0) {
            log.LogWarning("Not found: " + string.Join(", ", missing.ToArray()) +
                ". Runeheim QOL or Path of Valheiman may have changed; Runeheim QOL keeps seeing only plain chest grids.");
            return;
        }

        // The Viewing and Open results are overridden only for the container held in _forcedAnvil
        // or _forcedRune.
        harmony.Patch(viewing, postfix: new HarmonyMethod(typeof(RuneheimStorage), "ForceViewing"));
        harmony.Patch(open, postfix: new HarmonyMethod(typeof(RuneheimStorage), "ForceOpen"));
        harmony.Patch(nearby, postfix: new HarmonyMethod(typeof(RuneheimStorage), "NoAnvils"));
        harmony.Patch(countNearby, postfix: new HarmonyMethod(typeof(RuneheimStorage), "AddCount"));
        harmony.Patch(take, postfix: new HarmonyMethod(typeof(RuneheimStorage), "AfterTake"));
        // The consume postfix is bracketed: the prefix sets _inConsume and clears Taken, and the
        // finalizer clears the flag even when the postfix throws.
        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(RuneheimStorage), "EnterConsume"),
            finalizer: new HarmonyMethod(typeof(RuneheimStorage), "LeaveConsume"));
        // FixBill runs as a prefix, so it adjusts the bill before the other plugin's finalizer
        // works with it.
        harmony.Patch(finalizer, prefix: new HarmonyMethod(typeof(RuneheimStorage), "FixBill"));
        harmony.Patch(store, postfix: new HarmonyMethod(typeof(RuneheimStorage), "AfterStore"));

        log.LogInfo("Runeheim QOL works with Runic Anvils and Runic Chests (" +
            "[Runeheim QOL] Runic Anvils and Runic Chests = " + _enabled.Value + ").");
    }

    private static bool On() { return _enabled != null && _enabled.Value; }

    // ---------- Path of Valheiman's own types ----------

    private static bool IsAnvil(Container c)
    {
        // A Runic Anvil is any container that carries the anvil Store component.
        return c != null && c.GetComponent(_anvilStore) != null;
    }

    private static bool IsRune(Container c)
    {
        return c != null && c.GetComponent(_runeStore) != null;
    }

    /// <summary>
    /// Invokes a static reflected method that returns bool; a null method or any exception,
    /// including a failed cast, gives false, so an unresolved optional member such as _anvilIsCache
    /// reads as no.
    /// </summary>
    private static bool Call(MethodInfo method, params object[] args)
    {
        try { return method != null && (bool)method.Invoke(null, args); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Does the same for integer results, giving 0 when the method is null or throws.
    /// </summary>
    private static int CallInt(MethodInfo method, params object[] args)
    {
        try { return method == null ? 0 : Convert.ToInt32(method.Invoke(null, args)); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Reads the logistics range from the boxed value of its config entry, falling back to 20 when
    /// the field holds no entry or the conversion fails.
    /// </summary>
    private static float Range()
    {
        try {
            var entry = _range.GetValue(null) as ConfigEntryBase;
            return entry == null ? 20f : Convert.ToSingle(entry.BoxedValue);
        } catch (Exception) { return 20f; }
    }

    // The game's own access check of a container for a player; allowed when the game has none
    private static bool Access(Container c, long pid)
    {
        if (CheckAccess == null)
            return true;

        // A check that throws denies access.
        try { return (bool)CheckAccess.Invoke(c, new object[] { pid }); }
        catch (Exception) { return false; }
    }

    // Whether someone else has the container open (or it has no valid view)
    private static bool OpenToOthers(Container c)
    {
        // A missing or invalid view counts as open to others, so Totals skips such chests.
        var view = ContainerView.GetValue(c) as ZNetView;
        if (view == null || !view.IsValid())
            return true;

        // A container counts as open to another player only when it is owned elsewhere and its ZDO
        // marks it in use.
        return !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    // A container the player may use now: valid, open to him, not warded against him, and owned here -
    // claimed when no one else has it open
    private static bool Reachable(Container c, Player p)
    {
        var view = ContainerView.GetValue(c) as ZNetView;
        if (view == null || !view.IsValid()
            || !Access(c, p.GetPlayerID())
            || !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            return false;

        // Ownership is claimed only when no other client has the container marked in use; the
        // result is IsOwner after that claim.
        if (!view.IsOwner()) {
            if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                return false;
            view.ClaimOwnership();
        }
        return view.IsOwner();
    }

    // ---------- keeping a viewed anvil on the inventory list ----------

    private static void ForceViewing(Container c, ref bool __result)
    {
        // Only turns false into true, and only for the one anvil that IntoAnvils has set around
        // its Deposit calls.
        if (!__result && c != null && c == _forcedAnvil)
            __result = true;
    }

    // lets the chest whose runes are being spent be opened by its owner
    private static void ForceOpen(Container c, ref bool __result)
    {
        // Besides matching _forcedRune, the container's own IsOwner() must be true for the
        // override to apply.
        if (!__result && c != null && c == _forcedRune && c.IsOwner())
            __result = true;
    }

    // Runic Anvils are left out of Runeheim QOL's own Nearby list
    private static void NoAnvils(List<Container> __result)
    {
        if (!On() || __result == null)
            return;

        // Walks backwards, so RemoveAt does not skip the element after each removed one.
        for (int i = __result.Count - 1; i >= 0; i--) {
            if (IsAnvil(__result[i]))
                __result.RemoveAt(i);
        }
    }

    // The Runic Chests, or the Runic Anvils, with a valid view within range of a point, nearest first
    private static List<Container> InRange(Vector3 at, float range, bool anvils)
    {
        var near = new List<Container>();
        // Works from RuneHeimQOL's list of all known containers; when that list cannot be read,
        // the result is empty.
        var all = _chestsAll.GetValue(null) as IList;
        if (all == null)
            return near;

        // Compares squared distances to avoid a square root; for example, a range of 20 compares
        // against 400.
        float range2 = range * range;
        foreach (var o in all) {
            var c = o as Container;
            if (c == null || (anvils ? !IsAnvil(c) : !IsRune(c)))
                continue;

            var view = ContainerView.GetValue(c) as ZNetView;
            if (view != null && view.IsValid() && (c.transform.position - at).sqrMagnitude <= range2)
                near.Add(c);
        }

        // Sorts nearest first; List.Sort is not stable, so containers at equal distance have no
        // fixed order.
        near.Sort((a, b) => {
            float left = (a.transform.position - at).sqrMagnitude;
            return left.CompareTo((b.transform.position - at).sqrMagnitude);
        });
        return near;
    }

    // ---------- the item of an Item name ----------

    private static string PrefabOf(string name)
    {
        // Maps a shared item name to the name of the ObjectDB prefab that carries it, returning
        // null with no ObjectDB or an empty name.
        var db = ObjectDB.instance;
        if (db == null || string.IsNullOrEmpty(name))
            return null;

        // rebuilt whenever the number of items in ObjectDB changes
        if (db.m_items.Count != _prefabCount) {
            Prefabs.Clear();
            _prefabCount = db.m_items.Count;
            foreach (var go in db.m_items) {
                var drop = go == null ? null : go.GetComponent<ItemDrop>();
                // When two prefabs share a name, the first in ObjectDB order wins.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    && !Prefabs.ContainsKey(drop.m_itemData.m_shared.m_name))
                    Prefabs[drop.m_itemData.m_shared.m_name] = go.name;
            }
        }

        string id;
        // Unknown names give null, which makes DustId report no dust.
        return Prefabs.TryGetValue(name, out id) ? id : null;
    }

    /// <summary>
    /// Parses a boxed count through its string form; a value that does not parse, such as one
    /// beyond long range, counts as a quarter of long.MaxValue, so up to four of them can be summed
    /// without overflow.
    /// </summary>
    private static long Big(object value)
    {
        if (value == null)
            return 0L;

        long n;
        return long.TryParse(value.ToString(), out n) ? n : long.MaxValue / 4;
    }

    // What a Runic Chest's store holds
    private static IDictionary Book(Container chest)
    {
        // Returns the rune store's book as an IDictionary, or null when the component is missing,
        // the result is another type, or Read throws.
        try {
            var store = chest.GetComponent(_runeStore);
            return store == null ? null : _runeRead.Invoke(store, null) as IDictionary;
        } catch (Exception) { return null; }
    }

    /// <summary>
    /// Sums the counts of every balance in the book whose sample has this shared name, whatever its
    /// key.
    /// </summary>
    private static long BookCount(Container chest, string name)
    {
        var book = Book(chest);
        if (book == null)
            return 0L;

        long total = 0L;
        foreach (DictionaryEntry entry in book) {
            var sample = _balanceSample.GetValue(entry.Value) as ItemDrop.ItemData;
            if (sample != null && sample.m_shared != null && sample.m_shared.m_name == name)
                total += Big(_balanceCount.GetValue(entry.Value));
        }
        return total;
    }

    // How much of one item, by prefab, a Runic Anvil's store holds
    private static long AnvilStock(Container anvil, string id)
    {
        try {
            var store = anvil.GetComponent(_anvilStore);
            // The anvil store is queried by prefab name; any failure counts as 0.
            return store == null ? 0L : Convert.ToInt64(_anvilStoreCount.Invoke(store, new object[] { id }));
        } catch (Exception) { return 0L; }
    }

    // ---------- the sums the chest lists are built from ----------

    // The runes in the Runic Chests in range that the player may use, kept for the frame, the point and the range
    private static void Totals(Player p, Vector3 at, float range)
    {
        // Reuses the sums when called again in the same frame at a point within 0.1 units and with
        // the same range, so repeated counts for different items share one scan.
        if (_totalsFrame == Time.frameCount && (_totalsAt - at).sqrMagnitude < 0.01f
            && Mathf.Approximately(_totalsRange, range))
            return;

        _totalsFrame = Time.frameCount;
        _totalsAt = at;
        _totalsRange = range;
        RuneTotals.Clear();
        RuneNear.Clear();

        foreach (var c in InRange(at, range, false)) {
            // Skips chests open to another player, recovery chests, and chests the player lacks
            // access to or that sit under a ward.
            if (OpenToOthers(c) || Call(_runeIsRecovery, c) || !Access(c, p.GetPlayerID())
                || !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                continue;

            var book = Book(c);
            if (book == null)
                continue;

            // Only chests with a readable book join RuneNear, which keeps InRange's nearest-first
            // order.
            RuneNear.Add(c);
            foreach (DictionaryEntry entry in book) {
                var sample = _balanceSample.GetValue(entry.Value) as ItemDrop.ItemData;
                if (sample == null || sample.m_shared == null)
                    continue;

                long have;
                RuneTotals.TryGetValue(sample.m_shared.m_name, out have);
                // Adds to the running sum per name; an absent key starts from 0.
                RuneTotals[sample.m_shared.m_name] = have + Big(_balanceCount.GetValue(entry.Value));
            }
        }
    }

    // The dust an item is, while the standing player is at a Rune Carver
    private static string DustId(Player p, string name)
    {
        // Returns the prefab name only when the player is at the table and that prefab is dust;
        // otherwise it returns null.
        if (!Call(_atTable, p))
            return null;

        var id = PrefabOf(name);
        return id == null || !Call(_isDust, id) ? null : id;
    }

    // ---------- counting the items inside the chest list's range ----------

    private static void AddCount(string __0, Vector3 __1, ref int __result)
    {
        // __0 is the item name and __1 the point being counted from; nearby dust is measured
        // around the player, while runes are measured around __1 with the logistics range.
        var p = Player.m_localPlayer;
        if (!On() || p == null || string.IsNullOrEmpty(__0))
            return;

        try {
            long extra = 0L;
            var dust = DustId(p, __0);
            // For example, a base count of 5 with 3 dust and 10 runes gives 18.
            if (dust != null)
                extra += CallInt(_nearDust, p, dust);

            Totals(p, __1, Range());
            long more;
            if (RuneTotals.TryGetValue(__0, out more))
                extra += more;

            // The sum is done in long and capped at int.MaxValue, so a large rune balance cannot
            // wrap the int result.
            if (extra > 0L)
                __result = (int)Math.Min(int.MaxValue, __result + extra);
        } catch (Exception e) { Fail("counting", e); }
    }

    // ---------- taking items for the chest list used to crafting and building ----------

    private static void EnterConsume()
    {
        // Taken starts empty for each consume run, so FixBill sees only what this run took.
        _inConsume = true;
        Taken.Clear();
    }

    private static void LeaveConsume()
    {
        _inConsume = false;
    }

    private static void AfterTake(string name, int amount, Vector3 pos, float range, ref int __result)
    {
        // Runs only inside the consume postfix, so takes made elsewhere leave Taken alone.
        if (!_inConsume || string.IsNullOrEmpty(name))
            return;

        try {
            var p = Player.m_localPlayer;
            // Covers only a shortfall. For example, if 10 are asked and the plain chests gave 4,
            // then 6 are owed; 2 dust taken leaves 4, and 3 runes leave 1, so gave is 5 and the
            // result becomes 9.
            if (On() && p != null && __result < amount) {
                int left = amount - __result;
                int owed = left;

                var dust = DustId(p, name);
                if (dust != null)
                    owed -= CallInt(_takeNearDust, p, dust, owed);

                if (owed > 0)
                    owed = FromRuneChests(p, name, owed, pos, range);

                int gave = left - owed;
                if (gave > 0) {
                    __result += gave;
                    // The books have changed, so the next count rebuilds Totals.
                    _totalsFrame = -1;
                    if (!_toldTake) {
                        _toldTake = true;
                        _log.LogInfo("Runeheim QOL took " + gave + " " + name + " from Runic Anvils / Runic Chests for crafting or building.");
                    }
                }
            }

            // Taken records the whole result, plain-chest items included, summed per name across
            // calls.
            if (__result > 0) {
                int have;
                Taken.TryGetValue(name, out have);
                Taken[name] = have + __result;
            }
        } catch (Exception e) { Fail("taking", e); }
    }

    // Spends runes of one item from the reachable Runic Chests in range, nearest first, one balance per
    // chest; returns what is still owed
    private static int FromRuneChests(Player p, string name, int left, Vector3 at, float range)
    {
        // Forces a fresh scan, since earlier takes in the same frame may have changed the books.
        _totalsFrame = -1;
        Totals(p, at, range);
        foreach (var chest in new List<Container>(RuneNear)) {
            if (left <= 0)
                break;
            // Reachable may claim ownership, which it does only for chests not in use elsewhere.
            if (!Reachable(chest, p))
                continue;

            var book = Book(chest);
            if (book == null)
                continue;

            foreach (DictionaryEntry entry in book) {
                var sample = _balanceSample.GetValue(entry.Value) as ItemDrop.ItemData;
                if (sample == null || sample.m_shared == null || sample.m_shared.m_name != name)
                    continue;

                // Capped by both what is owed and what the balance holds; for example, owing 7
                // against a balance of 3 spends 3.
                int amount = (int)Math.Min(left, Big(_balanceCount.GetValue(entry.Value)));
                if (amount <= 0)
                    continue;

                // _forcedRune is set only around Spend, so the patched Open passes for this chest,
                // and it is cleared in the finally.
                _forcedRune = chest;
                try {
                    // The balance key is passed as a string, and left shrinks only when Spend
                    // reports success.
                    if (Call(_runeSpend, chest, entry.Key as string, amount))
                        left -= amount;
                } finally { _forcedRune = null; }
                // Only the first matching balance in each chest is tried, whatever Spend returned.
                break;
            }
        }
        return left;
    }

    // What Runeheim QOL's crafting took is added to the bill's "Before", so Path of Valheiman's crafting
    // from chests does not take it a second time.
    private static void FixBill(object __1)
    {
        // Even when disabled or failing, the finally clears Taken, so nothing carries into the
        // next bill.
        if (Taken.Count == 0)
            return;

        try {
            // __1 is the bill object passed to the other plugin's finalizer.
            if (!On() || __1 == null)
                return;

            var before = _billBefore.GetValue(__1) as Dictionary<string, int>;
            if (before == null)
                return;

            int had;
            foreach (var pair in Taken) {
                // Only items already on the bill are raised; names it does not list are skipped.
                if (!before.TryGetValue(pair.Key, out had))
                    continue;

                // For example, a Before of 12 with 5 taken becomes 17.
                before[pair.Key] = had + pair.Value;
                if (!_toldBill) {
                    _toldBill = true;
                    _log.LogInfo("Path of Valheiman's crafting from chests left out " + pair.Value + " " + pair.Key + " that Runeheim QOL had already taken.");
                }
            }
        } catch (Exception e) { Fail("matching Path of Valheiman's chest crafting", e); }
        finally { Taken.Clear(); }
    }

    // ---------- putting backpack items away after a Store ----------

    // After Runeheim QOL's Store, the movable stackable items left in the backpack go into the Runic Chests
    // in range, then the Runic Anvils in range, that already hold their kind
    private static void AfterStore()
    {
        var p = Player.m_localPlayer;
        // Does nothing unless RuneheimQOL's own PullStoreOn getter returns true.
        if (!On() || p == null || !Call(_pullStoreOn))
            return;

        try {
            var bag = p.GetInventory();
            var items = new List<ItemDrop.ItemData>();
            foreach (var item in bag.GetAllItems()) {
                // Candidates are stackable, non-quest items that have a drop prefab and pass
                // RuneheimQOL's own movable check.
                if (item == null || item.m_dropPrefab == null || item.m_shared == null
                    || item.m_shared.m_maxStackSize <= 1 || item.m_shared.m_questItem)
                    continue;

                if (Call(_movable, p, item))
                    items.Add(item);
            }
            if (items.Count == 0)
                return;

            var at = p.transform.position;
            float range = Range();
            // Chests go first, then anvils; each removes what it stored from items, so no item is
            // stored twice.
            int stored = IntoRuneChests(p, bag, items, InRange(at, range, false));
            stored += IntoAnvils(p, bag, items, InRange(at, range, true));

            if (stored > 0) {
                _totalsFrame = -1;
                // The count is of stacks moved, not of units.
                p.Message(MessageHud.MessageType.TopLeft,
                    "Stored " + stored + " in Runic Chests and Runic Anvils", 0, null, false);
                if (!_toldStore) {
                    _toldStore = true;
                    _log.LogInfo("Runeheim QOL Store put " + stored + " stacks into Runic Chests / Runic Anvils.");
                }
            }
        } catch (Exception e) { Fail("storing", e); }
    }

    private static int IntoRuneChests(Player p, Inventory bag, List<ItemDrop.ItemData> items, List<Container> chests)
    {
        int did = 0;
        foreach (var c in chests) {
            // Recovery chests never receive items, and the loop only idles once items is empty.
            if (items.Count == 0 || Call(_runeIsRecovery, c))
                continue;

            var batch = new List<ItemDrop.ItemData>();
            foreach (var item in items) {
                // Skips items no longer in the backpack.
                if (!bag.ContainsItem(item))
                    continue;
                // An item goes into the batch only if the chest treats it as currency and already
                // holds at least one item of that name.
                if (Call(_runeCurrency, item) && BookCount(c, item.m_shared.m_name) > 0L)
                    batch.Add(item);
            }
            // Reachability is checked last because it may claim ownership.
            if (batch.Count == 0 || !Reachable(c, p))
                continue;

            // StackFrom gets the whole batch; if it fails, the error is logged, and the loop below
            // still counts whatever did leave the backpack.
            try { _runeStackFrom.Invoke(null, new object[] { c, batch, true }); }
            catch (Exception e) { _log.LogWarning("Store into a Runic Chest failed: " + (e.InnerException ?? e).Message); }
            foreach (var item in batch) {
                // what left the backpack was stored
                if (!bag.ContainsItem(item)) {
                    items.Remove(item);
                    did++;
                }
            }
        }
        return did;
    }

    private static int IntoAnvils(Player p, Inventory bag, List<ItemDrop.ItemData> items, List<Container> anvils)
    {
        int did = 0;
        foreach (var anvil in anvils) {
            // Skips cache anvils and anvils the player may not write to.
            if (items.Count == 0 || Call(_anvilIsCache, anvil) || !Call(_anvilCanWrite, anvil, p))
                continue;

            var batch = new List<ItemDrop.ItemData>();
            string id;
            foreach (var item in items) {
                // Anvils key their stock by prefab name, while Runic Chests match by shared name.
                id = item.m_dropPrefab.name;
                if (!bag.ContainsItem(item))
                    continue;

                // only a stockable item of a kind the anvil already holds
                if (Call(_stockable, id) && AnvilStock(anvil, id) > 0L)
                    batch.Add(item);
            }
            if (batch.Count == 0 || !Reachable(anvil, p))
                continue;

            // _forcedAnvil is set for the deposits, so Viewing reports this anvil open, and it is
            // cleared in the finally.
            _forcedAnvil = anvil;
            try {
                foreach (var item in batch) {
                    // Deposits the whole stack, and counts it only when Deposit returns true.
                    if (bag.ContainsItem(item) && Call(_anvilDeposit, anvil, bag, item, item.m_stack)) {
                        items.Remove(item);
                        did++;
                    }
                }
            } finally { _forcedAnvil = null; }
        }
        return did;
    }

    private static void Fail(string what, Exception ex)
    {
        // Only the first failure is logged; _failed is never reset, so later failures are silent.
        if (_failed)
            return;

        _failed = true;
        _log.LogError("Runeheim QOL with Runic Anvils / Runic Chests failed while " + what + ": " + (ex.InnerException ?? ex));
    }
}
