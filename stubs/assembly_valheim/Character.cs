// Stand-in for Valheim's Character: a creature with a name, faction, level and health that takes hits and shows their numbers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        PlayerSpawned
    }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public Transform m_eye;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;

    protected ZNetView m_nview;
    private float m_damageTaken;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_visible = true;

    // Virtual so Humanoid and Player extend it; every creature runs this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return m_name;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public float GetHealth()
    {
        return Mathf.Max(0f, m_health - m_damageTaken);
    }

    public bool IsDead()
    {
        return GetHealth() <= 0f;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    // Halfway between the feet and the eye.
    public Vector3 GetCenterPoint()
    {
        return m_eye != null ? (transform.position + m_eye.position) * 0.5f : transform.position;
    }

    public Vector3 GetTopPoint()
    {
        return m_eye != null ? m_eye.position : transform.position;
    }

    // The game routes the hit to the owner; here the owner is always this peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        ApplyDamage(hit, true, true, hit.GetSignificantModifier(m_damageModifiers));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = hit.GetTotalDamage();
        m_damageTaken += damage;
        if (showDamageText && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, damage, IsPlayer());
    }

    // Hidden characters keep their renderers switched off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        m_visible = visible;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            renderer.enabled = visible;
    }

    public bool IsVisible()
    {
        return m_visible;
    }

    // Only the local player's messages reach the screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this != Player.m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg);
    }
}
