namespace Yuzbir
{
    /// <summary>
    /// Where the leader board was opened from (Social's second layout argument).
    /// </summary>
    public enum LeaderBoardOpenType
    {
        Lobby, Table
    }
}
