// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifier keys, read through UnityEngine.Input.
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        // default(KeyboardShortcut) has no array.
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
                return false;
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier))
                    return false;
            }
            return true;
        }
    }
}
