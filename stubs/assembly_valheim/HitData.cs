// Stand-in for Valheim's HitData: one hit's damage by type, where it landed, its push, skill and attacker, and how a target takes it.
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        VeryResistant,
        VeryWeak
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    // How a creature takes each damage type.
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    // The modifier the hit's number shows: that of the damage type dealing the most of it.
    public DamageModifier GetSignificantModifier(DamageModifiers modifiers)
    {
        float[] damage = { m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit };
        DamageModifier[] taken = { modifiers.m_blunt, modifiers.m_slash, modifiers.m_pierce, modifiers.m_fire, modifiers.m_frost, modifiers.m_lightning, modifiers.m_poison, modifiers.m_spirit };
        int most = 0;
        for (int i = 1; i < damage.Length; i++)
            if (damage[i] > damage[most]) most = i;
        return damage[most] > 0f ? taken[most] : DamageModifier.Normal;
    }
}
