/*
 * Sets up the social screen from script arguments: the first picks the active tab, and the second
 * is cast to a leaderboard open type whose name goes to the nested leaderboard module.
 */
using Calrario.Model;
using Calrario.Module;
using Velleza;

namespace Yuzbir
{
    public class Social : Group2D, IBindingContext
    {
        public Binding TabId = new Binding();
        
        public override void Init()
        {
            int tabId = Script.Arg(0).ToInt();
            TabId.Value = tabId;
            LeaderBoardOpenType openType = (LeaderBoardOpenType)Script.Arg(1).ToInt();
            var leaderBoard = GetChildByNameRecursive<LeaderBoardModule>("LEADERS");
            if (leaderBoard != null)
            {
                leaderBoard.OpenSource = openType.ToString();
                // The tab event is sent only when the screen opens on the LEADERS tab, which has
                // value 1.
                if (tabId == (int)SocialTabs.LEADERS)
                    leaderBoard.SendTabEvent();
            }
        }
        public enum SocialTabs
        { FRIENDS, LEADERS }
    }
}
