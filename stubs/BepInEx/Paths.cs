// Stand-in for BepInEx's Paths: the plug-in and config folders, set by the host.
namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }
}
