// Stand-in for Valheim's ZDOVars: hashes of the ZDO keys the game shares.
public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}
