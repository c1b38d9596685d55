// Stand-in for HP Barheim's Path of Valheiman support: reads a creature's modifier mask by reflection, as 32 bits, and finds its icons.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HPBarheim.Config;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim.Compat
{
    public static class PathOfValheimanModifiers
    {
        private static bool _tried;
        private static bool _ready;
        private static MethodInfo _on;
        private static MethodInfo _icon;
        private static MethodInfo _maybe;
        private static Type _mod;

        public static int IconSet => HPConfig.ModifierIconSet.Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Bind()
        {
            _tried = true;
            Type mods = AccessTools.TypeByName("PassiveTree.RarityMods");
            _on = mods == null ? null : AccessTools.Method(mods, "On", new[] { typeof(Character) });
            _mod = _on == null ? null : _on.ReturnType;
            _icon = _mod == null ? null : AccessTools.Method(mods, "Icon", new[] { _mod });
            _maybe = AccessTools.Method("PassiveTree.UI.IconRegistry:Maybe", new[] { typeof(string) });
            _ready = _mod != null && _mod.IsEnum;
            return _ready;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ReadMask(Character c)
        {
            if (!_tried)
                Bind();
            if (!_ready || c == null)
                return 0;
            // HP Barheim keeps the mask in an int.
            return unchecked((int)Convert.ToInt64(_on.Invoke(null, new object[] { c })));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Sprites(int mask, Sprite[] buf, out int total)
        {
            total = 0;
            if (!_tried)
                Bind();
            if (!_ready || buf == null)
                return 0;
            int n = 0;
            for (int bit = 0; bit < 32; bit++)
            {
                if ((mask & (1 << bit)) == 0)
                    continue;
                object mod = Enum.ToObject(_mod, 1L << bit);
                Sprite s = IconSet == 0 ? ModifierIconSprite.GetPov(mod.ToString()) : PovIcon(mod);
                if (s == null)
                    continue;
                total++;
                if (n < buf.Length)
                    buf[n++] = s;
            }
            return n;
        }

        // A list of modifier names, such as "Swift, Armored", as a mask; returns how many were known.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ParseList(string list, out int mask)
        {
            mask = 0;
            if (!_tried)
                Bind();
            if (!_ready || string.IsNullOrEmpty(list))
                return 0;
            int count = 0;
            foreach (string name in list.Split(','))
            {
                try
                {
                    mask |= unchecked((int)Convert.ToInt64(Enum.Parse(_mod, name.Trim(), true)));
                    count++;
                }
                catch (ArgumentException)
                {
                }
            }
            return count;
        }

        private static Sprite PovIcon(object mod)
        {
            string name = _icon == null ? null : _icon.Invoke(null, new[] { mod }) as string;
            return name == null || _maybe == null ? null : _maybe.Invoke(null, new object[] { name }) as Sprite;
        }
    }
}
