/*
 * Lets Quick Stack Store's quick stack move the items a Runic Anvil stocks into anvils, through
 * the anvil's own Deposit method. Apply binds and patches only when that plugin is loaded. For the
 * open container, IntoOpenAnvil takes over the module's single-container routine when that
 * container is an anvil. For a round over nearby containers, IntoNearAnvils pulls every anvil out
 * of the list, fills those the player may write to, and passes its count through Harmony's __state
 * to AddNearCount. Fill sets the shared _forced field while it runs, and the ForceViewing postfix
 * reads it so Deposit treats that anvil as viewed.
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
    // Quick stack also puts the items a Runic Anvil stocks into the open anvil, or into the
    // anvils in Quick Stack Store's range.
    internal static class AnvilQuickStack
    {
        /// <summary>
        /// Apply looks for this id among BepInEx's loaded plugins.
        /// </summary>
        internal const string QuickStackGuid = "goldenrevolver.quick_stack_store";

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Static methods of Anvil and Defs, and Store's Count, found by name in Apply and called
        /// through reflection.
        /// </summary>
        private static MethodInfo _is;
        private static MethodInfo _isCache;
        private static MethodInfo _canWrite;
        private static MethodInfo _deposit;
        private static MethodInfo _do;
        private static MethodInfo _stockable;
        private static MethodInfo _count;
        /// <summary>
        /// Component type whose Count says how many of an item an anvil already holds.
        /// </summary>
        private static Type _store;
        /// <summary>
        /// The anvil being filled; set only inside Fill and cleared in its finally block.
        /// </summary>
        private static Container _forced;

        /// <summary>
        /// Private fields read by reflection: the container open in the inventory screen, and a
        /// container's network view.
        /// </summary>
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ContainerView = AccessTools.Field(typeof(Container), "m_nview");

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Without Quick Stack Store, no setting is bound and nothing is patched.
            if (!Chainloader.PluginInfos.ContainsKey(QuickStackGuid))
            {
                return;
            }
            _enabled = config.Bind("Quick Stack Store", "Quick stack into Runic Anvils", true,
                "Quick stack also puts Glyph Alloys, Azurite Dust and the other items a Path of"
                + " Valheiman Runic Anvil stocks into the open anvil, or into anvils in Quick Stack"
                + " Store's range. An anvil that already holds the item comes first. An anvil"
                + " another player stands at is left alone. Applies at once.");
            Type anvil = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil");
            Type defs = AccessTools.TypeByName("PassiveTree.RunicCraft.Defs");
            Type module = AccessTools.TypeByName("QuickStackStore.QuickStackModule");
            _store = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil+Store");
            _is = anvil == null ? null : AccessTools.Method(anvil, "Is", new[] { typeof(Container) });
            _isCache = anvil == null ? null : AccessTools.Method(anvil, "IsCache", new[] { typeof(Container) });
            _canWrite = anvil == null ? null : AccessTools.Method(anvil, "CanWrite", new[] { typeof(Container), typeof(Player) });
            _deposit = anvil == null ? null : AccessTools.Method(anvil, "Deposit", new[] { typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
            _do = anvil == null ? null : AccessTools.Method(anvil, "Do", new[] { typeof(Container), typeof(Action) });
            MethodInfo viewing = anvil == null ? null : AccessTools.Method(anvil, "Viewing", new[] { typeof(Container) });
            _stockable = defs == null ? null : AccessTools.Method(defs, "Stockable", new[] { typeof(string) });
            _count = _store == null ? null : AccessTools.Method(_store, "Count", new[] { typeof(string) });
            MethodInfo into = module == null ? null : AccessTools.Method(module, "QuickStackIntoThisContainer");
            MethodInfo multiple = module == null ? null : AccessTools.Method(module, "QuickStackIntoMultipleContainers");
            // _count is not required: without it, Stock reads 0 and the near round sends
            // everything to the nearest anvil.
            if (_is == null || _isCache == null || _canWrite == null || _deposit == null || _do == null
                || viewing == null || _stockable == null || _store == null || into == null || multiple == null)
            {
                log.LogError("Path of Valheiman's Runic Anvil or Quick Stack Store's quick stack was not found."
                    + " Quick stack leaves the anvils alone.");
                return;
            }
            harmony.Patch(viewing,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AnvilQuickStack), "ForceViewing")));
            harmony.Patch(into,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AnvilQuickStack), "IntoOpenAnvil")));
            harmony.Patch(multiple,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AnvilQuickStack), "IntoNearAnvils")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AnvilQuickStack), "AddNearCount")));
            log.LogInfo("Quick Stack Store puts Runic Anvil items into anvils"
                + " ([Quick Stack Store] Quick stack into Runic Anvils).");
        }

        /// <summary>
        /// Calls a static method and reads a bool. Any exception, including a result that is not a
        /// bool, gives false, so a failing check reads as no.
        /// </summary>
        private static bool Call(MethodInfo method, params object[] args)
        {
            try
            {
                return (bool)method.Invoke(null, args);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsAnvil(Container container)
        {
            // A container is an anvil here only when Is says so and IsCache does not.
            return container != null && Call(_is, container) && !Call(_isCache, container);
        }

        private static bool Stockable(ItemDrop.ItemData item)
        {
            // An item needs a drop prefab, because the prefab's name is the id Defs checks;
            // equipped items are never moved.
            return item != null && item.m_dropPrefab != null && !item.m_equipped && Call(_stockable, item.m_dropPrefab.name);
        }

        /// <summary>
        /// Returns the anvil's count of the item id, or 0 when the anvil has no Store component,
        /// Count is missing, or the call throws.
        /// </summary>
        private static long Stock(Container container, string id)
        {
            try
            {
                Component store = container.GetComponent(_store);
                return store == null || _count == null ? 0 : Convert.ToInt64(_count.Invoke(store, new object[] { id }));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // The anvil being filled counts as viewed, so Deposit lets the items in.
        private static void ForceViewing(Container c, ref bool __result)
        {
            // Only a false answer for the anvil in _forced is changed; every other container keeps
            // the result Viewing gave.
            if (!__result && c != null && c == _forced)
            {
                __result = true;
            }
        }

        /// <summary>
        /// Deposits the whole stack of each wanted stockable item from bag into anvil and returns
        /// how many stacks went in; a null wanted accepts any stockable item.
        /// </summary>
        private static int Fill(Container anvil, Inventory bag, List<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, bool> wanted)
        {
            int put = 0;
            _forced = anvil;
            try
            {
                // Runs backwards so that removing a deposited item keeps the remaining indexes
                // valid; the removal also keeps later fills and the module from handling that item
                // again.
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    ItemDrop.ItemData item = items[i];
                    // An item no longer in the bag was moved by an earlier fill and is skipped.
                    if (!Stockable(item) || !bag.ContainsItem(item) || wanted != null && !wanted(item))
                    {
                        continue;
                    }
                    if (Call(_deposit, anvil, bag, item, item.m_stack))
                    {
                        items.RemoveAt(i);
                        put++;
                    }
                }
            }
            finally
            {
                // Cleared even when a step throws, so later Viewing calls are not forced.
                _forced = null;
            }
            return put;
        }

        /// <summary>
        /// __args[1] is the item list, [2] the player's inventory, and [3] the inventory being
        /// stacked into. Returning true lets the module's own routine run; returning false replaces
        /// it.
        /// </summary>
        private static bool IntoOpenAnvil(object[] __args, ref int __result)
        {
            if (!_enabled.Value || InventoryGui.instance == null || Player.m_localPlayer == null)
            {
                return true;
            }
            Container anvil = CurrentContainer.GetValue(InventoryGui.instance) as Container;
            Inventory bag = __args[3] as Inventory;
            // Takes over only when the open container is an anvil and the target inventory is that
            // anvil's own.
            if (!IsAnvil(anvil) || bag == null || anvil.GetInventory() != bag)
            {
                return true;
            }
            List<ItemDrop.ItemData> items = __args[1] as List<ItemDrop.ItemData>;
            Inventory player = __args[2] as Inventory;
            // From here on, the module's routine is skipped, so items the anvil does not stock
            // stay with the player.
            __result = 0;
            if (items == null || player == null)
            {
                return false;
            }
            // A copy of the stockable items for the delayed path, so that path does not read the
            // module's list.
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in items)
            {
                if (Stockable(item))
                {
                    held.Add(item);
                }
            }
            if (held.Count == 0)
            {
                return false;
            }
            // The owner deposits at once and reports the count. Otherwise the fill goes to
            // Anvil.Do as a callback and the result stays 0, because no count is known yet.
            if (anvil.IsOwner())
            {
                __result = Fill(anvil, player, items, null);
                return false;
            }
            Call(_do, anvil, new Action(() => Fill(anvil, player, held, null)));
            return false;
        }

        private static void IntoNearAnvils(object[] __args, out int __state)
        {
            // __state reaches AddNearCount even when this method returns early, so it starts at 0.
            __state = 0;
            List<ItemDrop.ItemData> items = __args[1] as List<ItemDrop.ItemData>;
            Player player = __args[2] as Player;
            List<Container> near = __args[3] as List<Container>;
            if (!_enabled.Value || items == null || player == null || player != Player.m_localPlayer || near == null)
            {
                return;
            }
            // The anvils are taken out of the round; those the player may write to are filled
            // here, nearest first.
            List<Container> anvils = new List<Container>();
            // Walks backwards so RemoveAt keeps the loop's indexes valid. An anvil the player may
            // not write to is still removed, so the module never stacks into any anvil.
            for (int i = near.Count - 1; i >= 0; i--)
            {
                if (IsAnvil(near[i]))
                {
                    if (Call(_canWrite, near[i], player))
                    {
                        anvils.Add(near[i]);
                    }
                    near.RemoveAt(i);
                }
            }
            bool wanted = false;
            foreach (ItemDrop.ItemData item in items)
            {
                if (Stockable(item))
                {
                    wanted = true;
                    break;
                }
            }
            // Nothing more happens when no item is stockable or no anvil is writable; the anvils
            // stay out of the list either way.
            if (!wanted || anvils.Count == 0)
            {
                return;
            }
            Vector3 here = player.transform.position;
            // Nearest first: with anvils at 2 m and 5 m, the one at 2 m is filled first in each
            // pass and takes everything left at the end.
            anvils.Sort((a, b) => Vector3.Distance(here, a.transform.position).CompareTo(Vector3.Distance(here, b.transform.position)));
            Inventory bag = player.GetInventory();
            // Ownership is claimed first; only the anvils owned afterwards are filled.
            List<Container> opened = new List<Container>();
            foreach (Container anvil in anvils)
            {
                ZNetView view = ContainerView.GetValue(anvil) as ZNetView;
                // Ownership is claimed only through a valid view.
                if (!anvil.IsOwner() && view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                }
                if (anvil.IsOwner())
                {
                    opened.Add(anvil);
                }
            }
            // Every opened anvil takes what it already holds.
            foreach (Container anvil in opened)
            {
                // Example: if the anvil at 5 m already holds an item and the one at 2 m does not,
                // that item goes to the 5 m anvil here; when both hold it, the nearer one takes
                // it.
                __state += Fill(anvil, bag, items, item => Stock(anvil, item.m_dropPrefab.name) > 0);
            }
            // The first opened anvil takes what is left.
            if (opened.Count > 0)
            {
                // Items deposited so far were removed from items, so only what no anvil holds
                // reaches this pass.
                __state += Fill(opened[0], bag, items, null);
            }
        }

        private static void AddNearCount(int __state, ref int __result)
        {
            // Adds the stacks the prefix moved to the module's own count for the remaining
            // containers.
            __result = __result + __state;
        }
    }
}
