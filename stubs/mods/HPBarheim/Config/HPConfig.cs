// Stand-in for HP Barheim's settings, kept in static entries that the rest of the mod reads.
using BepInEx.Configuration;

namespace HPBarheim.Config
{
    public static class HPConfig
    {
        public static ConfigEntry<bool> ShowForTamed;
        public static ConfigEntry<int> ModifierIconSet;

        internal static void Bind(ConfigFile config)
        {
            ShowForTamed = config.Bind("Bars", "ShowForTamed", true, "Health bars over tamed creatures.");
            ModifierIconSet = config.Bind("Bars", "ModifierIconSet", 0, "0: HP Barheim's own modifier icons; otherwise Path of Valheiman's.");
        }
    }
}
