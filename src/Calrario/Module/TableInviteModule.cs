using System.Collections.Generic;
using Velleza;

namespace Calrario.Module
{
    public static class TableInviteModule
    {
        /// <summary>
        /// The players that can be invited to the table: those of the list not blocked.
        /// </summary>
        public static List<object> Refresh(List<object> players)
        {
            return players.FindAll(p => !BlockManager.IsBlocked(p.ToInt("id")));
        }
    }
}
