// Stand-in for Hunter Legacy's custom slots: the prefab names that each extra slot takes.
using System.Collections.Generic;

namespace Hunter_Legacy
{
    public static class CustomSlotSystem
    {
        public static Dictionary<string, List<string>> LocalSlotPrefabs = new Dictionary<string, List<string>>();
    }
}
