// Stand-in for UnityEngine.UI's drawn parts: Graphic, MaskableGraphic and the legacy Text with its font.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        private Font m_Font;

        public Font font
        {
            get => m_Font;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_Font = value;
        }

        // Declared here, as in Unity, so that a fix can patch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            base.OnEnable();
        }
    }
}
