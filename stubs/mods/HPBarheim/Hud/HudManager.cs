// Stand-in for HP Barheim's HUD manager: a bar with name and modifier icons over every candidate character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HPBarheim.Compat;
using HPBarheim.Config;
using UnityEngine;

namespace HPBarheim.Hud
{
    public class HudManager : MonoBehaviour
    {
        public class Bar
        {
            public string Name;
            public Sprite[] Icons;
        }

        // The bars shown now, by character.
        public static readonly Dictionary<Character, Bar> Bars = new Dictionary<Character, Bar>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCandidate(Character c)
        {
            return c != null && (HPConfig.ShowForTamed.Value || !c.IsTamed());
        }

        private void Update()
        {
            var seen = new HashSet<Character>();
            foreach (Character c in FindObjectsOfType<Character>())
            {
                if (!IsCandidate(c))
                    continue;
                seen.Add(c);
                Bar bar;
                if (!Bars.TryGetValue(c, out bar))
                    Bars[c] = bar = new Bar();
                string hoverName = c is Player player ? player.GetPlayerName() : c.GetHoverName();
                bar.Name = StarLevelSystemSupport.DisplayName(c, hoverName);
                var icons = new Sprite[8];
                int total;
                int count = PathOfValheimanModifiers.Sprites(PathOfValheimanModifiers.ReadMask(c), icons, out total);
                bar.Icons = new Sprite[count];
                System.Array.Copy(icons, bar.Icons, count);
            }
            foreach (Character gone in new List<Character>(Bars.Keys))
                if (!seen.Contains(gone))
                    Bars.Remove(gone);
        }
    }
}
