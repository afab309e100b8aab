namespace Yuzbir
{
    /// <summary>
    /// How a stay at a table ended, for analytics (G.LeaveTable).
    /// </summary>
    public enum MatchMakingSuccess
    {
        None, Win, Lose, Draw, Leave
    }
}
