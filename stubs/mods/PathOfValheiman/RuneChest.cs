// Stand-in for Path of Valheiman's Runic Chest: balances of runes kept in its Store, stacked in and spent out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class RuneChest
    {
        // How far from the player Path of Valheiman's own crafting reaches Runic Chests.
        public static float Range = 20f;

        // The runes a Runic Chest keeps as balances, by shared item name.
        private static readonly HashSet<string> Currencies = new HashSet<string> { "$item_rune_lesser", "$item_rune_greater" };

        public class Balance
        {
            public long Count;
            public ItemDrop.ItemData Sample;
        }

        public class Store : MonoBehaviour
        {
            public static readonly List<Store> All = new List<Store>();

            // A recovery chest holds what a dead player left; nothing is stacked into it.
            public bool Recovery;

            private readonly Dictionary<string, Balance> _book = new Dictionary<string, Balance>();

            private void Awake()
            {
                All.Add(this);
            }

            // A copy: spending while walking it is safe.
            public IDictionary Read()
            {
                return new Dictionary<string, Balance>(_book);
            }

            public void Add(string key, ItemDrop.ItemData sample, long count)
            {
                Balance b;
                if (_book.TryGetValue(key, out b)) b.Count += count;
                else _book[key] = new Balance { Count = count, Sample = sample };
            }

            // Takes up to amount from one balance; returns what was taken.
            public long Take(string key, long amount)
            {
                Balance b;
                if (key == null || amount <= 0 || !_book.TryGetValue(key, out b)) return 0;
                long took = Math.Min(b.Count, amount);
                b.Count -= took;
                if (b.Count <= 0) _book.Remove(key);
                return took;
            }

            // The balance holding this shared item name, or null.
            public string KeyOf(string name)
            {
                foreach (var pair in _book)
                    if (pair.Value.Sample != null && pair.Value.Sample.m_shared.m_name == name) return pair.Key;
                return null;
            }
        }

        public static Store Of(Container c)
        {
            return c == null ? null : c.GetComponent<Store>();
        }

        public static bool IsRecovery(Container c)
        {
            var store = Of(c);
            return store != null && store.Recovery;
        }

        public static bool Currency(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && Currencies.Contains(item.m_shared.m_name);
        }

        // The chest is the one the local player has open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Open(Container c)
        {
            return Of(c) != null && OpenContainer.Is(c);
        }

        // Spends the whole amount from one balance of an open chest, or nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Spend(Container c, string key, int amount)
        {
            var store = Of(c);
            if (store == null || key == null || amount <= 0 || !Open(c)) return false;
            var book = store.Read();
            var b = book.Contains(key) ? book[key] as Balance : null;
            if (b == null || b.Count < amount) return false;
            store.Take(key, amount);
            return true;
        }

        // Moves currency stacks from the local player's bag into the chest; onlyHeld: only kinds it already holds.
        // Returns the stacks moved.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int StackFrom(Container c, List<ItemDrop.ItemData> items, bool onlyHeld)
        {
            var store = Of(c);
            var player = Player.m_localPlayer;
            if (store == null || items == null || player == null || store.Recovery) return 0;
            var bag = player.GetInventory();
            int moved = 0;
            foreach (var item in new List<ItemDrop.ItemData>(items))
            {
                if (!Currency(item) || !bag.ContainsItem(item)) continue;
                string key = store.KeyOf(item.m_shared.m_name);
                if (key == null)
                {
                    if (onlyHeld) continue;
                    key = item.m_shared.m_name;
                }
                store.Add(key, item, item.m_stack);
                bag.RemoveItem(item);
                moved++;
            }
            return moved;
        }
    }
}
