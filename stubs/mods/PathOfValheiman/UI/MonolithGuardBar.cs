// Stand-in for Path of Valheiman's MonolithGuardBar: the monolith siege bar at the top of the screen.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI
{
    public class MonolithGuardBar : MonoBehaviour
    {
        public const float HomeY = -30f;

        public static MonolithGuardBar one;

        public RectTransform panel;
        // 0 hidden, 1 fully shown.
        public float shown;
        public TMP_Text title;

        private void Awake()
        {
            one = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (panel != null) panel.anchoredPosition = new Vector2(0f, HomeY);
        }
    }
}
