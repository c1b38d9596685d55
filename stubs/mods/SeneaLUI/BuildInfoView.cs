// Stand-in for SeneaL UI's build info panel: shows the hovered or selected piece and the station it needs.
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SeneaLUI.Hud
{
    public static class BuildInfoView
    {
        private static readonly FieldInfo Hovered = AccessTools.Field(typeof(global::Hud), "m_hoveredPiece");

        // What the last Tick showed.
        public static Piece Shown;
        public static CraftingStation Station;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(Player player)
        {
            Piece piece = global::Hud.instance == null ? null : Hovered.GetValue(global::Hud.instance) as Piece;
            if (piece == null && player != null)
            {
                piece = player.GetSelectedPiece();
            }
            Shown = piece;
            Station = piece == null ? null : piece.m_craftingStation;
        }
    }
}
