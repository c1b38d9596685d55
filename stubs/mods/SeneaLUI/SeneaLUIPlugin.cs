// Stand-in for SeneaL UI's plug-in class: it loads its fonts, starts its HUD and joins the game through its Harmony patches.
using BepInEx;
using HarmonyLib;
using SeneaLUI.Hud;
using SeneaLUI.Theme;

namespace SeneaLUI
{
    [BepInPlugin(Guid, "SeneaL UI", "1.0.0")]
    public class SeneaLUIPlugin : BaseUnityPlugin
    {
        public const string Guid = "seneaL.valheim.ui";

        private void Awake()
        {
            Fonts.Load();
            gameObject.AddComponent<HudView>();
            new Harmony(Guid).PatchAll(typeof(SeneaLUIPlugin).Assembly);
        }
    }
}
