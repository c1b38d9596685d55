// Stand-in for UnityEngine.ParticleSystem: its main and shape settings through module structs that write through, and gradients.
namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    /// <summary>
    /// Unity's GradientMode also has Fixed and PerceptualBlend; only Blend exists here.
    /// </summary>
    public enum GradientMode
    {
        Blend = 0
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        // Both key lists hand out copies, as Unity's do.
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = (GradientColorKey[])value.Clone();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = (GradientAlphaKey[])value.Clone();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private float _startSizeMultiplier = 1f;
        private float _startSpeedMultiplier = 5f;
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private bool _shapeEnabled = true;
        private float _shapeRadius = 1f;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            public float startSizeMultiplier
            {
                get => m_ParticleSystem._startSizeMultiplier;
                set => m_ParticleSystem._startSizeMultiplier = value;
            }

            public float startSpeedMultiplier
            {
                get => m_ParticleSystem._startSpeedMultiplier;
                set => m_ParticleSystem._startSpeedMultiplier = value;
            }

            public MinMaxGradient startColor
            {
                get => m_ParticleSystem._startColor;
                set => m_ParticleSystem._startColor = value;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem particleSystem)
            {
                m_ParticleSystem = particleSystem;
            }

            /// <summary>
            /// Read-only here; Unity's ShapeModule also lets enabled be set.
            /// </summary>
            public bool enabled => m_ParticleSystem._shapeEnabled;

            public float radius
            {
                get => m_ParticleSystem._shapeRadius;
                set => m_ParticleSystem._shapeRadius = value;
            }
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Gradient m_GradientMin;
            private Gradient m_GradientMax;
            private Color m_ColorMin;
            private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = Color.black;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMin = null;
                m_GradientMax = gradient;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                m_Mode = ParticleSystemGradientMode.TwoGradients;
                m_GradientMin = min;
                m_GradientMax = max;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            /// <summary>
            /// These are get-only here, while in Unity the colour and gradient properties of
            /// MinMaxGradient can also be set.
            /// </summary>
            public Color color => m_ColorMax;
            public Color colorMin => m_ColorMin;
            public Color colorMax => m_ColorMax;
            public Gradient gradient => m_GradientMax;
            public Gradient gradientMin => m_GradientMin;
            public Gradient gradientMax => m_GradientMax;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
