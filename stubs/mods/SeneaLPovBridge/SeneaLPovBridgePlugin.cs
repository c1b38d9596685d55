// Stand-in for the SeneaL PoV Bridge's plug-in class; it comes after SeneaL UI.
using BepInEx;

namespace SeneaLUI.PovSkills
{
    [BepInPlugin("avesatanas.senealui.povskills", "SeneaL PoV Bridge", "1.0.0")]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    public class SeneaLPovBridgePlugin : BaseUnityPlugin
    {
    }
}
