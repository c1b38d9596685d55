// Stand-in for SeneaL UI's HUD editor list of other mods' elements the player has placed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SeneaLUI.Hud
{
    public static class ExtElements
    {
        // Keys are "guid/name" of each placed element.
        public static readonly HashSet<string> Layout = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Placed(string guid, string name)
        {
            return Layout.Contains(guid + "/" + name);
        }
    }
}
