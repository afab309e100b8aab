using System.Collections.Generic;
using System.Linq;
using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// What the client knows of the logged-in player, the lobbies and the table, as the servers last
    /// sent it (GameNetwork and Auth fill it).
    /// </summary>
    public static class GlobalModel
    {
        /// <summary>
        /// The player record: id, name, money, xp, level, levelPercent, country, psid.
        /// </summary>
        public static Dynamic ME;
        public static bool isNewPlayer;
        /// <summary>
        /// Where and how to reach the game socket (host, port, token), from the login answer.
        /// </summary>
        public static Dynamic gameNetworkParams;
        public static TableModel tableModel;
        public static SocialModel socialModel;
        public static int UnreadContactMessageCount;
        public static List<object> lobbyList = new List<object>();
        /// <summary>
        /// The lobby joined last: id, name and params (minBet, maxBet, betFilter, tablePlayCount,
        /// minTablePlayCount, minMoney, minXP).
        /// </summary>
        public static Dynamic RequestedLobby;
        public static List<object> sortedTableList = new List<object>();

        public static int myId => ME?.ToInt("id") ?? 0;
        public static long myMoney => ME?.ToLong("money") ?? 0;
        public static int myLevelId => ME?.ToInt("level") ?? 0;
        public static int levelPercent => ME?.ToInt("levelPercent") ?? 0;
        public static string myCountry => ME?.ToString("country");

        public static string lobbyId => RequestedLobby?.ToString("id");
        public static string lobbyName => RequestedLobby?.ToString("name");
        public static Dynamic lobbyParams => RequestedLobby?.ToDynamic("params");
        public static int LobbyIndex => lobbyList.FindIndex(l => l.ToString("id") == lobbyId);

        static Dynamic ParamsOf(string lobbyId)
        {
            return (lobbyList.Find(l => l.ToString("id") == lobbyId) as Dynamic)?.ToDynamic("params") ?? new Dynamic();
        }

        public static bool hasEnoughMoneyForLobby(string lobbyId)
        {
            return myMoney >= ParamsOf(lobbyId).ToLong("minMoney");
        }

        public static bool hasEnoughXPForLobby(string lobbyId)
        {
            return (ME?.ToLong("xp") ?? 0) >= ParamsOf(lobbyId).ToLong("minXP");
        }

        /// <summary>
        /// A new list of the tables by bet, then by id.
        /// </summary>
        public static List<object> SortTableList(List<object> list)
        {
            return list.OrderBy(t => t.ToLong("bet")).ThenBy(t => t.ToInt("id")).ToList();
        }
    }
}
