/*
 * Moves two bars from another mod, the MonolithGuardBar and BlightBar types, right after each of
 * their Update calls, and can fade a compass rig from a HUD mod while either bar shows. BarPostfix
 * calls Layout, which reads each bar's static instance, panel and shown fraction by reflection.
 * Layout then stacks the panels downward from HomeY, pushed lower by CompassRoom. ApplyCompass
 * patches the rig's Tick so that RigPrefix finds the compass rig and RigPostfix scales its
 * CanvasGroup alpha by _k. The internal Tick method eases _k and has to be called once per frame
 * for the fade to move. Both halves read _k, _compassRig and _compassSeen, so the space kept for
 * the compass shrinks as the compass fades.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // Path of Valheiman puts the monolith siege bar and the Blight Mist (Mist Mother)
    // bar at the same place, the top of the screen. They overlap whenever one
    // appears while the other is up.
    //
    // This re-places them after Path of Valheiman's own Update: the monolith on top
    // and the mist bar below while both are up, each on its own when alone, and
    // below SeneaL UI's compass when that is up at the top. Each slides in while it
    // appears.
    //
    // SeneaL UI's compass is drawn by a rig with a CanvasGroup; Tick() eases a factor
    // towards zero while either bar is up and back to one after, and the rig's
    // postfix multiplies the group's alpha by it.
    internal static class TopBars
    {
        private const string Section = "Path of Valheiman top bars";
        /// <summary>
        /// Used both to detect the HUD mod and as the first owner name passed to Placed.
        /// </summary>
        private const string SenealGuid = "seneaL.valheim.ui";

        // Path of Valheiman's own vertical placement for both bars, in pixels of a
        // 1080p screen.
        private const float HomeY = -30f;
        private const float Slide = 14f; // How far a bar rides below its resting line while appearing.

        private static ManualLogSource _log;

        private static ConfigEntry<bool> _stackOn;
        private static ConfigEntry<float> _gap;
        private static ConfigEntry<float> _belowCompass;
        private static ConfigEntry<bool> _hideCompass;

        // Monolith bar fields.
        private static FieldInfo _mOne, _mPanel, _mShown, _mTitle;
        // Blight Mist bar fields.
        private static FieldInfo _bOne, _bPanel, _bShown, _bTitle, _bShade;

        private static MethodInfo _placed; // SeneaLUI.Hud.ExtElements.Placed(name, element)
        /// <summary>
        /// MonolithPlaced caches its answer for one second of unscaled time; the -10 start makes
        /// the first call query it.
        /// </summary>
        private static float _placedAt = -10f;
        private static bool _placedCache;
        /// <summary>
        /// Records that stacking was on at the last Layout, so that turning it off puts the
        /// monolith panel back at HomeY once rather than every frame.
        /// </summary>
        private static bool _wasOn;
        private static bool _stackLogged;

        private static bool _seneal;

        // SeneaL UI compass fields.
        private static FieldInfo _rigElem, _rigOp, _rigGroup, _rigLayer, _compassField;
        private static object _compassElem;
        /// <summary>
        /// Found lazily by IsCompass. _compassSeen is the last unscaled time RigPrefix saw this rig
        /// tick.
        /// </summary>
        private static object _compassRig;
        private static float _compassSeen = -10f;
        /// <summary>
        /// Fade factor for the compass: 1 is fully shown and 0 is hidden. It also scales the space
        /// CompassRoom reserves.
        /// </summary>
        private static float _k = 1f;
        /// <summary>
        /// The compass stays hidden until this unscaled time; Tick pushes it forward while a bar
        /// shows.
        /// </summary>
        private static float _barsUntil = -10f;
        /// <summary>
        /// True only after ApplyCompass has patched the rig's Tick. Until then, Tick and the rig
        /// patches do nothing and CompassRoom keeps the full space.
        /// </summary>
        private static bool _compassReady;
        /// <summary>
        /// Set after RigPostfix has scaled the alpha, so that RigPrefix writes _op once more after
        /// _k is back at 1.
        /// </summary>
        private static bool _dirty;
        private static bool _hideLogged;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _stackOn = config.Bind(Section, "Stack the bars", true,
                "Path of Valheiman's monolith siege bar and Blight Mist (Mist Mother) bar are drawn one under " +
                "another at the top of the screen, with their titles on one line. When one goes away the " +
                "other moves up. Off: Path of Valheiman's own places. A place set for the monolith bar in " +
                "SeneaL UI's HUD editor wins. Applies at once.");
            _gap = config.Bind(Section, "Bar gap", 14f, new ConfigDescription(
                "Empty space between the stacked bars, in pixels of a 1080p screen.",
                new AcceptableValueRange<float>(0f, 100f)));
            _belowCompass = config.Bind(Section, "Space for the compass", 80f, new ConfigDescription(
                "How far the bars move down while SeneaL UI's compass is shown at the top, in pixels of a " +
                "1080p screen. Not used while the compass is hidden near a monolith or the mist.",
                new AcceptableValueRange<float>(0f, 400f)));
            _hideCompass = config.Bind(Section, "Hide compass near monolith and mist", true,
                "SeneaL UI's compass fades out while the monolith bar or the Blight Mist bar is shown and " +
                "comes back when you leave. Applies at once.");

            // Detection by plugin presence in the loaded plugin list.
            _seneal = Chainloader.PluginInfos.ContainsKey(SenealGuid);

            // Each half has its own try block, so a failure while patching the bars does not stop
            // the compass hiding from being patched.
            try
            {
                ApplyBars(harmony, log);
            }
            catch (Exception ex)
            {
                log.LogError("Could not apply the top bar stacking: " + ex);
            }

            if (!_seneal)
            {
                log.LogInfo("SeneaL UI is not installed; [Path of Valheiman top bars] Hide compass near " +
                            "monolith and mist does nothing.");
                return;
            }

            try
            {
                ApplyCompass(harmony, log);
            }
            catch (Exception ex)
            {
                log.LogError("Could not apply the compass hiding: " + ex);
            }
        }

        // --- bar placement -------------------------------------------------

        private static void ApplyBars(Harmony harmony, ManualLogSource log)
        {
            var monoType = AccessTools.TypeByName("PassiveTree.UI.MonolithGuardBar");
            var blightType = AccessTools.TypeByName("PassiveTree.UI.BlightBar");
            var monoUpdate = monoType != null
                ? AccessTools.Method(monoType, "Update") : null;
            var blightUpdate = blightType != null
                ? AccessTools.Method(blightType, "Update") : null;

            if (monoType != null)
            {
                _mOne = AccessTools.Field(monoType, "one");
                _mPanel = AccessTools.Field(monoType, "panel");
                _mShown = AccessTools.Field(monoType, "shown");
                _mTitle = AccessTools.Field(monoType, "title");
            }
            if (blightType != null)
            {
                _bOne = AccessTools.Field(blightType, "one");
                _bPanel = AccessTools.Field(blightType, "panel");
                _bShown = AccessTools.Field(blightType, "shown");
                _bTitle = AccessTools.Field(blightType, "title");
                _bShade = AccessTools.Field(blightType, "shade");
            }

            // Good needs a static instance field, a RectTransform panel and a float shown value. A
            // bar that fails the check has its instance field nulled below, so Layout and Shown
            // treat it as absent.
            bool mOk = monoUpdate != null && Good(_mOne, _mPanel, _mShown);
            bool bOk = blightUpdate != null && Good(_bOne, _bPanel, _bShown);
            if (!mOk && !bOk)
            {
                log.LogWarning("Path of Valheiman's monolith and Blight Mist bars were not found; " +
                               "[Path of Valheiman top bars] does nothing.");
                return;
            }
            if (!mOk)
            {
                _mOne = null;
                log.LogWarning("Path of Valheiman's monolith bar was not found; only the Blight Mist bar is placed.");
            }
            if (!bOk)
            {
                _bOne = null;
                log.LogWarning("Path of Valheiman's Blight Mist bar was not found; only the monolith bar is placed.");
            }

            var ext = AccessTools.TypeByName("SeneaLUI.Hud.ExtElements");
            // Optional: while _placed is null, MonolithPlaced returns false and the monolith panel
            // is always stacked.
            _placed = ext != null
                ? AccessTools.Method(ext, "Placed", new[] { typeof(string), typeof(string) })
                : null;

            // The same postfix goes on both Update methods, so Layout runs after each bar's
            // Update. A repeated run is harmless because Put and NoWrap write only on change.
            var post = new HarmonyMethod(AccessTools.Method(typeof(TopBars), nameof(BarPostfix)));
            if (mOk)
            {
                harmony.Patch(monoUpdate, postfix: post);
            }
            if (bOk)
            {
                harmony.Patch(blightUpdate, postfix: post);
            }

            log.LogInfo("Path of Valheiman's monolith and Blight Mist bars follow "
                        + "[Path of Valheiman top bars].");
        }

        private static bool Good(FieldInfo one, FieldInfo panel, FieldInfo shown)
        {
            return one != null && one.IsStatic && panel != null && panel.FieldType == typeof(RectTransform)
                && shown != null && shown.FieldType == typeof(float);
        }

        // Never throws into Path of Valheiman's Update.
        private static void BarPostfix()
        {
            try
            {
                Layout();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown into the bar's Update; instead the setting itself
                // is switched off.
                _stackOn.Value = false;
                _log.LogError("Top bar stacking failed and was switched off: " + ex);
            }
        }

        private static void Layout()
        {
            var mono = _mOne != null ? _mOne.GetValue(null) as Component : null;
            var blight = _bOne != null ? _bOne.GetValue(null) as Component : null;
            var monoRt = mono != null ? _mPanel.GetValue(mono) as RectTransform : null;
            var blightRt = blight != null ? _bPanel.GetValue(blight) as RectTransform : null;

            // When stacking is off, the panels stay where the bars' own Update left them, except
            // that the monolith panel is put back at HomeY once.
            if (!_stackOn.Value)
            {
                if (_wasOn)
                {
                    _wasOn = false;
                    // Path of Valheiman's own placement, so it is back where it was.
                    if (monoRt != null && !MonolithPlaced())
                    {
                        Put(monoRt, HomeY);
                    }
                }
                return;
            }
            _wasOn = true;

            // Clamped to 0..1 and used as the slide-in fraction: 0 places the bar Slide pixels
            // below its line, and 1 places it on the line. An absent bar counts as 0.
            float mShown = monoRt != null ? Mathf.Clamp01((float)_mShown.GetValue(mono)) : 0f;
            float bShown = blightRt != null ? Mathf.Clamp01((float)_bShown.GetValue(blight)) : 0f;

            // Example: with CompassRoom at 1 and a 80 pixel space, top = -30 - 80 = -110. As _k
            // eases to 0, top rises back to -30.
            float top = HomeY - Mathf.Max(0f, _belowCompass.Value) * CompassRoom();
            float gap = Mathf.Max(0f, _gap.Value);

            // When MonolithPlaced reports a placement, the monolith panel is not moved and takes
            // no room, so the mist bar takes the top line.
            if (monoRt != null && !MonolithPlaced())
            {
                Put(monoRt, top - (1f - mShown) * Slide);
                // Titles kept on one line.
                NoWrap(_mTitle, mono);
                // With a panel 40 high, a gap of 14 and mShown 0.5, the mist bar's line moves down
                // by 27. As the monolith fades out, the mist bar therefore rises smoothly.
                top -= (monoRt.rect.height + gap) * mShown;
            }
            if (blightRt != null)
            {
                Put(blightRt, top - (1f - bShown) * Slide);
                NoWrap(_bTitle, blight);
                NoWrap(_bShade, blight);
            }

            if (!_stackLogged && mShown > 0.5f && bShown > 0.5f)
            {
                _stackLogged = true;
                _log.LogInfo("Monolith and Blight Mist bars stacked, gap " + gap + " px.");
            }
        }

        private static void Put(RectTransform rt, float y)
        {
            var p = rt.anchoredPosition;
            // Writes only when y is off by more than 0.01 or x is not zero, so an unchanged layout
            // does not touch the RectTransform every frame; x is always set to 0.
            if (Mathf.Abs(p.y - y) > 0.01f || Mathf.Abs(p.x) > 0.01f)
            {
                rt.anchoredPosition = new Vector2(0f, y);
            }
        }

        private static void NoWrap(FieldInfo f, object inst)
        {
            if (f != null)
            {
                var t = f.GetValue(inst) as TMP_Text;
                // Changes the wrapping mode only when it differs, for the same reason.
                if (t != null && t.textWrappingMode != TextWrappingModes.NoWrap)
                {
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
        }

        private static bool MonolithPlaced()
        {
            if (_placed == null)
            {
                return false;
            }

            float now = Time.unscaledTime;
            // The reflected calls run at most once per second of unscaled time; between them the
            // cached answer is returned.
            if (now - _placedAt > 1f)
            {
                _placedAt = now;
                try
                {
                    // Placed under SeneaL UI's guid, else under Path of Valheiman's.
                    _placedCache = (bool)_placed.Invoke(null, new object[] { SenealGuid, "pov.monolith" })
                        || (bool)_placed.Invoke(null, new object[] { "treextr.pathofvalheiman", "pov.monolith" });
                }
                catch (Exception)
                {
                    _placedCache = false;
                    _placed = null; // Stop asking; the stacking itself carries on.
                }
            }
            return _placedCache;
        }

        // How much of the compass space is used, as a fraction of [Space for the compass].
        private static float CompassRoom()
        {
            // The result is a 0..1 fraction that Layout multiplies by the configured compass
            // space.
            if (!_seneal)
            {
                return 0f; // Not installed: nothing else is up there.
            }
            if (!_compassReady)
            {
                return 1f; // SeneaL UI present but compass unknown: keep the full space.
            }

            // Tick() eases the compass away while either bar is up, so the space is
            // freed; it returns when the bars go away.

            if (_compassRig == null || Time.unscaledTime - _compassSeen > 1f)
            {
                return 0f; // The compass has not been drawn lately: nothing is up.
            }

            // If the rig's Layer exists but is inactive in the hierarchy, the compass is not
            // drawn, so no space is kept.
            var layer = _rigLayer != null ? _rigLayer.GetValue(_compassRig) as Component : null;
            if (layer != null && !layer.gameObject.activeInHierarchy)
            {
                return 0f;
            }
            // A _k between 0 and 1 keeps partial space that follows the fade.
            return _k;
        }

        // --- compass hiding ------------------------------------------------

        private static void ApplyCompass(Harmony harmony, ManualLogSource log)
        {
            var rigType = AccessTools.TypeByName("SeneaLUI.Hud.ElemRig");
            var prefsType = AccessTools.TypeByName("SeneaLUI.Core.Prefs");
            var tick = rigType != null
                ? AccessTools.Method(rigType, "Tick", new[] { typeof(bool) })
                : null;
            _compassField = prefsType != null ? AccessTools.Field(prefsType, "Compass") : null;

            if (rigType != null)
            {
                _rigElem = AccessTools.Field(rigType, "E");
                _rigOp = AccessTools.Field(rigType, "_op");
                _rigGroup = AccessTools.Field(rigType, "_group");
                _rigLayer = AccessTools.Field(rigType, "Layer");
            }

            // The types are checked because RigPrefix writes a float into _op and RigPostfix casts
            // _group to CanvasGroup. On any mismatch nothing is patched and _compassReady stays
            // false.
            if (tick == null || _compassField == null || !_compassField.IsStatic
                || _rigElem == null || _rigOp == null || _rigOp.FieldType != typeof(float)
                || _rigGroup == null || _rigGroup.FieldType != typeof(CanvasGroup))
            {
                log.LogWarning("SeneaL UI's compass was not found; [Path of Valheiman top bars] " +
                               "Hide compass near monolith and mist does nothing.");
                return;
            }

            harmony.Patch(tick,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(TopBars), nameof(RigPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(TopBars), nameof(RigPostfix))));
            _compassReady = true;
            log.LogInfo("SeneaL UI's compass follows [Path of Valheiman top bars] Hide compass near "
                        + "monolith and mist.");
        }

        // Rigs other than the compass pass through untouched.
        private static bool IsCompass(object rig)
        {
            // Once the compass rig is known, other rigs are rejected quickly while the compass has
            // ticked within the last second. After a second without it, rigs are checked again so
            // that a rebuilt compass rig is found.
            if (_compassRig != null)
            {
                if (rig == _compassRig)
                {
                    return true;
                }
                if (Time.unscaledTime - _compassSeen < 1f)
                {
                    return false;
                }
            }

            // The compass element comes from the static Prefs field and is cached; while it is
            // null, no rig matches and the field is read again on the next call.
            if (_compassElem == null)
            {
                _compassElem = _compassField.GetValue(null);
                if (_compassElem == null)
                {
                    return false;
                }
            }

            // A reference comparison of the rig's E field with the compass element identifies the
            // compass rig.
            if (_rigElem.GetValue(rig) == _compassElem)
            {
                _compassRig = rig;
                return true;
            }
            return false;
        }

        private static void RigPrefix(object __instance)
        {
            if (!_compassReady || !IsCompass(__instance))
            {
                return;
            }

            _compassSeen = Time.unscaledTime;
            // _op is set to NaN before Tick runs on every fading tick, and once more after _k has
            // returned to 1 while _dirty is still set.
            if (_k < 0.999f)
            {
                _rigOp.SetValue(__instance, float.NaN);
            }
            else if (_dirty)
            {
                _rigOp.SetValue(__instance, float.NaN);
            }
        }

        private static void RigPostfix(object __instance)
        {
            // Only the rig that IsCompass accepted in the prefix gets past this check.
            if (__instance != _compassRig)
            {
                return;
            }

            // At full visibility the alpha Tick produced is left as it is, and clearing _dirty
            // stops further _op writes.
            if (_k >= 0.999f)
            {
                _dirty = false;
                return;
            }

            var group = _rigGroup.GetValue(__instance) as CanvasGroup;
            if (group != null)
            {
                // Scales the alpha Tick just set; for example, an alpha of 1 with _k at 0.5 gives
                // 0.5.
                group.alpha *= _k;
            }
            _dirty = true;
        }

        internal static void Tick()
        {
            if (!_compassReady)
            {
                return;
            }

            float now = Time.unscaledTime;
            // While hiding is enabled and a bar shows more than 0.05, the hold is pushed one
            // second ahead, so the compass stays hidden for a second after the bars leave.
            if (_hideCompass.Value && BarsUp())
            {
                _barsUntil = now + 1f;
            }

            // Eased rather than snapped.
            bool want = _hideCompass.Value && now < _barsUntil;
            // _k moves 4 per second, so a full fade takes a quarter second; at 60 fps each frame
            // moves it about 0.067. Turning the setting off sets want to false, and _k eases back
            // to 1.
            _k = Mathf.MoveTowards(_k, want ? 0f : 1f, Time.unscaledDeltaTime * 4f);
            if (want && !_hideLogged)
            {
                _hideLogged = true;
                _log.LogInfo("SeneaL UI's compass hidden while the monolith or Blight Mist bar is shown.");
            }
        }

        private static bool BarsUp()
        {
            // The 0.05 threshold stops a nearly faded-out bar from counting as shown.
            return Shown(_mOne, _mShown) > 0.05f || Shown(_bOne, _bShown) > 0.05f;
        }

        private static float Shown(FieldInfo one, FieldInfo shown)
        {
            if (one == null || shown == null)
            {
                return 0f;
            }

            // The cast to UnityEngine.Object makes the null check use Unity's equality, so a
            // destroyed bar reads as 0.
            var bar = one.GetValue(null) as UnityEngine.Object;
            if (bar == null)
            {
                return 0f;
            }
            return (float)shown.GetValue(bar);
        }
    }
}
