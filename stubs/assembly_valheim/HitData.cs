// Stand-in for Valheim's HitData: one hit's damage by type, where it landed, its push, skill and attacker.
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

    public DamageTypes m_damage;
    public Vector3 m_point;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }
}
