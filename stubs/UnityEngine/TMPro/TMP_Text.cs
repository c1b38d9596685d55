// Stand-in for TMPro's texts: TMP_Text with its font, materials and sizes, TextMeshProUGUI, TextMeshPro and TMP_InputField.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;
        protected float m_fontSize = 36f;

        public virtual string text { get; set; } = string.Empty;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        // A new font brings its own material unless the current one already samples its atlas.
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                LoadFontAsset();
            }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_sharedMaterial = value;
        }

        // Setting this text's own material makes it the shared one too.
        public Material fontMaterial
        {
            // In TMPro, reading fontMaterial gives the text its own copy of the material; this
            // stub has only the setter.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_sharedMaterial = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_fontSize = value;
        }

        protected void LoadFontAsset()
        {
            // Here a text with no font keeps none. TMPro would fall back to the default font asset
            // from its settings.
            if (m_fontAsset == null) return;
            Texture atlas = m_sharedMaterial == null ? null : m_sharedMaterial.GetTexture(ShaderUtilities.ID_MainTex);
            if (atlas == null || atlas != m_fontAsset.atlasTexture) m_sharedMaterial = m_fontAsset.material;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_sharedMaterial == null) LoadFontAsset();
        }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_sharedMaterial == null) LoadFontAsset();
        }
    }

    public class TMP_InputField : Selectable
    {
        // Stand-in only setter: whether the field has the keyboard.
        public bool isFocused { get; set; }
    }
}
