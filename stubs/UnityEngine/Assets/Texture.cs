// Stand-in for UnityEngine.Texture, Texture2D and Sprite: images by size, and sprites cut from them.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int _width;
        internal int _height;

        public virtual int width => _width;
        public virtual int height => _height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            _width = width;
            _height = height;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }
}
