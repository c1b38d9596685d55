// Stand-in for Valheim's Hud: the in-game HUD, which knows the build piece under the cursor.
using UnityEngine;

public class Hud : MonoBehaviour
{
    private static Hud _instance;

    // Set by the game's build mode; mods and tests reach it by name.
#pragma warning disable CS0169
    private Piece m_hoveredPiece;
#pragma warning restore CS0169

    public static Hud instance
    {
        get { return _instance; }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
