// Stands in for the game's ZDOVars (plain stand-in, not the real thing): the hashes of the ZDO keys the code reads.
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}
