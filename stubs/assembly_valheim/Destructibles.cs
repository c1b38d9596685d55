// Stand-in for Valheim's TreeBase, TreeLog, MineRock, MineRock5, Destructible and WearNTear: world objects a hit wears down.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // In these stubs health only drops by the raw total, with no resistances or tool tier
        // applied, and nothing breaks or is removed at zero, unlike the game's objects.
        m_health -= hit.GetTotalDamage();
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}
