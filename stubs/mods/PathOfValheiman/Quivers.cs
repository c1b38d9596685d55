// Stand-in for Path of Valheiman's Quivers: which items are its quivers, their kinds and their tooltip line.
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class Quivers
    {
        // Arrow cells that one of the mod's own quivers opens.
        public const int ArrowCells = 3;

        // A quiver kind: its base property, its level spans by tier, and what it grants the arrows.
        public class Kind
        {
            public string Id;
            public Implicits.Def Implicit;
            public (int min, int max)[] Range;
            public System.Func<int, Grant> Grants;
        }

        public static readonly Kind[] Kinds =
        {
            MakeKind("PoV_QuiverLeather", (5, 6), (7, 8)),
            MakeKind("PoV_QuiverTroll", (6, 8), (9, 10)),
            MakeKind("PoV_QuiverSilver", (9, 12), (13, 15)),
            MakeKind("PoV_QuiverMist", (12, 16), (17, 20)),
            MakeKind("PoV_QuiverAsh", (15, 20), (21, 28)),
        };

        private static Kind MakeKind(string id, params (int min, int max)[] range)
        {
            var def = new Implicits.Def { Id = id, Text = "+{0}% arrow damage", Min = range[0].min, Max = range[range.Length - 1].max };
            def.Grants = level => new Grant("arrow_damage", level);
            return new Kind { Id = id, Implicit = def, Range = range, Grants = def.Grants };
        }

        // A quiver's grant moved onto the arrows it holds.
        public static Grant ForAmmo(Grant grant)
        {
            return new Grant("ammo_" + grant.Stat, grant.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Is(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && System.Array.Exists(Kinds, k => k.Id == item.m_dropPrefab.name);
        }

        // The tooltip patch body; nothing in the stand-in game builds tooltips, so callers run it.
        public static class Tooltip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (Is(item)) __result += "\nQuiver: opens " + ArrowCells + " arrow cells";
            }
        }
    }
}
