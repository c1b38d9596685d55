// Stand-in for BepInEx's KeyboardShortcut: a key and the modifier keys held with it, read through UnityEngine.Input.
using System;
using System.Linq;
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

        // As BepInEx writes it: key names joined by " + ", the main key first. A name that is no key throws.
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        // The main key goes down this frame while every modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && _modifiers.All(Input.GetKey);
        }
    }
}
