using Calrario.Model;
using Velleza;
using Yuzbir.Ui;

namespace Yuzbir
{
    /// <summary>
    /// The lobby: the lobby list, the joined lobby's tables (through the saved table filter), the
    /// player, friends, blocked players and the daily bonus, each following the tag the controller
    /// dispatches.
    /// </summary>
    public class LobbyScene : Scene2D, IBindingContext
    {
        public Binding LobbyList = new Binding(GlobalModel.lobbyList, XmlConstants.TagLobbyListModuleLobbyList);
        public Binding Lobby = new Binding(GlobalModel.RequestedLobby, XmlConstants.TagLobbyListModuleLobby);
        public Binding TableList = new Binding(null, YuzbirController.TagTableList);
        public Binding Friends = new Binding(GlobalModel.socialModel.SortedFriends, XmlConstants.TagFriendListModuleFriendList);
        public Binding Blocked = new Binding(GlobalModel.socialModel.BlockedFriends, XmlConstants.TagBlockedFriendListModuleBlockedFriendList);
        public Binding DailyBonus = new Binding(BonusModel.GetBonusClaimInfo(BonusType.Daily), "bonusinfo:" + BonusType.Daily);
        public Binding Me = new Binding(GlobalModel.ME, "ME");
        public LevelBar LEVEL;

        public LobbyScene()
        {
            TableFilter.FinalFlags = TableFilter.GetTableFilterModel();
            TableList.Value = TableFilter.FilterTableList(GlobalModel.sortedTableList);
            Me.OnChange = (sprite, me, old) =>
            {
                if (LEVEL != null && !LEVEL.IsDisposed)
                    LEVEL.SetValues(true);
                return null;
            };
        }

        /// <summary>
        /// The level bar shows the player's level once its own Init (the last level) has run.
        /// </summary>
        public override void Init()
        {
            base.Init();
            Stage2D.I.InvokeLater(() => Me.Value = GlobalModel.ME);
        }
    }
}
