// Stand-in for SeneaL API's plug-in class.
using BepInEx;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.0.0")]
    public class SeneaLApiPlugin : BaseUnityPlugin
    {
    }
}
