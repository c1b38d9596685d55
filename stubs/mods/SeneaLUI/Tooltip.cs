// Stand-in for SeneaL UI's tooltip: one panel that shows the tip of the hovered element.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SeneaLUI.Components
{
    public class Tip
    {
    }

    public static class Tooltip
    {
        private static RectTransform _anchor;
        private static Func<Tip> _provider;
        private static bool _shown;
        private static RectTransform _panel;

        // What the panel shows now: the shown element's tip, asked of its provider.
        public static Tip Current
        {
            get { return _shown && _provider != null ? _provider() : null; }
        }

        // The HUD hands the tooltip its panel, hidden until something is shown.
        public static void Build(RectTransform panel)
        {
            _panel = panel;
            panel.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show(RectTransform anchor, Func<Tip> provider, bool follow)
        {
            _anchor = anchor;
            _provider = provider;
            _shown = true;
            if (_panel != null)
            {
                _panel.gameObject.SetActive(true);
            }
        }

        // Only the element that opened the tooltip closes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Exit(RectTransform anchor)
        {
            if (anchor == _anchor)
            {
                Hide();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hide()
        {
            _anchor = null;
            _provider = null;
            _shown = false;
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }
        }
    }
}
