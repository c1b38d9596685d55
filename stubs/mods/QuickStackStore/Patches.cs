// Stand-in for Quick Stack Store's take all and stack all prefixes, which do the mod's move instead of the game's.
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class TakeAllPatch
    {
        // Returning false skips the game's own take all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ContextSensitiveTakeAll(Container __instance)
        {
            StoreTakeAllModule.TakeAllItemsInOrder(Player.m_localPlayer, __instance);
            return false;
        }
    }

    public static class StackAllPatch
    {
        // Returning false skips the game's own stack all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ContainerStackAllPatch(Container __instance)
        {
            Player player = Player.m_localPlayer;
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            QuickStackModule.QuickStackIntoThisContainer(config, QuickStackModule.Candidates(config, player.GetInventory()),
                player.GetInventory(), __instance.GetInventory());
            return false;
        }
    }
}
