using System.Collections.Generic;
using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// The table the player sits at. Seats are the server's seat records; an empty seat has id -1.
    /// A game's model derives it and reads more of the table in Update.
    /// </summary>
    public class TableModel
    {
        public int id;
        public long Bet;
        public List<object> seats = new List<object>();

        public virtual void Update(Dynamic table)
        {
            id = table.ToInt("id");
            Bet = table.ToLong("bet");
            seats = table["seats"] as List<object>;
        }

        /// <summary>
        /// The seat of the player, or -1.
        /// </summary>
        public int getSeatNoByPlayerId(int playerId)
        {
            return seats.FindIndex(s => s.ToInt("id") == playerId);
        }

        public bool isSeatEmpty(int seat)
        {
            return seats[seat].ToInt("id") == -1;
        }
    }
}
