// Stand-in for Path of Valheiman's Cartography: the passive that shares the explored map with players nearby.
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class Cartography
    {
        public static int Ticks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            Ticks++;
        }
    }
}
