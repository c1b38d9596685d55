// Stand-in for a font a mod loads from its own asset bundle: a TextMeshPro font of that name, its atlas and the material that draws it.
using TMPro;
using UnityEngine;

internal static class ModFont
{
    internal static TMP_FontAsset Load(string name)
    {
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = name;
        Texture2D atlas = new Texture2D(512, 512);
        font.atlasTextures = new[] { atlas };
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        font.material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
        return font;
    }
}
