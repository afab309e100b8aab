using Calrario.Model;

namespace Calrario
{
    /// <summary>
    /// The rating prompt the game uses, on RateMe's model, storage and flow: each login counts a
    /// success (unless the player rated before), and the prompt is ready once there were enough
    /// successes and the waiting days are over.
    /// </summary>
    public class Rate
    {
        public static Rate Singleton { get; } = new Rate();

        private long _playerId;

        /// <summary>
        /// A new player waits minDays before the first prompt; a player declining waits laterDays.
        /// </summary>
        public void Setup(int minSuccess, int minDays, int laterDays, long playerId, bool isNewPlayer)
        {
            _playerId = playerId;
            RateMe.Singleton.Setup(minSuccess, isNewPlayer ? minDays : 0, 0, laterDays, playerId);
        }

        public bool Check()
        {
            return RateMe.Singleton.Ready;
        }

        /// <summary>
        /// Yes opens the store's rating page; no asks again later. A player who wrote to the game's
        /// support instead (isSentEmail) is not asked again.
        /// </summary>
        public void RateUs(bool decision, string appId, bool isSentEmail)
        {
            RateMe.Singleton.Rate(decision, appId);
            if (!isSentEmail)
                return;
            var model = RateMe.GetRateModel(_playerId);
            model.Completed = true;
            RateMe.SaveRateModel(model, _playerId);
        }
    }
}
