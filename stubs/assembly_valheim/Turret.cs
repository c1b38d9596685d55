// Stand-in for Valheim's Turret (the ballista): it fires its projectile from its eye.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public Transform m_eye;
    public GameObject m_projectile;
    public float m_shootVelocity = 50f;

    // A ballista shot has no owning character, hit data or weapon item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        if (m_projectile == null) return;
        Transform eye = m_eye != null ? m_eye : transform;
        GameObject shot = Instantiate(m_projectile, eye.position, eye.rotation);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(null, eye.forward * m_shootVelocity, 0f, null, null, null);
    }
}
