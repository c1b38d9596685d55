// Stand-in helper shared by the Runic Anvil and Runic Chest: their stores within reach of a spot, nearest first.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    internal static class Nearby
    {
        internal static List<T> Stores<T>(List<T> all, Vector3 at, float range) where T : Component
        {
            var near = new List<T>();
            foreach (var store in all)
            {
                if (store != null && Vector3.Distance(store.transform.position, at) <= range) near.Add(store);
            }
            near.Sort((a, b) => Vector3.Distance(a.transform.position, at).CompareTo(Vector3.Distance(b.transform.position, at)));
            return near;
        }
    }
}
