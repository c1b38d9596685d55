// Stand-in for Path of Valheiman's UiKit: the fonts its windows are built with, and the tiles of its icon atlas.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class UiKit
    {
        // Its own fonts, loaded when the plug-in starts; read when a window is built, and other mods may write them.
        public static TMP_FontAsset TitleFont;
        public static TMP_FontAsset BodyFont;
        public static TMP_FontAsset BrandFont;

        // The icon atlas: 8 x 8 tiles of 64 pixels.
        public static Texture2D Atlas = new Texture2D(512, 512);
        private static readonly Dictionary<int, Sprite> Tiles = new Dictionary<int, Sprite>();

        internal static void Load()
        {
            TitleFont = ModFont.Load("PoV Title SDF");
            BodyFont = ModFont.Load("PoV Body SDF");
            BrandFont = ModFont.Load("PoV Brand SDF");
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
