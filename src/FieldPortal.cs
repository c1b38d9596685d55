using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PathOfDranezaFixes
{
    // Path of Valheiman lets portals be built without a workbench (CraftPathfinder.Portal: the
    // Field Portal mastery) by raising a counter its recipe check reads. With SeneaL UI building
    // from chests the mastery no longer has that effect. Restore the mastery's own rule while
    // that package is in use; every other piece still needs its station.
    internal static class FieldPortal
    {
        private static ConfigEntry<bool> _on;
        private static Func<Piece, bool> _portal;
        private static FieldInfo _counter;
        private static CraftingStation _hidStation;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            // Without SeneaL UI nothing is patched and none of the fields are set, and the hooks
            // below assume they are.
            if (!Chainloader.PluginInfos.ContainsKey("seneaL.valheim.ui")) return;
            try
            {
                Type pathfinder = AccessTools.TypeByName("PassiveTree.CraftPathfinder");
                MethodInfo portal = pathfinder == null
                    ? null : AccessTools.Method(pathfinder, "Portal", new[] { typeof(Piece) });
                _counter = pathfinder == null ? null : AccessTools.Field(pathfinder, "noWorkbench");
                MethodInfo haveRequirements = AccessTools.Method(typeof(Player), "HaveRequirements",
                    new[] { typeof(Piece), typeof(Player.RequirementMode) });
                Type buildInfoView = AccessTools.TypeByName("SeneaLUI.Hud.BuildInfoView");
                MethodInfo tick = buildInfoView == null
                    ? null : AccessTools.Method(buildInfoView, "Tick", new[] { typeof(Player) });
                // The hooks cast the counter to int, so any other field type would throw there.
                // The whole fix is refused instead.
                if (portal == null || _counter == null || _counter.FieldType != typeof(int) || haveRequirements == null)
                {
                    log.LogWarning("Path of Valheiman's Field Portal code was not found; " +
                                   "SeneaL UI keeps asking for a workbench.");
                    return;
                }
                // CreateDelegate throws unless Portal is static and returns bool. The catch below
                // then logs it and nothing is patched.
                _portal = (Func<Piece, bool>)Delegate.CreateDelegate(typeof(Func<Piece, bool>), portal);
                _on = config.Bind("SeneaL UI", "Field Portal without workbench", true,
                    "With SeneaL UI building from chests, Path of Valheiman's Field Portal " +
                    "mastery again lets portals be built without a workbench. Only portals; " +
                    "every other piece still needs its station. Applies at once.");
                // The very high priority raises the counter before lower-priority prefixes look at
                // the requirements. The finalizer runs even when HaveRequirements throws, so every
                // raise is undone.
                harmony.Patch(haveRequirements,
                    prefix: new HarmonyMethod(typeof(FieldPortal), nameof(HavePrefix)) { priority = Priority.VeryHigh },
                    finalizer: new HarmonyMethod(typeof(FieldPortal), nameof(HaveFinalizer)));
                // The station is hidden around SeneaLUI.Hud.BuildInfoView.Tick, so the build
                // info does not ask for a workbench either.
                if (tick != null)
                {
                    harmony.Patch(tick,
                        prefix: new HarmonyMethod(typeof(FieldPortal), nameof(TickPrefix)),
                        finalizer: new HarmonyMethod(typeof(FieldPortal), nameof(TickFinalizer)));
                }
                log.LogInfo("Field Portal: portals need no workbench with SeneaL UI building " +
                            "from chests" + (tick == null ? " (tooltip not found)." : "."));
            }
            catch (Exception e)
            {
                log.LogError("Could not apply the SeneaL UI Field Portal fix: " + e);
            }
        }

        // false when the mastery no longer has anything to do with this build: the settings say
        // so, the player is another one, or the piece is not a portal.
        private static bool Wants(Player player, Piece piece)
        {
            return _on.Value && piece != null && piece.m_craftingStation != null &&
                   player != null && player == Player.m_localPlayer && _portal(piece);
        }

        private static void HavePrefix(Player __instance, Piece piece, ref bool __state)
        {
            // This is set before any early return, so the finalizer lowers the counter only after
            // this same call raised it.
            __state = false;
            if (!Wants(__instance, piece)) return;
            _counter.SetValue(null, (int)_counter.GetValue(null) + 1);
            __state = true;
        }

        private static void HaveFinalizer(bool __state)
        {
            if (__state) _counter.SetValue(null, (int)_counter.GetValue(null) - 1);
        }

        private static readonly FieldInfo Hovered = AccessTools.Field(typeof(Hud), "m_hoveredPiece");
        private static void TickPrefix(Player player, ref Piece __state)
        {
            __state = null;
            // The field holds only one hidden station. A second Tick while one is hidden leaves
            // its piece alone.
            if (_hidStation != null || player == null) return;
            Piece piece = Hovered != null && Hud.instance != null
                ? Hovered.GetValue(Hud.instance) as Piece : null;
            // With nothing hovered, the piece in the build hand decides.
            if (piece == null) piece = player.GetSelectedPiece();
            if (!Wants(player, piece)) return;
            _hidStation = piece.m_craftingStation;
            // With the station nulled, the build info sees a piece without a station. The
            // finalizer puts it back even if Tick throws.
            piece.m_craftingStation = null;
            __state = piece;
        }

        private static void TickFinalizer(Piece __state)
        {
            if (__state != null) __state.m_craftingStation = _hidStation;
            _hidStation = null;
        }
    }
}
