// Stand-in for Path of Valheiman's Cartography: the passive that shares the explored map with players nearby.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class Cartography
    {
        // The mod's own pacing: one share per this many seconds at most.
        public static float Cooldown = 180f;
        public static int Ticks;
        public static int Shares;
        private static float _lastShare = float.NegativeInfinity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            Ticks++;
            if (Time.time - _lastShare < Cooldown) return;
            _lastShare = Time.time;
            Shares++;
        }
    }
}
