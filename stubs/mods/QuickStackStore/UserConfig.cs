// Stand-in for Quick Stack Store's per-player settings: locked (favorited) items and slots, and trash flags.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public class UserConfig
    {
        private static readonly Dictionary<long, UserConfig> Configs = new Dictionary<long, UserConfig>();

        public readonly HashSet<string> FavoritedItems = new HashSet<string>();
        public readonly HashSet<Vector2i> FavoritedSlots = new HashSet<Vector2i>();
        public readonly HashSet<string> TrashFlaggedItems = new HashSet<string>();

        public static UserConfig GetPlayerConfig(long playerID)
        {
            UserConfig config;
            if (!Configs.TryGetValue(playerID, out config))
            {
                config = new UserConfig();
                Configs[playerID] = config;
            }
            return config;
        }

        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item)
        {
            return FavoritedItems.Contains(item.m_shared.m_name) || FavoritedSlots.Contains(item.m_gridPos);
        }

        // No rule here marks more than the flagged names, so both checks agree.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsItemNameConsideredTrashFlagged(ItemDrop.ItemData.SharedData itemData)
        {
            return IsItemNameLiterallyTrashFlagged(itemData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsItemNameLiterallyTrashFlagged(ItemDrop.ItemData.SharedData itemData)
        {
            return TrashFlaggedItems.Contains(itemData.m_name);
        }
    }
}
