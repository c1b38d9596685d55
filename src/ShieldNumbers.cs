/*
 * Measures how much damage a shield absorption step removes from a hit and shows that amount as an
 * extra, recoloured damage number for the local player. Apply finds the hook, manager and shield
 * types and their members by reflection. It then patches Absorb, Character.ApplyDamage, the
 * manager's SpawnNumber and its Emit. Absorb's prefix and postfix add up the removed damage per
 * HitData in shared static fields. ApplyDamage's postfix turns that total into a Hit object on the
 * hook's pending list and records it in _wanted. When SpawnNumber later gets a matching value for
 * the local player, it sets _paint so that Emit swaps in the configured colour, and the finalizer
 * clears the flag again.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Damage that the rune shield absorbed, shown as its own number in HP Barheim.
    // The amount taken is read around PassiveTree's EnergyShield.Absorb and queued
    // into HP Barheim's pending numbers after ApplyDamage. Everything below touches
    // HP Barheim and PassiveTree by reflection, so neither is a hard dependency.
    internal static class ShieldNumbers
    {
        /// <summary>
        /// Stays null when Apply returns early, and AbsorbPostfix then does nothing because it
        /// checks for null before reading the value.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<Color> _color;
        private static ManualLogSource _log;

        /// <summary>
        /// Apply patches nothing unless the pending list and every Hit field resolve, so the
        /// patched methods use these without null checks; _shouldHandle is the one handle that is
        /// optional and is checked where it is used.
        /// </summary>
        private static FieldInfo _pending;
        private static Type _hitType;
        private static FieldInfo _fTarget, _fPos, _fType, _fValue, _fSelf;
        private static MethodInfo _shouldHandle;

        /// <summary>
        /// A number queued by ApplyDamagePostfix that SpawnPrefix should recolour. It is matched by
        /// Value and dropped once Time.time passes Until, which is half a second after it was
        /// queued.
        /// </summary>
        private struct Wanted { public float Value, Until; }
        private static readonly System.Collections.Generic.List<Wanted> _wanted = new System.Collections.Generic.List<Wanted>();

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            var hook = AccessTools.TypeByName("HPBarheim.Patches.DamageTextHook");
            var mgr = AccessTools.TypeByName("HPBarheim.Hud.DamageNumberManager");
            var shield = AccessTools.TypeByName("PassiveTree.EnergyShield");
            // Without all three types nothing is bound or patched, so neither config entry is
            // created.
            if (hook == null || mgr == null || shield == null)
            {
                return; // HP Barheim or Path of Valheiman is not installed.
            }

            _on = config.Bind("Damage Numbers", "Rune shield numbers", true,
                "Damage that Path of Valheiman's rune shield absorbs from a hit on you shows in HP Barheim " +
                "as its own number, in the colour below. The part that reaches your health keeps HP Barheim's " +
                "colour. Only you see it. Applies at once.");
            _color = config.Bind("Damage Numbers", "Rune shield number color", new Color(0.35f, 0.65f, 1f, 1f),
                "Colour of the number for damage your rune shield absorbed.");

            var field = AccessTools.Field(hook, "Pending");
            _hitType = AccessTools.Inner(hook, "Hit");
            _shouldHandle = AccessTools.Method(hook, "ShouldHandle", new[] { typeof(Character), typeof(string) });
            var absorb = AccessTools.Method(shield, "Absorb", new[] { typeof(HitData) });
            var spawn = AccessTools.Method(mgr, "SpawnNumber");
            var emit = AccessTools.Method(mgr, "Emit");
            var applyDamage = AccessTools.Method(typeof(Character), "ApplyDamage",
                new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });

            if (_hitType != null)
            {
                _fTarget = AccessTools.Field(_hitType, "Target");
                _fPos = AccessTools.Field(_hitType, "Pos");
                _fType = AccessTools.Field(_hitType, "TypeName");
                _fValue = AccessTools.Field(_hitType, "Value");
                _fSelf = AccessTools.Field(_hitType, "MySelf");
            }

            // The field is kept only if its type can be used as an IList, because
            // ApplyDamagePostfix adds to it through IList after reading it with GetValue(null).
            _pending = field != null && typeof(IList).IsAssignableFrom(field.FieldType) ? field : null;
            if (_pending == null || _fTarget == null || _fPos == null || _fType == null
                || _fValue == null || _fSelf == null || absorb == null || spawn == null
                || emit == null || applyDamage == null)
            {
                log.LogWarning("HP Barheim's damage number queue or Path of Valheiman's rune shield " +
                               "was not found; [Damage Numbers] Rune shield numbers does nothing.");
                return;
            }

            harmony.Patch(absorb,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(AbsorbPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(AbsorbPostfix))));
            harmony.Patch(applyDamage,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(ApplyDamagePostfix))));
            harmony.Patch(spawn,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(SpawnPrefix))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(SpawnFinalizer))));
            var paint = new HarmonyMethod(AccessTools.Method(typeof(ShieldNumbers), nameof(Paint)));
            paint.priority = Priority.Last; // last writer wins, so a colour patch does not overwrite it.
            harmony.Patch(emit, prefix: paint);

            log.LogInfo("Rune shield damage follows [Damage Numbers] Rune shield numbers.");
        }

        // GetTotalDamage is read before and after Absorb; the difference is what it
        // took. Several Absorb calls on one HitData instance each add what they took.
        private static HitData _hit;
        /// <summary>
        /// Running total for _hit. It resets when a different HitData arrives, and
        /// ApplyDamagePostfix consumes and clears it.
        /// </summary>
        private static float _absorbed;
        /// <summary>
        /// Set by SpawnPrefix for a matched number, read by Paint, and cleared by both SpawnPrefix
        /// and SpawnFinalizer.
        /// </summary>
        private static bool _paint;

        /// <summary>
        /// Set on the first exception in ApplyDamagePostfix. From then on, shield damage is neither
        /// added up nor queued until restart.
        /// </summary>
        private static bool _failed;

        private static void AbsorbPrefix(HitData __0, out float __state)
        {
            // Harmony passes this pre-Absorb total to the postfix through __state; a null hit
            // records 0.
            __state = __0 != null ? __0.GetTotalDamage() : 0f;
        }

        private static void AbsorbPostfix(HitData __0, float __state)
        {
            if (__0 == null || _on == null || !_on.Value || _failed)
            {
                return;
            }

            // Example: a total of 40 before Absorb and 25 after gives took = 15. A difference of
            // 0.001 or less, a NaN, or a hit that grew is ignored.
            float took = __state - __0.GetTotalDamage();
            if (took <= 0.001f || float.IsNaN(took))
            {
                return;
            }

            // The check is by reference, so a new HitData replaces the tracked one and throws away
            // any total left from a hit that never reached ApplyDamage.
            if (_hit != __0)
            {
                _hit = __0;
                _absorbed = 0f;
            }

            _absorbed += took;
        }

        private static void ApplyDamagePostfix(Character __instance, HitData __0, bool __1)
        {
            // Only the hit Absorb worked on gets past this check. The tracked state is then
            // cleared before any other check, so it cannot carry over into a later hit.
            if (_hit == null || __0 != _hit)
            {
                return;
            }

            float took = _absorbed;
            _hit = null;
            _absorbed = 0f;

            var me = Player.m_localPlayer;
            // __1 is ApplyDamage's first bool argument. A number is queued only when it is true
            // and the damaged character is the local player.
            if (!__1 || me == null || __instance != me || _failed)
            {
                return;
            }

            try
            {
                if (_shouldHandle != null
                    && !(bool)_shouldHandle.Invoke(null, new object[] { me, "Normal" }))
                {
                    return; // HP Barheim's own filter for who the pool applies to.
                }

                var point = __0.m_point;
                // A hit with no recorded point falls back to the player's top point.
                if (point == Vector3.zero)
                {
                    point = me.GetTopPoint();
                }

                // When more than 0.1 damage got through the shield, the shield number is lifted
                // 0.35 units up.
                if (__0.GetTotalDamage() > 0.1f)
                {
                    point += Vector3.up * 0.35f; // A hit that reached HP.
                }

                // Builds the Hit the pending list holds: damage type "Normal", MySelf true, and
                // the absorbed amount as its Value.
                var hit = Activator.CreateInstance(_hitType);
                _fTarget.SetValue(hit, me);
                _fPos.SetValue(hit, point);
                _fType.SetValue(hit, "Normal");
                _fValue.SetValue(hit, took);
                _fSelf.SetValue(hit, true);

                // If the pending field does not currently hold an IList, nothing is queued and
                // nothing is recorded in _wanted.
                if (!(_pending.GetValue(null) is IList list))
                {
                    return;
                }

                list.Add(hit);
                // SpawnPrefix recognises this number by its value and this 0.5 second window.
                _wanted.Add(new Wanted { Value = took, Until = Time.time + 0.5f });

                if (!_logged)
                {
                    _logged = true;
                    _log.LogInfo("Rune shield number: " + took.ToString("0.#") + " absorbed.");
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure turns the feature off instead of throwing out of
                // ApplyDamage.
                _failed = true;
                _log.LogError("Rune shield numbers failed and are off until restart: " + ex);
            }
        }

        private static bool _logged;

        /// <summary>
        /// Harmony binds c and damage by name from SpawnNumber's parameters. _paint is cleared
        /// first so an earlier match cannot colour an unrelated number. Expired entries are pruned
        /// even when the character is not the local player.
        /// </summary>
        private static void SpawnPrefix(Character c, float damage)
        {
            _paint = false;
            if (_wanted.Count == 0)
            {
                return;
            }

            float t = Time.time;
            _wanted.RemoveAll(w => w.Until < t);
            if (c == null || c != Player.m_localPlayer)
            {
                return;
            }

            for (int i = 0; i < _wanted.Count; i++)
            {
                // Values match within 0.001, so a queued 15 matches a spawned 15.0005. The first
                // match is consumed, so two equal queued numbers colour two spawns. If the setting
                // was turned off meanwhile, the entry is still consumed but not painted.
                if (Math.Abs(_wanted[i].Value - damage) < 0.001f)
                {
                    _wanted.RemoveAt(i);
                    _paint = _on.Value;
                    return;
                }
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception from SpawnNumber propagate; this
        /// finalizer only guarantees _paint is reset.
        /// </summary>
        private static Exception SpawnFinalizer(Exception __exception)
        {
            _paint = false;
            return __exception;
        }

        /// <summary>
        /// Runs as Emit's prefix with the colour passed by ref, and changes it only while a match
        /// is pending.
        /// </summary>
        private static void Paint(ref Color color)
        {
            if (_paint)
            {
                color = _color.Value;
            }
        }
    }
}
