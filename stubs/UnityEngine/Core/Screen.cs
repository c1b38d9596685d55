// Stand-in for UnityEngine.Screen: the window size in pixels that cameras project onto.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
