using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes;

// Talent, item and rune tooltips wear the bridge's wiki links, but their
// links open only while the mouse sits over them — and a tooltip holds
// position while Alt is held, so the links could never be reached. A tap on
// Alt latches the tooltip: it keeps following the original once Alt is let
// go, and closes again when the mouse leaves both the hovered element and the
// tooltip itself, on a click elsewhere, Escape or the inventory closing.
internal static class SenealPovUi
{
    /// <summary>
    /// Must equal the plugin's GUID as listed in Chainloader.PluginInfos.
    /// </summary>
    internal const string BridgeGuid = "avesatanas.senealui.povskills";
    private const string SenealGuid = "seneaL.valheim.ui";
    private const string Section = "SeneaL UI";

    private static ManualLogSource _log = null!;
    private static ConfigEntry<bool> _pinOn = null!;

    // Tooltip's internals, reached without referencing SeneaL UI itself.
    private static System.Reflection.FieldInfo? _tAnchor, _tProvider, _tShown, _tPanel;
    private static System.Reflection.MethodInfo? _tHide;
    /// <summary>
    /// Optional: it is not among the required members, and without it Release(false) only skips
    /// resetting this flag.
    /// </summary>
    private static System.Reflection.FieldInfo? _exitAsked;
    private static System.Reflection.MethodInfo? _typed;
    /// <summary>
    /// Set only once every patch has been applied; until then Tick does nothing.
    /// </summary>
    private static bool _pinReady;

    private static bool _latched;
    private static bool _entered;
    private static RectTransform? _latchAnchor;
    /// <summary>
    /// Restored to the tooltip on release, but only while the tooltip still shows the pinned
    /// anchor.
    /// </summary>
    private static Delegate? _origProvider;
    private static object? _last;

    internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        _log = log;
        _pinOn = config.Bind(Section,
            "Pin item tooltip with Alt", true,
            "A tap on Alt over an item tooltip keeps it open, so the pointer can move into it and show the " +
            "underlined words (SeneaL PoV Bridge wiki links). It closes when the pointer leaves it, on a " +
            "click outside it, on Escape or when the inventory closes. Off: the tooltip stays only while " +
            "Alt is held. Applies at once.");
        if (!Chainloader.PluginInfos.ContainsKey(SenealGuid))
        {
            log.LogInfo("SeneaL UI is not installed; [SeneaL UI] Pin item tooltip with Alt does nothing.");
            return;
        }
        if (!Chainloader.PluginInfos.ContainsKey(BridgeGuid))
        {
            log.LogInfo("SeneaL PoV Bridge is not installed; [SeneaL UI] Pin item tooltip with Alt does nothing.");
            return;
        }
        // Any failure leaves _pinReady false, so Tick and the patches' state stay idle.
        try
        {
            ApplyPin(harmony, log);
        }
        catch (Exception ex)
        {
            log.LogError("Could not apply the item tooltip pin: " + ex);
        }
    }

    private static void ApplyPin(Harmony harmony, ManualLogSource log)
    {
        var tooltip = AccessTools.TypeByName("SeneaLUI.Components.Tooltip");
        var tipType = AccessTools.TypeByName("SeneaLUI.Components.Tip");
        var links = AccessTools.TypeByName("SeneaLUI.PovSkills.TooltipLinks");
        if (tooltip == null || tipType == null || links == null)
        {
            log.LogWarning("SeneaL UI's tooltip or the bridge's wiki links were not found; [SeneaL UI] Pin item tooltip with Alt does nothing.");
            return;
        }
        _tAnchor = AccessTools.Field(tooltip, "_anchor");
        _tProvider = AccessTools.Field(tooltip, "_provider");
        _tShown = AccessTools.Field(tooltip, "_shown");
        _tPanel = AccessTools.Field(tooltip, "_panel");
        _tHide = AccessTools.Method(tooltip, "Hide", Type.EmptyTypes);
        // Tip is found only at runtime, so the Func<Tip> parameter type is built by reflection.
        var showM = AccessTools.Method(tooltip, "Show",
            new[] { typeof(RectTransform), typeof(Func<>).MakeGenericType(tipType), typeof(bool) });
        var exitM = AccessTools.Method(tooltip, "Exit", new[] { typeof(RectTransform) });
        var altM = AccessTools.Method(links, "get_Alt");
        _exitAsked = AccessTools.Field(links, "_exitAsked");
        if (_tAnchor == null || _tProvider == null || _tShown == null || _tPanel == null
            || _tHide == null || showM == null || exitM == null || altM == null)
        {
            log.LogWarning("SeneaL UI's tooltip has changed; [SeneaL UI] Pin item tooltip with Alt does nothing.");
            return;
        }
        // The provider field holds a Func<Tip>, so the wrapper must be closed over Tip to be
        // assignable to it.
        _typed = AccessTools.Method(typeof(SenealPovUi), nameof(Typed)).MakeGenericMethod(tipType);
        harmony.Patch(showM, prefix: new HarmonyMethod(AccessTools.Method(typeof(SenealPovUi), nameof(ShowPrefix))));
        harmony.Patch(exitM, prefix: new HarmonyMethod(AccessTools.Method(typeof(SenealPovUi), nameof(ExitPrefix))));
        harmony.Patch(altM, postfix: new HarmonyMethod(AccessTools.Method(typeof(SenealPovUi), nameof(AltPostfix))));
        _pinReady = true;
        log.LogInfo("Item tooltips follow [SeneaL UI] Pin item tooltip with Alt.");
    }

    /// <summary>
    /// Input.GetKeyDown is true only on the frame of the press, so a tap is seen only if this runs
    /// on that frame.
    /// </summary>
    internal static void Tick()
    {
        if (!_pinReady)
        {
            return;
        }
        // Turning the setting off while pinned also hides the pinned tooltip.
        if (!_pinOn.Value)
        {
            Release(_latched);
            return;
        }
        if (!_latched)
        {
            if ((Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))
                && InventoryGui.IsVisible())
            {
                TryLatch();
            }
            return;
        }
        var anchor = _tAnchor!.GetValue(null) as RectTransform;
        // When the inventory closes or the tooltip moves to another element, the pin ends without
        // Hide, since the tooltip is no longer the pinned one.
        if (!InventoryGui.IsVisible() || anchor == null || anchor != _latchAnchor
            || !anchor.gameObject.activeInHierarchy)
        {
            Release(false);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Release(true);
            return;
        }
        var mouse = (Vector2)Input.mousePosition;
        var anchorRect = ScreenRect(anchor);
        var panel = _tPanel!.GetValue(null) as RectTransform;
        // Without an active panel, the anchor's rectangle stands in for it.
        var panelRect = panel != null && panel.gameObject.activeInHierarchy ? ScreenRect(panel) : anchorRect;
        bool overPanel = Inside(panelRect, mouse, 4f);
        if (overPanel)
        {
            _entered = true;
        }
        if (MouseDown() && !overPanel)
        {
            // A click on the hovered element is a selection: Hide alone does
            // not notify EquipmentUI or ResourcesUI, so leave it to the game
            // and let its own exit run.
            Release(!Inside(anchorRect, mouse, 0f));
            return;
        }
        // Until the pointer reaches the tooltip, closing while it sits on the
        // hovered element can only be the ghost exit, which the link's own
        // timer cancels one frame later; only leaving both for good closes.
        if (!(_entered ? Inside(panelRect, mouse, 24f) : Inside(Union(anchorRect, panelRect), mouse, 24f)))
        {
            // Hide only when the pointer is off the hovered element as well; over it, the game's
            // own hover keeps or closes the tooltip.
            Release(!Inside(anchorRect, mouse, 0f));
        }
    }

    private static void TryLatch()
    {
        var anchor = _tAnchor!.GetValue(null) as RectTransform;
        var provider = _tProvider!.GetValue(null) as Delegate;
        // A pin needs a shown tooltip with both an anchor and a provider.
        if (anchor == null || provider == null || !(bool)_tShown!.GetValue(null))
        {
            return;
        }
        _latchAnchor = anchor;
        _origProvider = provider;
        _last = null;
        _entered = false;
        _latched = true;
        _tProvider.SetValue(null, _typed!.Invoke(null, new object[] { provider }));
    }

    private static void Release(bool hide)
    {
        // Nothing happens when not pinned, so this can be called every frame while the setting is
        // off.
        if (!_latched)
        {
            return;
        }
        _latched = false;
        _entered = false;
        var anchor = _tAnchor!.GetValue(null) as RectTransform;
        if (anchor != null && anchor == _latchAnchor && _origProvider != null)
        {
            _tProvider!.SetValue(null, _origProvider);
        }
        _latchAnchor = null;
        _origProvider = null;
        _last = null;
        // Hiding is asked only when nothing else will close the tooltip. Otherwise the tooltip is
        // left to the game, and only the bridge's _exitAsked flag is reset.
        if (hide)
        {
            try
            {
                _tHide!.Invoke(null, null);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not hide the pinned tooltip: " + ex.Message);
            }
        }
        else if (_exitAsked != null)
        {
            _exitAsked.SetValue(null, false);
        }
    }

    // The tooltip only reads a provider's result for its text and size, so the
    // last tip is handed back as it was: a fresh build takes frames to settle,
    // and each frame of that settling would visibly step the tooltip.
    private static Func<T> Typed<T>(Func<T> original) where T : class
    {
        return () =>
        {
            // The first call after a pin always builds a tip.
            if (_last == null || FollowOriginal())
            {
                T result = null!;
                // A throwing provider keeps the previous tip. If the very first build fails, the
                // tooltip gets null.
                try
                {
                    result = original();
                }
                catch (Exception)
                {
                }
                if (result != null)
                {
                    _last = result;
                }
            }
            return _last as T;
        };
    }

    // Follow the original while Alt is held over the pinned element, so a
    // changed rune tier shows at once; otherwise the last tip is kept.
    private static bool FollowOriginal()
    {
        if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || _latchAnchor == null)
        {
            return false;
        }
        return Inside(ScreenRect(_latchAnchor), (Vector2)Input.mousePosition, 0f);
    }

    /// <summary>
    /// While pinned, a Show for another element is skipped, so the tooltip stays on the pinned one.
    /// </summary>
    private static bool ShowPrefix()
    {
        return !Holding();
    }

    private static bool ExitPrefix()
    {
        return !Holding();
    }

    /// <summary>
    /// The bridge's Alt reads true while pinned, so its links behave as if Alt were still held.
    /// </summary>
    private static void AltPostfix(ref bool __result)
    {
        if (_latched)
        {
            __result = true;
        }
    }

    // A click that lands on the panel keeps the pin; any other click releases
    // it and lets the game's own show or exit run.
    private static bool Holding()
    {
        if (!_latched)
        {
            return false;
        }
        if (MouseDown())
        {
            var panel = _tPanel!.GetValue(null) as RectTransform;
            // A missing panel counts as a click outside it.
            if (panel == null || !Inside(ScreenRect(panel), (Vector2)Input.mousePosition, 4f))
            {
                Release(false);
                return false;
            }
        }
        return true;
    }

    private static bool MouseDown()
    {
        return Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);
    }

    /// <summary>
    /// Reused by every ScreenRect call, so rectangles are not allocated each frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// GetWorldCorners puts bottom-left at index 0 and top-right at index 2. Overlay canvases map
    /// to screen with a null camera. Min and max keep the rectangle valid if the element is
    /// flipped.
    /// </summary>
    private static Rect ScreenRect(RectTransform rt)
    {
        rt.GetWorldCorners(Corners);
        Camera? cam = null;
        var canvas = rt.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas = canvas.rootCanvas;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.worldCamera;
            }
        }
        var a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
        var b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    private static Rect Union(Rect a, Rect b)
    {
        return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
    }

    /// <summary>
    /// The margin is in screen pixels and the edges count as inside.
    /// </summary>
    private static bool Inside(Rect r, Vector2 p, float margin)
    {
        return p.x >= r.xMin - margin && p.x <= r.xMax + margin
               && p.y >= r.yMin - margin && p.y <= r.yMax + margin;
    }
}
