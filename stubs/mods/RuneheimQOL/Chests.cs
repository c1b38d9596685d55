// Stand-in for Runeheim QOL's chest list: the known chests, those in range, and taking items out of them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RuneheimQOL
{
    public static class Chests
    {
        // Every chest Runeheim QOL knows of.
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

        // Nearest first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Nearby(Vector3 pos, float range)
        {
            List<Container> near = new List<Container>();
            foreach (Container c in All)
            {
                if (c != null && Vector3.Distance(c.transform.position, pos) <= range)
                {
                    near.Add(c);
                }
            }
            near.Sort((a, b) => Vector3.Distance(a.transform.position, pos).CompareTo(Vector3.Distance(b.transform.position, pos)));
            return near;
        }

        // Nearest chests give first; returns how many were taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Take(string name, int amount, Vector3 pos, float range)
        {
            int took = 0;
            foreach (Container c in Nearby(pos, range))
            {
                Inventory inventory = c.GetInventory();
                int n = Math.Min(amount - took, inventory.CountItems(name));
                if (n > 0)
                {
                    inventory.RemoveItem(name, n);
                    took += n;
                }
            }
            return took;
        }
    }
}
