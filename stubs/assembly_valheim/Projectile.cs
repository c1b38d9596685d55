// Stand-in for Valheim's Projectile: a shot that pushes what it hits by m_attackForce.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_attackForce;

    // A hit's push replaces the prefab's own force; without a hit the prefab's force stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (hitData != null) m_attackForce = hitData.m_pushForce;
    }
}
