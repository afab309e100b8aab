// For TableScene.GameLog(message, name): each value is a string.Format template whose {0} is the
// player's name (null where the line names nobody), e.g. string.Format(GameLog.PlayerJoined, "Can").
namespace Yuzbir
{
    /// <summary>
    /// The lines the table's game log shows.
    /// </summary>
    public static class GameLog
    {
        public const string PlayerJoined = "{0} sat down.";
        public const string PlayerLeft = "{0} left the table.";
        public const string YouDontHaveEnoughMoney = "You don't have enough money for this table.";
        public const string PlayerDontHaveEnoughMoney = "{0} doesn't have enough money for this table.";
        public const string UseOkeyManually = "Place the joker yourself.";
        public const string YouCantUseThisRow = "You can't use this row.";
        public const string TwinMode = "{0} plays pairs.";
    }
}
