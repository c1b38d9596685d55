// Stand-in for SeneaL UI's HUD element rig: draws one element's opacity into its canvas group.
using System.Runtime.CompilerServices;
using SeneaLUI.Core;
using UnityEngine;

namespace SeneaLUI.Hud
{
    public class ElemRig
    {
        public Prefs.Elem E;
        public Component Layer;
        private CanvasGroup _group;
        // The opacity last written; the alpha is written only when it changes.
        private float _op = -1f;

        public ElemRig(Prefs.Elem e, CanvasGroup group, Component layer)
        {
            E = e;
            _group = group;
            Layer = layer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(bool visible)
        {
            float op = visible ? E.Opacity : 0f;
            if (op != _op)
            {
                _op = op;
                _group.alpha = op;
            }
        }
    }
}
