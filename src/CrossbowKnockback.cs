/*
 * Scales the knockback of crossbow and ballista projectiles according to two config options. Apply
 * binds the options, looks up Projectile.Setup, Turret.ShootProjectile and the m_attackForce field
 * by reflection, and patches whichever are found, logging a warning for any that are missing. The
 * prefix and finalizer on ShootProjectile raise and lower a shared counter around each turret
 * shot. The Setup postfix reads that counter to tell turret shots from hand-held ones, then
 * rewrites the force through reflection.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // "Crossbow and ballista knockback": scales the attack force a projectile
    // keeps after Projectile.Setup. Shots made while Turret.ShootProjectile
    // runs are counted as ballista shots. Every other shot is scaled when a
    // player (or no owner) fires it with the Crossbows skill. With the option
    // off the force becomes 0; on at strength 1 it is left alone.
    internal static class CrossbowKnockback
    {
        /// <summary>
        /// Both entries are read again on every Setup call, so changing them affects the next shot
        /// without re-patching.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<float> _strength;

        private static FieldInfo _force;
        /// <summary>
        /// Nonzero only while a ShootProjectile call is on the stack; every Setup running in that
        /// window is treated as a ballista shot.
        /// </summary>
        private static int _turretDepth;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _on = config.Bind("Combat", "Crossbow and ballista knockback", false,
                "Pushback that crossbow bolts (every weapon with the Crossbows skill), the game's ballista and Path of Valheiman's Ballista do to what they hit. Off: no pushback. Damage and stagger stay as they are. The machine that fires decides: the shooter for crossbows, the ballista's owner for ballistas. Applies to the next shot.");
            _strength = config.Bind("Combat", "Crossbow and ballista knockback strength", 1f,
                new ConfigDescription("Pushback multiplier while Crossbow and ballista knockback is on. 1 = the game's own, 0.5 = half, 2 = double.", new AcceptableValueRange<float>(0f, 3f)));

            var setup = AccessTools.DeclaredMethod(typeof(Projectile), "Setup", new[] {
                typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) });
            var shoot = AccessTools.DeclaredMethod(typeof(Turret), "ShootProjectile");
            _force = AccessTools.DeclaredField(typeof(Projectile), "m_attackForce");
            // The field type is checked because SetupPostfix casts the boxed value straight to
            // float.
            if (setup == null || _force == null || _force.FieldType != typeof(float))
            {
                log.LogWarning("Projectile.Setup or m_attackForce not found; [Combat] Crossbow and ballista knockback does nothing.");
                return;
            }

            if (shoot != null)
            {
                harmony.Patch(shoot,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(CrossbowKnockback), nameof(ShootPrefix))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(CrossbowKnockback), nameof(ShootFinalizer))));
            }
            else
            {
                log.LogWarning("Turret.ShootProjectile not found; the game's ballista keeps its knockback.");
            }

            var post = new HarmonyMethod(AccessTools.Method(typeof(CrossbowKnockback), nameof(SetupPostfix)));
            post.priority = Priority.Last; // run after every other mod's postfixes on Setup
            harmony.Patch(setup, postfix: post);
            log.LogInfo("Crossbow and ballista knockback follows [Combat] Crossbow and ballista knockback ("
                + (_on.Value ? "on, x" + _strength.Value : "off") + ").");
        }

        private static void ShootPrefix()
        {
            _turretDepth++;
        }

        /// <summary>
        /// Finalizers run even when ShootProjectile throws, so the counter still drops; returning
        /// the exception unchanged lets it propagate as before.
        /// </summary>
        private static Exception ShootFinalizer(Exception __exception)
        {
            // The guard keeps the counter from going below zero if a finalizer runs without its
            // matching prefix.
            if (_turretDepth > 0)
            {
                _turretDepth--;
            }
            return __exception;
        }

        private static void SetupPostfix(Projectile __instance, Character __0, HitData __3, ItemDrop.ItemData __4)
        {
            // On at strength 1 means the game's own force, so the field is left untouched; the
            // 0.001 tolerance absorbs float rounding from the config.
            if (_on.Value && Math.Abs(_strength.Value - 1f) < 0.001f)
            {
                return;
            }

            if (_turretDepth <= 0 && !Crossbow(__0, __3, __4))
            {
                return;
            }

            // For example, on at 0.5 turns a force of 40 into 20, while off turns it into 0.
            float mult = _on.Value ? Math.Max(0f, _strength.Value) : 0f;
            _force.SetValue(__instance, (float)_force.GetValue(__instance) * mult);
        }

        private static bool Crossbow(Character owner, HitData hit, ItemDrop.ItemData item)
        {
            // A null owner counts like a player, so ownerless shots can still be scaled.
            if (owner != null && !(owner is Player))
            {
                return false;
            }

            // Either the hit's skill or the weapon's shared skill being Crossbows qualifies the
            // shot.
            return (hit != null && hit.m_skill == Skills.SkillType.Crossbows)
                || (item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows);
        }
    }
}
