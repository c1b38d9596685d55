// Stand-in for UnityEngine.TextCore's FaceInfo and GlyphRenderMode: a font face's line metrics at a point size.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121,
        SMOOTH = 4117,
        RASTER_HINTED = 4105,
        RASTER = 4101,
        SDF = 4134,
        SDFAA_HINTED = 4169,
        SDFAA = 4165
    }
}
