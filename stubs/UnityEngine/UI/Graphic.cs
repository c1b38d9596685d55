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

        public virtual string text { get; set; } = string.Empty;
        public int fontSize { get; set; } = 14;

        public Font font
        {
            get => m_Font;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_Font = value;
        }

        // Drawing the text needs its characters in the font's texture.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Font != null && !string.IsNullOrEmpty(text)) m_Font.RequestCharactersInTexture(text);
        }
    }
}
