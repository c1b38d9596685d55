// Stand-in for HP Barheim's plug-in class: binds its settings, patches the game and starts its HUD.
using System.IO;
using BepInEx;
using HarmonyLib;
using HPBarheim.Config;
using HPBarheim.Hud;
using UnityEngine;

namespace HPBarheim
{
    [BepInPlugin(Guid, "HP Barheim", "1.0.0")]
    public class HPBarheimPlugin : BaseUnityPlugin
    {
        public const string Guid = "DarthVladi.HPBarheim";

        // The Caudex font, when its file lies next to this DLL at start (Path of Draneza Fixes' early plug-in puts it there).
        public static Font NumberFont;

        private void Awake()
        {
            HPConfig.Bind(Config);
            string font = Path.Combine(Path.GetDirectoryName(Info.Location), "Caudex-Regular.ttf");
            if (File.Exists(font))
                NumberFont = new Font(font);
            new Harmony(Guid).PatchAll(typeof(HPBarheimPlugin).Assembly);
            gameObject.AddComponent<HudManager>();
            gameObject.AddComponent<DamageNumberManager>();
        }
    }
}
