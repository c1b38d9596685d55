/*
 * Tones down the Runic Anvil's ward flash and keeps the anvil's light from climbing. Three hooks
 * reach the effect. A transpiler swaps the Instantiate calls inside Anvil.Make for Spawn. A prefix
 * on AnvilLook.Flash scales its power and resets the light. A postfix on ZNetScene.CreateObject
 * tones ward effects built from a ZDO that appear beside a known anvil. Anvil positions come from
 * a postfix on AnvilLook.Start, which fills the shared Anvils list that Created reads and prunes.
 * Apply must run first, because Spawn, Flash and Created read the strength entry it binds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    // A Runic Anvil casts a warding flash every time you put an item in, and its light builds
    // up with each one. The flash follows a strength setting, and the light is reset to a
    // steady level for its stage each time, so it no longer builds up.
    internal static class AnvilFlash
    {
        // The flash is the ward effect.
        private const string WardFx = "fx_guardstone";

        // How high over the anvil the effect is spawned, and how near it must be.
        private const float FxHeight = 0.85f;
        /// <summary>
        /// A ward effect counts as an anvil's only when it lies closer than this to the point
        /// FxHeight above that anvil.
        /// </summary>
        private const float NearAnvil = 1.5f;

        // The anvil's steady light: a base intensity and a step for each stage shown.
        private const float SteadyIntensity = 0.35f;
        /// <summary>
        /// Flash sets the light to SteadyIntensity plus SteadyPerStage for each shown stage: 0
        /// stages give 0.35, and 3 give 0.35 + 0.66 = 1.01.
        /// </summary>
        private const float SteadyPerStage = 0.22f;

        /// <summary>
        /// Read on every flash and spawn, so a changed config value takes effect without a restart;
        /// it is null until Apply binds it.
        /// </summary>
        private static ConfigEntry<float> _strength;
        /// <summary>
        /// Fields of AnvilLook used by FlashPrefix; Glow is read without an instance.
        /// </summary>
        private static FieldInfo _light;
        private static FieldInfo _shown;
        private static FieldInfo _glow;
        /// <summary>
        /// Optional fields on the game's LightFlicker and LightLod; Tone skips the matching step
        /// when either is null.
        /// </summary>
        private static FieldInfo _flickerBase;
        private static FieldInfo _lodRange;
        /// <summary>
        /// Holds every AnvilLook that has run Start; destroyed entries stay until Created meets
        /// them and removes them.
        /// </summary>
        private static readonly List<Component> Anvils = new List<Component>();
        /// <summary>
        /// Counts the Instantiate calls the transpiler replaced; it is set while harmony.Patch
        /// runs, so the log line at the end of Apply reports the real number.
        /// </summary>
        private static int _replaced;

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            Type anvil = AccessTools.TypeByName("PassiveTree.RunicCraft.Anvil");
            Type look = AccessTools.TypeByName("PassiveTree.RunicCraft.AnvilLook");
            MethodInfo make = anvil == null ? null : AccessTools.Method(anvil, "Make");
            MethodInfo flash = look == null ? null : AccessTools.Method(look, "Flash");
            MethodInfo started = look == null ? null : AccessTools.Method(look, "Start");
            MethodInfo create = AccessTools.Method(typeof(ZNetScene), "CreateObject",
                new[] { typeof(ZDO) });
            _light = look == null ? null : AccessTools.Field(look, "light");
            _shown = look == null ? null : AccessTools.Field(look, "shown");
            _glow = look == null ? null : AccessTools.Field(look, "Glow");
            // All seven lookups are required; if any is missing, nothing is patched and no config
            // entry is bound.
            if (make == null || flash == null || started == null || create == null
                || _light == null || _shown == null || _glow == null)
            {
                log.LogWarning("Runic Anvil flash: Path of Valheiman's anvil effects have changed; nothing changed.");
                return;
            }

            // Allowed range is 0 to 1 and the default is 0.35; Tone clamps the value again, and
            // FlashPrefix multiplies by it as it stands.
            _strength = config.Bind("Path of Valheiman", "Runic Anvil flash strength", 0.35f,
                new ConfigDescription("Strength of the ward-like flash and the light pulse when you"
                    + " forge, upgrade, repair or put items in at a Runic Anvil. 1: Path of"
                    + " Valheiman's own look. 0: no flash, only the sparks and sounds. Whatever the"
                    + " value, the anvil's light no longer builds up with every item put in."
                    + " Applies at once.", new AcceptableValueRange<float>(0f, 1f)));
            _flickerBase = AccessTools.Field(typeof(LightFlicker), "m_baseIntensity");
            _lodRange = AccessTools.Field(typeof(LightLod), "m_baseRange");

            harmony.Patch(make,
                transpiler: new HarmonyMethod(typeof(AnvilFlash).GetMethod("Transpiler",
                    BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(flash,
                prefix: new HarmonyMethod(typeof(AnvilFlash).GetMethod("FlashPrefix",
                    BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(started,
                postfix: new HarmonyMethod(typeof(AnvilFlash).GetMethod("AnvilStarted",
                    BindingFlags.NonPublic | BindingFlags.Static)));
            harmony.Patch(create,
                postfix: new HarmonyMethod(typeof(AnvilFlash).GetMethod("Created",
                    BindingFlags.NonPublic | BindingFlags.Static)));
            log.LogInfo("Runic Anvil flash follows [Path of Valheiman] Runic Anvil flash strength"
                + " (" + _replaced + " of 2 spawns caught).");
        }

        /// <summary>
        /// Swaps each three-argument Instantiate call that returns GameObject for a call to Spawn,
        /// which takes the same arguments and returns the same type, so the stack around the call
        /// is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo spawn = typeof(AnvilFlash).GetMethod("Spawn",
                BindingFlags.NonPublic | BindingFlags.Static);
            for (int i = 0; i < code.Count; i++)
            {
                MethodInfo m = code[i].operand as MethodInfo;
                if (m != null && m.Name == "Instantiate" && m.DeclaringType == typeof(UnityEngine.Object)
                    && m.GetParameters().Length == 3 && m.ReturnType == typeof(GameObject))
                {
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, spawn);
                    // Jumps and exception blocks that pointed at the old instruction must move to
                    // the new one, or the method's branches and try blocks would lose their
                    // target.
                    call.labels.AddRange(code[i].labels);
                    call.blocks.AddRange(code[i].blocks);
                    code[i] = call;
                    _replaced++;
                }
            }
            return code;
        }

        /// <summary>
        /// Does what the replaced call did, then tones the result only when the prefab's name
        /// starts with WardFx; every other spawn passes through unchanged.
        /// </summary>
        private static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject fx = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (prefab != null && prefab.name.StartsWith(WardFx))
            {
                Tone(fx);
            }
            return fx;
        }

        /// <summary>
        /// Runs before Flash, which then uses the scaled power: at strength 0.35, a power of 2
        /// becomes 0.7.
        /// </summary>
        private static void FlashPrefix(MonoBehaviour __instance, ref float power)
        {
            power *= _strength.Value;
            // Stops every coroutine this component is running before the light is set, so none of
            // them keeps running after the reset.
            __instance.StopAllCoroutines();
            Light light = _light.GetValue(__instance) as Light;
            if (light != null)
            {
                // A negative stage count is treated as 0.
                int shown = Mathf.Max(0, (int)_shown.GetValue(__instance));
                light.color = (Color)_glow.GetValue(null);
                light.intensity = SteadyIntensity + SteadyPerStage * shown;
            }
        }

        /// <summary>
        /// Records each anvil look as it starts; Created measures ward effects against these.
        /// </summary>
        private static void AnvilStarted(Component __instance)
        {
            Anvils.Add(__instance);
        }

        /// <summary>
        /// Catches ward effects the scene builds from a ZDO rather than through Make, and tones one
        /// only if it lies near an anvil in the list.
        /// </summary>
        private static void Created(GameObject __result)
        {
            if (__result == null || !__result.name.StartsWith(WardFx))
            {
                return;
            }
            Vector3 pos = __result.transform.position;
            // Walks backwards so that removing a destroyed anvil does not skip the next entry;
            // Unity's == null is true for destroyed objects.
            for (int i = Anvils.Count - 1; i >= 0; i--)
            {
                if (Anvils[i] == null)
                {
                    Anvils.RemoveAt(i);
                }
                else if (Vector3.Distance(Anvils[i].transform.position + Vector3.up * FxHeight, pos) < NearAnvil)
                {
                    // Example: an anvil at height 10 gives a target at 10.85, and an effect at 11
                    // is 0.15 away, under 1.5, so it is toned once and the search stops.
                    Tone(__result);
                    return;
                }
            }
        }

        private static void Tone(GameObject fx)
        {
            float strength = Mathf.Clamp01(_strength.Value);
            // At full strength, or within 0.001 of it, the effect keeps its own look.
            if (fx == null || strength > 0.999f)
            {
                return;
            }
            // The square root shrinks sizes more gently. Strength 0.35 gives 0.59, so intensity
            // drops to 0.35 times and range to 0.59 times; below a strength of 0.09, the range
            // factor stays at 0.3.
            float lit = Mathf.Sqrt(strength);
            Light[] lights = fx.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i].intensity *= strength;
                lights[i].range *= Mathf.Max(lit, 0.3f);
                LightFlicker flicker = lights[i].GetComponent<LightFlicker>();
                if (flicker != null && _flickerBase != null)
                {
                    // The flicker's stored base is scaled by the same factor as the light's
                    // intensity.
                    _flickerBase.SetValue(flicker, (float)_flickerBase.GetValue(flicker) * strength);
                }
                LightLod range = lights[i].GetComponent<LightLod>();
                if (range != null && _lodRange != null)
                {
                    _lodRange.SetValue(range, (float)_lodRange.GetValue(range) * Mathf.Max(lit, 0.3f));
                }
                // Near zero, the lights are switched off as well as dimmed.
                if (strength < 0.001f)
                {
                    lights[i].enabled = false;
                }
            }
            ParticleSystem[] systems = fx.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // Near zero, the particle renderers are hidden and the other scaling is skipped.
                if (strength < 0.001f)
                {
                    ParticleSystemRenderer r = systems[i].GetComponent<ParticleSystemRenderer>();
                    if (r != null)
                    {
                        r.enabled = false;
                    }
                    continue;
                }
                // MainModule and ShapeModule are structs over the live system, so setting their
                // properties changes the particle system itself.
                ParticleSystem.MainModule m = systems[i].main;
                m.startSizeMultiplier *= lit;
                m.startSpeedMultiplier *= lit;
                m.startColor = Fade(m.startColor, lit);
                ParticleSystem.ShapeModule shape = systems[i].shape;
                // Radius is scaled only on an enabled shape.
                if (shape.enabled)
                {
                    shape.radius *= lit;
                }
            }
        }

        /// <summary>
        /// Fades the start colour's alpha in each listed mode; any other mode comes back unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Fade(ParticleSystem.MinMaxGradient g, float a)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Fade(g.color, a));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Fade(g.colorMin, a), Fade(g.colorMax, a));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // The gradient constructor sets Gradient mode, so RandomColor has to be put
                    // back afterwards.
                    return new ParticleSystem.MinMaxGradient(Fade(g.gradient, a)) { mode = g.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Fade(g.gradientMin, a), Fade(g.gradientMax, a));
            }
            return g;
        }

        /// <summary>
        /// Only alpha is scaled; red, green and blue stay as they are.
        /// </summary>
        private static Color Fade(Color c, float a)
        {
            c.a *= a;
            return c;
        }

        // Unity's alphaKeys is a copy; the faded keys go into a new gradient.
        private static Gradient Fade(Gradient g, float a)
        {
            // A null gradient stays null; otherwise the colour keys and mode are copied and the
            // alpha keys are scaled.
            if (g == null)
            {
                return null;
            }
            GradientAlphaKey[] keys = g.alphaKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].alpha *= a;
            }
            Gradient gradient = new Gradient();
            gradient.mode = g.mode;
            gradient.SetKeys(g.colorKeys, keys);
            return gradient;
        }
    }
}
