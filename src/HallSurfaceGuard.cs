/*
 * Objects above and below the local player's hall are kept out of the scene's object pass. Tick
 * sets up the shared state: it picks the hall floor from the player's height, sets the kept band
 * in _keepMin and _keepMax, and switches _on, all through TurnOff when it turns off.
 * AfterFindSectorObjects reads that state and filters only the scene's own object list. Apply must
 * run first: until it has stored _sceneObjects, Tick does nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Path of Valheiman halls sit at fixed heights high above the map. The game loads objects
    // by map position only, so while the player is in a hall everything on the surface below
    // and in the dungeons above loads and runs too. While the local player is in a hall and no
    // other player nearby is outside the hall's height band, the scene's object pass keeps only
    // the objects inside that band.
    internal static class HallSurfaceGuard
    {
        /// <summary>
        /// Paired by index with Keep, so floor 0 keeps heights 4100 to 4700 and floor 1 keeps 5250
        /// to 5650.
        /// </summary>
        private static readonly float[] Floors = { 4400f, 5450f };
        /// <summary>
        /// The player counts as in a hall only within 150 of a floor. At y = 4520, floor 0 is
        /// chosen. At y = 4600 no floor is chosen, although 4600 is inside floor 0's kept band.
        /// </summary>
        private const float PlayerBand = 150f;
        private static readonly float[] Keep = { 300f, 200f };
        private static bool _inHallUnused;
        private static float _keepMin, _keepMax;
        private static float _nextPlayerCheck;
        private static bool _playerOutside;
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static FieldInfo _sceneObjects;
        /// <summary>
        /// The scene and its list are cached so the list is read by reflection only when the
        /// ZNetScene instance changes.
        /// </summary>
        private static ZNetScene _cachedScene;
        private static List<ZDO> _cachedList;
        private static bool _on;
        private static float _onSince;
        /// <summary>
        /// _passes, _lastDropped and _maxDropped only feed the log line written by TurnOff.
        /// </summary>
        private static int _passes;
        private static int _lastDropped;
        private static int _maxDropped;
        /// <summary>
        /// _warned is never reset, so the warning about missing scene passes is written at most
        /// once.
        /// </summary>
        private static bool _warned;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Halls", "Keep the surface unloaded in halls", true,
                "The game loads objects by map position only, so inside a Path of Valheiman hall " +
                "everything on the surface below and in the dungeons above (crypts, caves) loads " +
                "and runs too: creatures spawn and fight there and their camps and dungeons load. " +
                "On: while you are in a hall those objects stay unloaded and frozen, and they come " +
                "back when you leave. It turns itself off while another player is on the surface " +
                "or in a dungeon near you, so nothing freezes for them. Applies at once.");

            // If either member is missing, nothing is patched and _sceneObjects stays null, so
            // Tick returns at once.
            MethodInfo findSector = AccessTools.Method(typeof(ZDOMan), "FindSectorObjects",
                new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) });
            FieldInfo sceneObjects = AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects");
            if (findSector == null || sceneObjects == null)
            {
                log.LogWarning("ZDOMan.FindSectorObjects or ZNetScene.m_tempCurrentObjects not " +
                               "found; the surface loads under Path of Valheiman halls as in Valheim.");
                return;
            }
            _sceneObjects = sceneObjects;
            // Only the list the scene's object pass asks for is filtered; every other caller
            // keeps its own result.
            harmony.Patch(findSector, postfix: new HarmonyMethod(typeof(HallSurfaceGuard), nameof(AfterFindSectorObjects)) { priority = Priority.Low });
        }

        /// <summary>
        /// Harmony binds __2 and __3 by position to the third and fourth arguments, the two output
        /// lists.
        /// </summary>
        private static void AfterFindSectorObjects(List<ZDO> __2, List<ZDO> __3)
        {
            if (!_on || __2 == null) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (!ReferenceEquals(scene, _cachedScene))
            {
                _cachedScene = scene;
                _cachedList = _sceneObjects.GetValue(scene) as List<ZDO>;
            }
            // Other callers of FindSectorObjects pass their own lists, which fail this identity
            // check and are left whole.
            if (!ReferenceEquals(__2, _cachedList)) return;
            int dropped = Drop(__2);
            if (__3 != null) dropped += Drop(__3);
            ++_passes;
            _lastDropped = dropped;
            if (dropped > _maxDropped) _maxDropped = dropped;
        }

        // Removes every object outside the kept height band, in place; returns how many went.
        private static int Drop(List<ZDO> list)
        {
            // This is a stable in-place compaction, and null entries are kept. For the band 4100
            // to 4700, heights [4400, 30, 4500] become [4400, 4500] and the method returns 1.
            int count = list.Count, kept = 0;
            for (int i = 0; i < count; ++i)
            {
                ZDO zdo = list[i];
                if (zdo != null)
                {
                    float h = zdo.GetPosition().y;
                    if (h < _keepMin || h > _keepMax) continue;
                }
                if (kept != i) list[kept] = zdo;
                ++kept;
            }
            // The tail is trimmed with a single RemoveRange instead of one removal per dropped
            // object.
            if (kept < count) list.RemoveRange(kept, count - kept);
            return count - kept;
        }

        public static void Tick()
        {
            if (_enabled == null || _sceneObjects == null) return;
            if (!_enabled.Value)
            {
                TurnOff("turned off in the settings");
                return;
            }
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                TurnOff("left the world");
                return;
            }
            Player player = Player.m_localPlayer;
            // With no local player the guard keeps its current state instead of turning off.
            if (player == null) return;
            Vector3 position = player.transform.position;
            int floor = FloorAt(position.y);
            if (floor < 0)
            {
                // Resetting the timer makes the next hall entry check other players at once.
                _nextPlayerCheck = 0f;
                TurnOff("left the hall");
                return;
            }
            float keepMin = Floors[floor] - Keep[floor];
            float keepMax = Floors[floor] + Keep[floor];
            // Other players are checked at most once a second of unscaled time. In between, the
            // cached _playerOutside decides.
            if (Time.unscaledTime >= _nextPlayerCheck)
            {
                _nextPlayerCheck = Time.unscaledTime + 1f;
                _playerOutside = OtherPlayerOutside(player, position, keepMin, keepMax);
            }
            if (_playerOutside)
            {
                TurnOff("another player is on the surface or in a dungeon nearby");
                return;
            }
            // The filter re-arms and its counters reset on entering a hall or on moving to the
            // other floor, because the band then changes.
            if (!_on || _keepMin != keepMin || _keepMax != keepMax)
            {
                _keepMin = keepMin;
                _keepMax = keepMax;
                _on = true;
                _onSince = Time.unscaledTime;
                _passes = 0;
                _lastDropped = 0;
                _maxDropped = 0;
                _log.LogInfo("Hall surface guard on (hall floor " + Floors[floor].ToString("0") +
                             " m): objects below " + keepMin.ToString("0") + " m and above " +
                             keepMax.ToString("0") + " m stay unloaded.");
            }
            // If 15 s after turning on no pass has matched the scene's list, the filter is having
            // no effect.
            if (!_warned && _passes == 0 && Time.unscaledTime - _onSince > 15f)
            {
                _warned = true;
                _log.LogWarning("Hall surface guard: no object pass of the scene seen in 15 s. " +
                                "Another mod probably replaces ZNetScene.CreateDestroyObjects, so " +
                                "the surface still loads under the hall.");
            }
        }

        // The index of the hall floor the height is in, or -1 outside every hall.
        private static int FloorAt(float y)
        {
            // The first floor within PlayerBand is chosen. The two bands do not overlap, so at
            // most one can match.
            for (int i = 0; i < Floors.Length; ++i)
            {
                if (Mathf.Abs(y - Floors[i]) <= PlayerBand) return i;
            }
            return -1;
        }

        // true when another player within the simulation distance is outside the kept band.
        private static bool OtherPlayerOutside(Player self, Vector3 position, float min, float max)
        {
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (players == null) return false;
            ZDOID own = self.GetZDOID();
            // The range is (simulation distance + 1.5) × 64, compared only horizontally through
            // squared x/z distance, so no square root is taken.
            float range = (ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance + 1.5f) * 64f;
            float rangeSquared = range * range;
            foreach (ZNet.PlayerInfo info in players)
            {
                ZDOID id = info.m_characterID;
                // The player's own character and entries with no character are skipped.
                if (id.IsNone() || id == own) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null) continue;
                Vector3 other = zdo.GetPosition();
                // A player inside the kept band never counts, however close.
                if (other.y >= min && other.y <= max) continue;
                float dx = other.x - position.x;
                float dz = other.z - position.z;
                if (dx * dx + dz * dz < rangeSquared) return true;
            }
            return false;
        }

        private static void TurnOff(string reason)
        {
            // Repeated calls while off do nothing, so the log line appears once per transition.
            if (!_on) return;
            _on = false;
            _log.LogInfo("Hall surface guard off (" + reason + "): " + _passes + " passes, up to " +
                         _maxDropped + " objects kept unloaded per pass, " + _lastDropped +
                         " on the last one.");
        }
    }
}
