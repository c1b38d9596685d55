// Stand-in for HP Barheim's own modifier icons: sprites by Path of Valheiman modifier name.
using System.Collections.Generic;
using UnityEngine;

namespace HPBarheim.Hud
{
    public static class ModifierIconSprite
    {
        public static readonly Dictionary<string, Sprite> Pov = new Dictionary<string, Sprite>();

        public static Sprite GetPov(string name)
        {
            Sprite sprite;
            return name != null && Pov.TryGetValue(name, out sprite) ? sprite : null;
        }
    }
}
