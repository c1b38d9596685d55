// Stand-in for the SeneaL PoV Bridge's plug-in class.
using BepInEx;

namespace SeneaLUI.PovSkills
{
    [BepInPlugin("avesatanas.senealui.povskills", "SeneaL PoV Bridge", "1.0.0")]
    public class SeneaLPovBridgePlugin : BaseUnityPlugin
    {
    }
}
