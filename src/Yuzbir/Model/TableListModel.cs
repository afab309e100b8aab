/*
 * Pairs a table object with a filter score and a bet score.
 */
namespace Yuzbir.Model
{
    public class TableListModel
    {
        public object Table;
        public long FilterScore;
        public long BetScore;
    }
}
