namespace ObleTo
{
    /// <summary>
    /// How boss victories become the progression level. BepInEx stores the member name, and
    /// BossCount must stay 0: LNE_RaceProgression treats 0 and unknown values as the bit count.
    /// </summary>
    public enum LNE_BossProgressMode
    {
        BossCount = 0,
        InOrder = 1,
        HighestBoss = 2
    }
}
