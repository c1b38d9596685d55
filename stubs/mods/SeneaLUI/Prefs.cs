// Stand-in for SeneaL UI's HUD preferences: one element object per HUD part, the compass among them.
namespace SeneaLUI.Core
{
    public static class Prefs
    {
        public static Elem Compass = new Elem();

        public class Elem
        {
            public float Opacity = 1f;
        }
    }
}
