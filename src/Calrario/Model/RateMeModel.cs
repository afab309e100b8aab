using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// The rating prompt's state for one player (RateMe stores it).
    /// </summary>
    public class RateMeModel
    {
        public bool Completed;
        /// <summary>
        /// Successes counted since the prompt was last declined.
        /// </summary>
        public int Success;
        /// <summary>
        /// Milliseconds on RateMe's clock before which the prompt is not shown.
        /// </summary>
        public double NextDate;

        public RateMeModel(bool completed, int success, double nextDate)
        {
            Completed = completed;
            Success = success;
            NextDate = nextDate;
        }
    }

    /// <summary>
    /// The API's answer whether the player has rated the game already.
    /// </summary>
    public class Ask2RateModel : JsonModel
    {
        public bool RatedBefore;

        public override void Deserialize(object json)
        {
            RatedBefore = json.ToBool("ratedBefore");
        }
    }
}
