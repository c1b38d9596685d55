// Stand-in for Path of Valheiman's EnergyShield: the rune shield that takes damage from hits on the local player first.
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree
{
    public static class EnergyShield
    {
        // The local player's shield points.
        public static float Points;

        // Lowers every damage type of the hit alike; returns what the shield took.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Absorb(HitData hit)
        {
            float total = hit.GetTotalDamage();
            float take = Math.Min(Points, total);
            if (take <= 0f) return 0f;
            float keep = (total - take) / total;
            HitData.DamageTypes d = hit.m_damage;
            d.m_damage *= keep;
            d.m_blunt *= keep;
            d.m_slash *= keep;
            d.m_pierce *= keep;
            d.m_fire *= keep;
            d.m_frost *= keep;
            d.m_lightning *= keep;
            d.m_poison *= keep;
            d.m_spirit *= keep;
            hit.m_damage = d;
            Points -= take;
            return take;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        public static class Character_RPC_Damage_Shield
        {
            public static void Prefix(Character __instance, HitData __1)
            {
                if (__1 != null && __instance == Player.m_localPlayer)
                    Absorb(__1);
            }
        }
    }
}
