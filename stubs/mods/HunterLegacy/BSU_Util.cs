// Stand-in for Hunter Legacy's bow utilities: whether the secondary attack was pressed this frame.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class BSU_Util
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SecondaryPressedThisFrame()
        {
            return Input.GetKeyDown(KeyCode.Mouse2);
        }
    }
}
