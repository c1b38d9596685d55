// Stand-in for Path of Valheiman's Runic Anvil: its stock (Anvil+Store), deposits, dust for the Rune Carver and forge flash.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public static class Anvil
    {
        // How far from the player an anvil's dust still counts at the Rune Carver.
        public static float DustRange = 20f;

        private static readonly FieldInfo View = AccessTools.Field(typeof(Container), "m_nview");

        // The anvil's stock by prefab, next to its Container.
        public class Store : MonoBehaviour
        {
            public static readonly List<Store> All = new List<Store>();

            // A cache anvil holds but is never filled.
            public bool Cache;
            // The player id of whoever stands at the anvil; 0 for no one.
            public long User;

            private readonly Dictionary<string, int> _stock = new Dictionary<string, int>();
            private readonly List<Action> _pending = new List<Action>();

            private void Awake()
            {
                All.Add(this);
            }

            public int Count(string prefab)
            {
                int n;
                return prefab != null && _stock.TryGetValue(prefab, out n) ? n : 0;
            }

            public void Add(string prefab, int amount)
            {
                if (prefab == null || amount <= 0) return;
                _stock[prefab] = Count(prefab) + amount;
            }

            // Takes up to amount; returns what was taken.
            public int Take(string prefab, int amount)
            {
                int took = Math.Min(Count(prefab), Math.Max(0, amount));
                if (took <= 0) return 0;
                if (took == _stock[prefab]) _stock.Remove(prefab);
                else _stock[prefab] -= took;
                return took;
            }

            public int Kinds
            {
                get { return _stock.Count; }
            }

            internal void Queue(Action action)
            {
                _pending.Add(action);
            }

            // Work queued by Do runs once this client owns the anvil.
            private void Update()
            {
                if (_pending.Count == 0) return;
                var c = GetComponent<Container>();
                if (c == null || !c.IsOwner()) return;
                var run = new List<Action>(_pending);
                _pending.Clear();
                foreach (var action in run) action();
            }
        }

        public static Store Of(Container c)
        {
            return c == null ? null : c.GetComponent<Store>();
        }

        public static bool Is(Container c)
        {
            return Of(c) != null;
        }

        public static bool IsCache(Container c)
        {
            var store = Of(c);
            return store != null && store.Cache;
        }

        // No one else stands at it.
        public static bool CanWrite(Container c, Player player)
        {
            var store = Of(c);
            return store != null && player != null && (store.User == 0 || store.User == player.GetPlayerID());
        }

        // The anvil is the one the local player has open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Viewing(Container c)
        {
            return Is(c) && OpenContainer.Is(c);
        }

        // Moves amount of the item (at most its stack) from the inventory into the anvil's stock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Deposit(Container c, Inventory from, ItemDrop.ItemData item, int amount)
        {
            var store = Of(c);
            if (store == null || from == null || item == null || item.m_dropPrefab == null || amount <= 0) return false;
            if (!Viewing(c) || !Defs.Stockable(item.m_dropPrefab.name) || !from.ContainsItem(item)) return false;
            int n = Math.Min(amount, item.m_stack);
            store.Add(item.m_dropPrefab.name, n);
            item.m_stack -= n;
            if (item.m_stack <= 0) from.RemoveItem(item);
            var look = c.GetComponent<AnvilLook>();
            if (look != null) look.shown = store.Kinds;
            Make(c, 1f);
            return true;
        }

        public static bool IsDust(string prefab)
        {
            return prefab != null && Defs.Dust.Contains(prefab);
        }

        // The player works at the Rune Carver.
        public static bool AtTable(Player player)
        {
            return player != null && RuneCarverTable.Is(player.GetCurrentCraftingStation());
        }

        public static int NearDust(Player player, string prefab)
        {
            int n = 0;
            foreach (var store in Near(player)) n += store.Count(prefab);
            return n;
        }

        // Takes up to want from the anvils near the player, nearest first; returns what was taken.
        public static int TakeNearDust(Player player, string prefab, int want)
        {
            int took = 0;
            foreach (var store in Near(player))
            {
                if (took >= want) break;
                took += store.Take(prefab, want - took);
            }
            return took;
        }

        private static List<Store> Near(Player player)
        {
            return player == null ? new List<Store>() : Nearby.Stores(Store.All, player.transform.position, DustRange);
        }

        // Runs the action as the anvil's owner: now, or once ownership is claimed; true when it ran now.
        public static bool Do(Container c, Action action)
        {
            var store = Of(c);
            if (store == null || action == null) return false;
            if (c.IsOwner())
            {
                action();
                return true;
            }
            var view = View == null ? null : View.GetValue(c) as ZNetView;
            if (view != null && view.IsValid()) view.ClaimOwnership();
            store.Queue(action);
            return false;
        }

        // The forge flash: the ward effect and sparks above the anvil, and the look's light pulse.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Make(Container c, float power)
        {
            var look = c == null ? null : c.GetComponent<AnvilLook>();
            if (look == null) return;
            Vector3 at = c.transform.position + Vector3.up * 0.85f;
            if (look.ward != null) UnityEngine.Object.Instantiate<GameObject>(look.ward, at, Quaternion.identity);
            if (look.sparks != null) UnityEngine.Object.Instantiate<GameObject>(look.sparks, at, Quaternion.identity);
            look.Flash(power);
        }
    }
}
