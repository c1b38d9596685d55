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

    private static EnemyHud _instance;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public static EnemyHud instance
    {
        get { return _instance; }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (c != null && !m_huds.ContainsKey(c)) m_huds.Add(c, new HudData { m_character = c });
    }
}
