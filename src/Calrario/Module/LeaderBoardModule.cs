using Velleza;
using Calrario.Net;

namespace Calrario.Module
{
    /// <summary>
    /// The leader board: the richest players, from the API.
    /// </summary>
    public class LeaderBoardModule : Group2D, IBindingContext
    {
        /// <summary>
        /// Where the board was opened from, for analytics.
        /// </summary>
        public string OpenSource;
        public string Tab = "Money";
        public Binding Leaders = new Binding();

        public override async void Init()
        {
            Leaders.Value = await Api.GetList("leaders");
        }

        public void SendTabEvent()
        {
            Analytics.Singleton.TrackLeaderBoardClick(OpenSource, Tab);
        }
    }
}
