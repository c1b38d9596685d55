// Stand-in for Valheim's EnemyHud: the health bars over creatures, one entry per character shown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
    }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (c != null && !m_huds.ContainsKey(c)) m_huds.Add(c, new HudData { m_character = c });
    }
}
