// Stand-in for TMPro's font assets: TMP_Asset, TMP_FontAsset (built from a Font), AtlasPopulationMode and ShaderUtilities.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Dynamic = 1
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public FaceInfo faceInfo { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Texture2D[] atlasTextures { get; set; }
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;

        // The face is read from the font at the sampling size; a font whose face cannot be loaded gives null.
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic,
            bool enableMultiAtlasSupport = true)
        {
            if (font == null || !font._loaded)
            {
                Debug.LogWarning("Unable to load font face for [" + (font == null ? "null" : font.name) + "].");
                return null;
            }
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            float scale = font._unitsPerEm > 0 ? (float)samplingPointSize / font._unitsPerEm : 0f;
            FaceInfo face = new FaceInfo();
            face.familyName = font.name;
            face.pointSize = samplingPointSize;
            face.ascentLine = font._ascender * scale;
            face.descentLine = font._descender * scale;
            face.lineHeight = (font._ascender - font._descender + font._lineGap) * scale;
            asset.faceInfo = face;
            // renderMode, atlasPopulationMode and enableMultiAtlasSupport are ignored here and
            // never stored on the asset, unlike TMP, which keeps the population mode and gives
            // bitmap render modes a bitmap shader whose gradient scale is the padding alone.
            Texture2D atlas = new Texture2D(atlasWidth, atlasHeight) { name = font.name + " Atlas" };
            asset.atlasTextures = new[] { atlas };
            // The distance-field material TMP gives a new font: its atlas, sizes and weights, and the shader's underlay defaults.
            Material material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
            material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            material.SetFloat(ShaderUtilities.ID_WeightNormal, 0f);
            material.SetFloat(ShaderUtilities.ID_WeightBold, 0.75f);
            material.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.5f));
            material.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
            material.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, 0f);
            material.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0f);
            material.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0f);
            ShaderUtilities.UpdateShaderRatios(material);
            asset.material = material;
            return asset;
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
        public static int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static int ID_WeightNormal = Shader.PropertyToID("_WeightNormal");
        public static int ID_WeightBold = Shader.PropertyToID("_WeightBold");
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static int ID_ScaleRatio_A = Shader.PropertyToID("_ScaleRatioA");

        // The face scale ratio keeps the heaviest weight inside the distance field's range.
        public static void UpdateShaderRatios(Material mat)
        {
            float gradient = mat.GetFloat(ID_GradientScale);
            float weight = Mathf.Max(mat.GetFloat(ID_WeightNormal), mat.GetFloat(ID_WeightBold)) / 4f;
            float range = gradient * (1f + weight);
            // Only ratio A is set, from the two weights alone, unlike TMP, which also counts face
            // dilate, outline width and softness in it and sets ratios B and C too.
            mat.SetFloat(ID_ScaleRatio_A, range > 0f ? Mathf.Min(1f, Mathf.Max(0f, gradient - 1f) / range) : 1f);
        }
    }
}
