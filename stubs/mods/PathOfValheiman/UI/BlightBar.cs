// Stand-in for Path of Valheiman's BlightBar: the Blight Mist bar, drawn at the monolith bar's spot.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI
{
    public class BlightBar : MonoBehaviour
    {
        public const float HomeY = -30f;

        public static BlightBar one;

        public RectTransform panel;
        // 0 hidden, 1 fully shown.
        public float shown;
        public TMP_Text title;
        public TMP_Text shade;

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
