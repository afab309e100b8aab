namespace Yuzbir
{
    /// <summary>
    /// The table gifts by id (the server's gift id), for analytics.
    /// </summary>
    public enum GiftName
    {
        None, Tea, Coffee, Rose, Cake
    }
}
