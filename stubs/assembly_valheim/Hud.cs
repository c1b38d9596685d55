// Stand-in for Valheim's Hud: the in-game HUD, which knows the build piece under the cursor.
using System.Runtime.CompilerServices;

public class Hud : Singleton<Hud>
{
    // Mods put their own parts on the HUD when it wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    // Set by the game's build mode; mods and tests reach it by name.
#pragma warning disable CS0169
    private Piece m_hoveredPiece;
#pragma warning restore CS0169
}
