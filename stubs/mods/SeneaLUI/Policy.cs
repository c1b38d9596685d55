// Stand-in for SeneaL UI's server policy: the ranges its chest features reach, in metres.
namespace SeneaLUI.Net
{
    public static class Policy
    {
        public static float StackRange { get; set; } = 10f;
        public static float ChestRange { get; set; } = 20f;
        public static float BuildRange { get; set; } = 20f;
    }
}
