// Stand-in for Hunter Legacy's bow handling: each frame the local player holds its bow, a secondary press fires the bow's secondary attack.
using System.Collections.Generic;
using UnityEngine;

namespace Hunter_Legacy
{
    public class BowAttack : MonoBehaviour
    {
        internal const string Bow = "BowHunterRecurve_DO";

        // The bows whose secondary attack went off, one entry per attack.
        public static readonly List<ItemDrop.ItemData> Secondary = new List<ItemDrop.ItemData>();

        private void Update()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held = player == null ? null : player.m_leftItem;
            if (held != null && held.m_dropPrefab != null && held.m_dropPrefab.name == Bow && BSU_Util.SecondaryPressedThisFrame())
                Secondary.Add(held);
        }
    }
}
