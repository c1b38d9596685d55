// Stand-in for HP Barheim's damage numbers: spawns the pending numbers and keeps what it emitted.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HPBarheim.Patches;
using UnityEngine;

namespace HPBarheim.Hud
{
    public class DamageNumberManager : MonoBehaviour
    {
        public struct Number
        {
            public Vector3 Pos;
            public string Text;
            public Color Color;
            public float Scale;
        }

        public const float HeavyScale = 1.5f;

        // Every number emitted, oldest first.
        public static readonly List<Number> Shown = new List<Number>();

        private void Update()
        {
            var hits = new List<DamageTextHook.Hit>(DamageTextHook.Pending);
            DamageTextHook.Pending.Clear();
            foreach (DamageTextHook.Hit hit in hits)
            {
                bool kill = hit.Target != null && hit.Target.IsDead();
                // Hits on weak points count as critical.
                SpawnNumber(hit.Target, hit.Pos, hit.Value, kill, hit.Target is Player, hit.TypeName == "Weak");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnNumber(Character c, Vector3 pos, float damage, bool kill, bool isPlayer, bool crit)
        {
            // Numbers on players are red; kills and critical hits are heavy.
            Color color = isPlayer ? new Color(1f, 0.3f, 0.3f, 1f) : Color.white;
            Emit(pos, damage.ToString("0.#", CultureInfo.InvariantCulture), color, kill || crit ? HeavyScale : 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Emit(Vector3 pos, string text, Color color, float scale)
        {
            Shown.Add(new Number { Pos = pos, Text = text, Color = color, Scale = scale });
        }
    }
}
