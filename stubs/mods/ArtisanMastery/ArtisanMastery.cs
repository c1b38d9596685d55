// Stand-in for Artisan Mastery's plug-in class: its items join the game through its ItemManager.
using BepInEx;
using HarmonyLib;

namespace ArtisanMastery
{
    [BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", "1.0.0")]
    public class ArtisanMasteryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Dreanegade.Artisan_Mastery").PatchAll(typeof(ArtisanMasteryPlugin).Assembly);
        }
    }
}
