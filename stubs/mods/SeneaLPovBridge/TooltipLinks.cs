// Stand-in for the bridge's tooltip wiki links, which open only while Alt is held.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SeneaLUI.PovSkills
{
    public static class TooltipLinks
    {
        // Set when a link has asked the tooltip to close.
        public static bool _exitAsked;

        public static bool Alt
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
        }
    }
}
