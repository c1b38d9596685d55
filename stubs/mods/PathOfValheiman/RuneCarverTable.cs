// Stand-in for Path of Valheiman's RuneCarverTable: tells its Rune Carver crafting station apart.
namespace PassiveTree
{
    public static class RuneCarverTable
    {
        public const string Prefab = "piece_pt_runecarver";

        public static bool Is(CraftingStation station)
        {
            return station != null && Utils.GetPrefabName(station.gameObject) == Prefab;
        }
    }
}
