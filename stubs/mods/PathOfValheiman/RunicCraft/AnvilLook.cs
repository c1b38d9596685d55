// Stand-in for Path of Valheiman's AnvilLook: the Runic Anvil's light, its flash pulse and the forge effects it spawns.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public class AnvilLook : MonoBehaviour
    {
        public static Color Glow = new Color(0.35f, 0.6f, 1f, 1f);

        public Light light;
        // How many kinds the anvil shows in stock.
        public int shown;
        // The "fx_guardstone" ward flash and the sparks that Anvil.Make spawns.
        public GameObject ward;
        public GameObject sparks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (light != null) light.color = Glow;
        }

        // Each flash adds its power to the light and takes it back a moment later.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Flash(float power)
        {
            if (light == null) return;
            light.intensity += power;
            StartCoroutine(Fade(power));
        }

        private IEnumerator Fade(float power)
        {
            yield return new WaitForSeconds(0.5f);
            if (light != null) light.intensity -= power;
        }
    }
}
