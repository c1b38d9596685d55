// Stand-in for ImmersiveTrader's armour sets: the pieces it built, by prefab name.
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    public static class ArmorSets
    {
        public static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
    }
}
