/*
 * Adds a prefix to HPBarheim's DamageTextHook.Prefix that compares each incoming number with the
 * last 16 shown and suppresses an exact repeat. The hook's argument array is read at positions
 * given by the hook's own static index fields, which are read again on every call. Suppressed
 * repeats are counted and logged at most once every 10 minutes after the first.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// HP Barheim can show two damage numbers for one hit. This drops a number of the same type and
    /// text for the very same spot within 0.3 seconds. Off: every number shows. Numbers only, never
    /// the damage.
    /// </summary>
    internal static class RepeatedNumbers
    {
        private const float Window = 0.3f;

        /// <summary>
        /// Next slot of Recent to overwrite; it wraps at the array length, so the oldest entry is
        /// replaced first.
        /// </summary>
        private static int _next;

        private struct Shown
        {
            public int Type;
            public Vector3 Pos;
            public string Text;
            public float Time;
        }

        /// <summary>
        /// Ring of the last numbers shown; an entry with null Text is a slot not yet used.
        /// </summary>
        private static readonly Shown[] Recent = new Shown[16];

        private static FieldInfo _typeIndex;
        private static FieldInfo _posIndex;
        private static FieldInfo _textIndex;
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static int _dropped;
        private static float _reportAt;

        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            Type damageTextHook = AccessTools.TypeByName("HPBarheim.Patches.DamageTextHook");
            // Without the hook type no setting is bound.
            if (damageTextHook == null)
            {
                return;
            }
            _log = log;
            _enabled = config.Bind("HP Barheim", "Drop repeated damage numbers", true,
                "On: when the same number of the same kind arrives twice for the very same spot within 0.3 seconds, it shows once. Normal hits showed their number twice. Off: every number shows. Applies at once.");
            var prefix = AccessTools.Method(damageTextHook, "Prefix", new[] { typeof(object[]) });
            _typeIndex = AccessTools.Field(damageTextHook, "_iType");
            _posIndex = AccessTools.Field(damageTextHook, "_iPos");
            _textIndex = AccessTools.Field(damageTextHook, "_iText");
            if (prefix == null || _typeIndex == null || _posIndex == null || _textIndex == null)
            {
                log.LogError("HP Barheim's DamageTextHook.Prefix or its argument indexes not found. HP Barheim may have changed. Repeated damage numbers still show.");
                return;
            }
            harmony.Patch(prefix, prefix: new HarmonyMethod(AccessTools.Method(typeof(RepeatedNumbers), "DropRepeat")));
            log.LogInfo("HP Barheim shows a repeated damage number once.");
        }

        private static bool DropRepeat(object[] __0, ref bool __result)
        {
            if (!_enabled.Value || __0 == null)
            {
                return true;
            }
            // Any index outside the array, a position that is not a Vector3, or a null type lets
            // the number show unchecked.
            int type = (int)_typeIndex.GetValue(null);
            int pos = (int)_posIndex.GetValue(null);
            int text = (int)_textIndex.GetValue(null);
            if (type < 0 || pos < 0 || text < 0 || type >= __0.Length || pos >= __0.Length || text >= __0.Length || !(__0[pos] is Vector3) || __0[type] == null)
            {
                return true;
            }
            // Convert.ToInt32 reads the type whether it is boxed as an int or an enum.
            int kind = Convert.ToInt32(__0[type]);
            var at = (Vector3)__0[pos];
            var shown = __0[text] as string;
            float now = Time.time;
            // A repeat needs the same type and text, at most 0.3 s apart, at positions within 0.01
            // units (squared distance below 0.0001). Example: the same "12" of the same type at
            // the same point 0.1 s later is dropped, 0.4 s later it shows. A null text is stored
            // as "" and never matches a later null.
            for (int i = 0; i < Recent.Length; i++)
            {
                Shown previous = Recent[i];
                if (previous.Text != null && now - previous.Time <= Window && previous.Type == kind && previous.Text == shown
                    && (previous.Pos - at).sqrMagnitude < 0.0001f)
                {
                    Count(kind, shown, now);
                    // The hook reports false, and returning false keeps its body from running for
                    // this number.
                    __result = false;
                    return false;
                }
            }
            // Only numbers that show are recorded, so dropped repeats do not extend the window.
            Recent[_next] = new Shown
            {
                Type = kind,
                Pos = at,
                Text = shown ?? "",
                Time = now
            };
            _next = (_next + 1) % Recent.Length;
            return true;
        }

        /// <summary>
        /// Logs the first drop with its type and text, then a running total only when a drop comes
        /// at least 600 seconds after the last report.
        /// </summary>
        private static void Count(int type, string text, float now)
        {
            _dropped++;
            if (_dropped == 1)
            {
                _log.LogInfo("HP Barheim: a damage number came twice for the same spot (type " + type + ", \"" + text + "\") and was shown once. Repeats are counted here every 10 minutes.");
                _reportAt = now + 600f;
            }
            else if (now >= _reportAt)
            {
                _log.LogInfo("HP Barheim: " + _dropped + " repeated damage number(s) shown once so far.");
                _reportAt = now + 600f;
            }
        }
    }
}
