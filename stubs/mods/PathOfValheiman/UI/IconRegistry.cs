// Stand-in for Path of Valheiman's IconRegistry: icons loaded by name, when the mod has them.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class IconRegistry
    {
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Sprite Maybe(string name)
        {
            Sprite s;
            return name != null && Icons.TryGetValue(name, out s) ? s : null;
        }
    }
}
