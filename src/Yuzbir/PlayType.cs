namespace Yuzbir
{
    /// <summary>
    /// How the player came to a table (G.PlayTypeHandler takes the number), for analytics.
    /// </summary>
    public enum PlayType
    {
        None, PlayNow, CreateTable, TableList, Invite
    }
}
