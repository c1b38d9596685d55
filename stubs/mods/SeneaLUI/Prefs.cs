// Stand-in for SeneaL UI's HUD preferences: one element object per HUD part, the compass among them.
namespace SeneaLUI.Core
{
    public static class Prefs
    {
        public static Elem Compass = new Elem("compass");

        public class Elem
        {
            public readonly string Name;
            public float Opacity = 1f;

            public Elem(string name)
            {
                Name = name;
            }
        }
    }
}
