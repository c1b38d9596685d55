// Stand-in for Valheim's Hud: the in-game HUD, which knows the build piece under the cursor.
public class Hud : Singleton<Hud>
{
    // Set by the game's build mode; mods and tests reach it by name.
#pragma warning disable CS0169
    private Piece m_hoveredPiece;
#pragma warning restore CS0169
}
