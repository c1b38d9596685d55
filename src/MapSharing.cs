using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Paces Path of Valheiman's map sharing. The passive sends your whole explored map
    /// to players within 20 m, and they send theirs back. Packing that map and merging
    /// theirs makes the game hitch. This sets how often that may happen (0 = never), and
    /// a 5 s window runs from the last allowed time.
    /// </summary>
    internal static class MapSharing
    {
        private const float Open = 5f;

        private static ConfigEntry<int> _minutes;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            var cartography = AccessTools.TypeByName("PassiveTree.Cartography");
            var tick = cartography == null ? null : AccessTools.Method(cartography, "Tick");
            // Without Path of Valheiman there is no config entry and no message. If the type
            // exists but Tick is missing, the entry is still created and an error is logged.
            if (cartography == null) return;

            _minutes = config.Bind("Path of Valheiman",
                "Map sharing every (minutes)", 10,
                new ConfigDescription(
                    "Path of Valheiman's map sharing passive sends your whole explored map to players within 20 m, "
                    + "and they send theirs back. Packing and merging the map makes the game hitch. This sets how "
                    + "often it may happen: 3 = as Path of Valheiman (every 3 minutes), 0 = never (the passive does "
                    + "nothing). Applies at once.",
                    new AcceptableValueRange<int>(0, 60)));

            if (tick == null)
            {
                log.LogError("Path of Valheiman's Cartography.Tick not found. It may have changed."
                    + " Map sharing runs as Path of Valheiman has it.");
                return;
            }
            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(MapSharing), "Paced"));
            log.LogInfo("Path of Valheiman map sharing follows [Path of Valheiman] Map sharing every (minutes).");
        }

        /// <summary>
        /// This starts far in the past, so the first Tick opens a window.
        /// </summary>
        private static float _windowStart = -100000f;

        private static bool Paced()
        {
            int minutes = _minutes.Value;
            // Returning false from a Harmony prefix skips Tick entirely.
            if (minutes <= 0) return false;
            // For 1 to 3 minutes every Tick runs, leaving Path of Valheiman's own pacing in
            // charge.
            if (minutes <= 3) return true;

            float now = Time.time;
            // A new window opens once the setting's interval has passed since the last window
            // opened. For example, at 10 minutes, Tick runs during the first 5 s of every 600 s.
            if (now - _windowStart >= minutes * 60f) _windowStart = now;
            return now - _windowStart < Open;
        }
    }
}
