/*
 * Decides on this client which floating damage numbers appear. Prefixes on the damage methods
 * record the player's own hits in a fixed ring of recent hits. Each damage call also pushes its
 * target and hit onto two paired stacks for as long as it runs. When a damage-text RPC arrives,
 * Filter reads the package and judges the number against the top of those stacks or against the
 * recent hits. It skips the game's handler for any number it rejects. The setting is read for
 * every number, so a change takes effect at once.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Floating combat numbers show only for the player's own hits and own damage.
    internal static class OwnNumbers
    {
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Set after the first package that fails to read, so the warning is logged only once.
        /// </summary>
        private static bool _warned;

        // The player's recent own hits, by where they landed and on what.
        // Fire, poison and reflected hits name no attacker; these let their
        // damage numbers be recognised.
        private struct OwnHit
        {
            /// <summary>
            /// Time.time when the hit was noted; a slot never filled keeps 0, which NearOwnHit
            /// treats as empty.
            /// </summary>
            public float Time;
            public Vector3 Point;
            /// <summary>
            /// Null for hits on objects such as trees and rocks, so those entries can only match by
            /// where they landed.
            /// </summary>
            public Character Target;
        }
        /// <summary>
        /// Ring size: the 65th note overwrites the oldest one.
        /// </summary>
        private const int Size = 64;
        /// <summary>
        /// Seconds a hit's landing spot counts; its target's body counts for the longer
        /// TargetWindow.
        /// </summary>
        private const float SpotWindow = 5f;
        private const float TargetWindow = 10f;
        /// <summary>
        /// Horizontal radius around a spot; Below and Above bound the height relative to it.
        /// </summary>
        private const float Reach = 1f;
        private const float Below = 1f;
        private const float Above = 3f;
        /// <summary>
        /// _next is the slot written next and wraps, so after 64 notes it is back at 0.
        /// </summary>
        private static readonly OwnHit[] Hits = new OwnHit[Size];
        private static int _next;

        // Stacks of the targets and hits being applied: during nested damage the top
        // one is the hit in effect.
        private static readonly List<Character> Targets = new List<Character>();
        /// <summary>
        /// Kept in step with Targets: both always have the same count, and the same index belongs
        /// to the same damage call.
        /// </summary>
        private static readonly List<HitData> HitsNow = new List<HitData>();

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Damage Numbers", "Only my own numbers", true,
                "On: you see only the floating numbers of hits you land and of damage, heals and blocks on yourself. " +
                "Numbers of other players' hits, of their damage taken and of tamed creatures are hidden. " +
                "Burning and poison ticks show on targets you hit in the last 10 seconds. " +
                "This only hides the numbers on your screen; NetworkPerformanceSystem's [Routed RPC] Damage Numbers = Attacker Only " +
                "on the server stops sending them. Off: every number shows, as before. Applies at once.");

            // Above Harmony's default priority of 400, so these hooks run before normal-priority
            // patches of the same methods.
            const int early = 800;
            // See the hit that fills each number in.
            harmony.Patch(AccessTools.Method(typeof(DamageText), "RPC_DamageText", new[] { typeof(long), typeof(ZPackage) }),
                prefix: Hook("Filter", early));
            // The finalizer runs even when the damage call throws, so every push is popped.
            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }),
                prefix: Hook("EnterRpc", early), finalizer: Hook("Leave", early));
            // ApplyDamage can run inside RPC_Damage; its push then becomes the top of the stack
            // until it returns.
            harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage", new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }),
                prefix: Hook("EnterApply", early), finalizer: Hook("Leave", early));
            // Own hits are recorded as they are dealt, before the damage runs.
            harmony.Patch(AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) }),
                prefix: Hook("NoteCharacterHit", early));
            // Any of these types without a Damage(HitData) method is skipped rather than patched.
            var objectTypes = new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible), typeof(WearNTear) };
            foreach (var type in objectTypes)
            {
                var method = AccessTools.Method(type, "Damage", new[] { typeof(HitData) });
                if (method != null) harmony.Patch(method, prefix: Hook("NoteObjectHit", early));
            }
            log.LogInfo("Damage numbers follow [Damage Numbers] Only my own numbers.");
        }

        private static HarmonyMethod Hook(string name, int priority)
        {
            var method = AccessTools.Method(typeof(OwnNumbers), name);
            return new HarmonyMethod(method) { priority = priority };
        }

        private static void NoteCharacterHit(Character __instance, HitData __0)
        {
            Note(__0, __instance);
        }

        private static void NoteObjectHit(HitData __0)
        {
            Note(__0, null);
        }

        // True when an attacker is this player: the player, the mount a Sadle seats
        // them on, or a thing that carries their player id as its owner.
        internal static bool MineAttacker(ZDOID attacker)
        {
            var player = Player.m_localPlayer;
            if (player == null || attacker.IsNone()) return false;
            if (attacker == player.GetZDOID()) return true;
            var sadle = player.GetDoodadController() as Sadle;
            var mount = sadle != null ? sadle.GetCharacter() : null;
            var view = mount != null ? mount.GetComponent<ZNetView>() : null;
            // The mount is matched by its network object id, so hits the mount deals while the
            // player rides it count as the player's.
            if (view != null && view.IsValid() && view.GetZDO().m_uid == attacker) return true;
            // Something the player owns, such as a thrown weapon, is recognised by the
            // player id stored on it.
            var thrown = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(attacker) : null;
            // A player id of 0 never matches, so a thing with no owner stored is not taken as the
            // player's.
            if (thrown != null && player.GetPlayerID() != 0
                && thrown.GetLong("draneza.owner", 0) == player.GetPlayerID()) return true;
            return false;
        }

        // Remembers the player's own hit for later synced numbers.
        private static void Note(HitData hit, Character target)
        {
            var player = Player.m_localPlayer;
            // Damage the player takes is not noted, because Mine already shows numbers on the
            // player through its target check.
            if (hit == null || player == null || target == player || !MineAttacker(hit.m_attacker)) return;
            Hits[_next] = new OwnHit { Time = Time.time, Point = hit.m_point, Target = target };
            // Example: with _next at 63 the note goes into slot 63 and _next becomes 0.
            _next = (_next + 1) % Size;
        }

        private static void EnterRpc(Character __instance, HitData __1, ref bool __state)
        {
            // For RPC_Damage the hit is the second argument, __1, whereas ApplyDamage takes it
            // first.
            Targets.Add(__instance);
            HitsNow.Add(__1);
            // Marks that this call pushed, so Leave pops only what its own prefix added.
            __state = true;
        }

        private static void EnterApply(Character __instance, HitData __0, ref bool __state)
        {
            Targets.Add(__instance);
            HitsNow.Add(__0);
            __state = true;
        }

        private static void Leave(bool __state)
        {
            // Both stacks are popped together so their entries stay paired.
            if (__state && Targets.Count > 0) { Targets.RemoveAt(Targets.Count - 1); HitsNow.RemoveAt(HitsNow.Count - 1); }
        }

        /// <summary>
        /// Returning false skips the game's handler, so the number is not shown; returning true
        /// lets it show.
        /// </summary>
        private static bool Filter(long sender, ZPackage pkg)
        {
            if (!_enabled.Value || pkg == null || Player.m_localPlayer == null) return true;
            // The read position is restored in finally, so the game's handler reads the package
            // from its start.
            int pos = pkg.GetPos();
            try
            {
                // Only the position and the bool that marks a number about a player are used; the
                // int and the string are read only to move past them.
                pkg.ReadInt();
                var point = pkg.ReadVector3();
                pkg.ReadString();
                bool player = pkg.ReadBool();
                return Mine(sender, point, player);
            }
            catch (System.Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    _log.LogWarning("A damage number could not be read; it shows. " + ex.Message);
                }
                return true;
            }
            finally
            {
                pkg.SetPos(pos);
            }
        }

        private static bool Mine(long sender, Vector3 point, bool player)
        {
            var localPlayer = Player.m_localPlayer;
            float now = Time.time;
            // True when this client itself sent the number, which is then judged against the
            // damage being applied here right now.
            bool outgoing = sender == ZNet.GetUID();
            if (outgoing)
            {
                int top = Targets.Count;
                if (top > 0)
                {
                    // The top entry is the innermost damage call, the one running as the number is
                    // sent.
                    var target = Targets[top - 1];
                    var hit = HitsNow[top - 1];
                    // Numbers for damage applied to the player always show.
                    if (target == localPlayer) return true;
                    // A hit that names an attacker knows whose it is; one that does not
                    // (fire, poison, reflected) is shown when it falls on a struck target.
                    if (hit != null && !hit.m_attacker.IsNone()) return MineAttacker(hit.m_attacker);
                    return HitLately(target, now);
                }
                // A number sent here about a player outside any hit being applied shows.
                if (player) return true;
            }
            // Otherwise a number shows only near a recent own hit.
            return NearOwnHit(point, now);
        }

        private static bool HitLately(Character target, float now)
        {
            // Object hits store a null target, and in Unity a destroyed Character compares equal
            // to null, so neither can match.
            if (target == null) return false;
            for (int i = 0; i < Size; i++)
            {
                if (Hits[i].Target == target && now - Hits[i].Time <= TargetWindow) return true;
            }
            return false;
        }

        // True when the spot is where a recent own hit landed or on its target's body.
        private static bool NearOwnHit(Vector3 point, float now)
        {
            for (int i = 0; i < Size; i++)
            {
                float age = now - Hits[i].Time;
                // Example: a hit noted at 12 s is checked by its spot until 17 s and by its
                // target's body until 22 s.
                if (Hits[i].Time <= 0 || age > TargetWindow) continue;
                if (age <= SpotWindow && Near(point, Hits[i].Point)) return true;
                var target = Hits[i].Target;
                // The target's current centre is used, so a number still matches a target that has
                // moved since the hit.
                if (target != null && Near(point, target.GetCenterPoint())) return true;
            }
            return false;
        }

        private static bool Near(Vector3 point, Vector3 spot)
        {
            float dx = point.x - spot.x; float dz = point.z - spot.z;
            float dy = point.y - spot.y;
            // Example: a point 0.6 east and 0.6 north of the spot has a squared distance of 0.72,
            // within the radius of 1; it counts if it lies between 1 below and 3 above the spot,
            // so 2 above passes and 4 above fails.
            return dx * dx + dz * dz <= Reach * Reach && dy >= -Below && dy <= Above;
        }
    }
}
