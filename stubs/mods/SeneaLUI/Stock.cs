// Stand-in for SeneaL UI's crafting stock: the bag plus the known chests in range, counted and taken from.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SeneaLUI.Inv;
using SeneaLUI.Net;
using UnityEngine;

namespace SeneaLUI.Core
{
    public static class Stock
    {
        // Every chest SeneaL UI knows of.
        public static List<Container> All = new List<Container>();

        // A chest is known from when it wakes; destroyed ones are dropped as the next one wakes.
        [HarmonyPatch(typeof(Container), "Awake")]
        public static class Known
        {
            public static void Postfix(Container __instance)
            {
                All.RemoveAll(c => c == null);
                All.Add(__instance);
            }
        }

        // True while building, when the build range applies instead of the chest range.
        public static bool Build;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Nearby(Vector3 pos)
        {
            return Within(All, pos, Build ? Policy.BuildRange : Policy.ChestRange);
        }

        // Quality is not told apart here; every stack of the name counts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Count(Player p, string name, int quality)
        {
            int count = p.GetInventory().CountItems(name);
            foreach (Container c in Nearby(p.transform.position))
            {
                count += c.GetInventory().CountItems(name);
            }
            return count;
        }

        // The bag gives first, then the chests, nearest first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Remove(Player p, string name, int amount, int quality)
        {
            int left = amount - Transfer.Take(p.GetInventory(), name, amount);
            foreach (Container c in Nearby(p.transform.position))
            {
                if (left <= 0)
                {
                    break;
                }
                left -= Transfer.Take(c.GetInventory(), name, left);
            }
        }

        internal static List<Container> Within(List<Container> all, Vector3 pos, float range)
        {
            List<Container> near = new List<Container>();
            foreach (Container c in all)
            {
                if (c != null && Vector3.Distance(c.transform.position, pos) <= range)
                {
                    near.Add(c);
                }
            }
            near.Sort((a, b) => Vector3.Distance(a.transform.position, pos).CompareTo(Vector3.Distance(b.transform.position, pos)));
            return near;
        }
    }
}
