// Stand-in for HP Barheim's plug-in class: binds its settings, patches the game and starts its HUD.
using BepInEx;
using HarmonyLib;
using HPBarheim.Config;
using HPBarheim.Hud;

namespace HPBarheim
{
    [BepInPlugin(Guid, "HP Barheim", "1.0.0")]
    public class HPBarheimPlugin : BaseUnityPlugin
    {
        public const string Guid = "DarthVladi.HPBarheim";

        private void Awake()
        {
            HPConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(HPBarheimPlugin).Assembly);
            gameObject.AddComponent<HudManager>();
            gameObject.AddComponent<DamageNumberManager>();
        }
    }
}
