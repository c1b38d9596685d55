// Stand-in for Path of Valheiman's UiKit: the fonts its windows are built with, and the tiles of its icon atlas.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class UiKit
    {
        // Its own fonts, made when the kit is first used; read when a window is built, and other mods may write them.
        public static TMP_FontAsset TitleFont = MakeFont("PoV Title SDF");
        public static TMP_FontAsset BodyFont = MakeFont("PoV Body SDF");
        public static TMP_FontAsset BrandFont = MakeFont("PoV Brand SDF");

        // The icon atlas: 8 x 8 tiles of 64 pixels.
        public static Texture2D Atlas = new Texture2D(512, 512);
        private static readonly Dictionary<int, Sprite> Tiles = new Dictionary<int, Sprite>();

        // A font asset with its atlas and the material that draws it.
        private static TMP_FontAsset MakeFont(string name)
        {
            TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            Texture2D atlas = new Texture2D(512, 512);
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            font.material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            return font;
        }

        // One sprite per tile, cut once; null outside the atlas.
        public static Sprite Tile(int index)
        {
            if (index < 0 || index >= 64) return null;
            Sprite s;
            if (!Tiles.TryGetValue(index, out s))
                Tiles[index] = s = Sprite.Create(Atlas, new Rect(index % 8 * 64, index / 8 * 64, 64, 64), new Vector2(0.5f, 0.5f));
            return s;
        }
    }
}
