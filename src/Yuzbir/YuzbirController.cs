/*
 * Turns server events into UI updates for this game. Friend, lobby, table, player, invite, gift
 * and badge callbacks become binding dispatches by tag, scene changes and calls on the current
 * TableScene. Table-play acts arrive through refreshTableState, which picks a relay method per
 * act, and each relay forwards to the scene only while it is a TableScene. Level-up money and
 * levels are held back from the shown ME balance in two fields, which refreshPlayer fills and
 * ClaimLevelUpBonus releases.
 */
using System;
using System.Collections.Generic;
using Velleza;
using Calrario.Model;
using static Calrario.Notification;
using Calrario;
using Calrario.Net;
using Yuzbir.Dialogs;
using Yuzbir.Model;
using Yuzbir.Table;
using XmlConstants = Yuzbir.XmlConstants;

namespace Yuzbir
{
    public class YuzbirController : CalrarioController
    {
        public const string TagLobbyList = "LobbyList";
        public const string TagTableList = "TableList";
        public const string TagTableInviteList = "TableInviteList";
        public const string TagChatUpdate = "ChatUpdate";

        // level up bonus
        long _levelUpMoney = 0;
        /// <summary>
        /// Levels gained whose money is still held back in _levelUpMoney. Both are reset together
        /// on login and on claim.
        /// </summary>
        int _levelUpCounter = 0;

        /// <summary>
        /// Each refresh dispatches the whole sorted list again, not only a changed entry.
        /// </summary>
        public override void refreshFriendList()
        {
            Binding.DispatchByTag(XmlConstants.TagFriendListModuleFriendList, GlobalModel.socialModel.SortedFriends,
                null);
        }

        public override void RefreshBlockedFriendList()
        {
            Binding.DispatchByTag(XmlConstants.TagBlockedFriendListModuleBlockedFriendList,
                GlobalModel.socialModel.BlockedFriends, null);
        }

        /// <summary>
        /// When the player has turned friend requests off, a pending request is denied at once and
        /// nothing is shown for it. Otherwise the friend is shown and the whole list is
        /// redispatched. An unread-count change also reaches the chat module as a PlayerId and
        /// UnreadCount pair.
        /// </summary>
        public override void refreshFriend(object friend, Dynamic changedProperties)
        {
            if (friend != null && (friend as FriendModel).RelationTypeId == RelationType.Pending &&
                !Calrario.Model.UserPreferences.FriendRequest)
            {
                SocialNetwork.ConnectingPlayers((int) RelationType.Deny, (friend as FriendModel).PlayerId, null);
                return;
            }

            Singleton.ShowFriend(changedProperties, friend);
            Binding.DispatchByTag(XmlConstants.TagFriendListModuleFriendList, GlobalModel.socialModel.SortedFriends,
                null);
            if (changedProperties["unreadcount"] != null)
            {
                Dynamic val = new Dynamic();
                val["PlayerId"] = (friend as FriendModel).PlayerId;
                val["UnreadCount"] = (friend as FriendModel).UnreadCount;
                Binding.DispatchByTag(XmlConstants.TagChatModuleChat, val, null);
            }
        }

        public override void processEvent(string type, Dynamic args)
        {
            // Only LoginSuccess is handled; every other event type is ignored.
            if (type == "LoginSuccess")
            {
                // The unread fetch is scheduled, not awaited, so the rest of this handler runs
                // first.
                Timer.delay(UpdateUnreadMessages, 100);
                // Rating is set up only when the server sent both values; otherwise that setup is
                // skipped.
                if (args.ContainsKey("RFDS") && args.ContainsKey("RSDS"))
                {
                    Calrario.Rate.Singleton.Setup(args.ToInt("RFDS"), args.ToInt("RSDS"), 7, GlobalModel.myId,
                        GlobalModel.isNewPlayer);
                }

                GlobalModel.socialModel.setLastPlayed();
                BlockManager.FetchBlockedIds();
                Stage2D.I.Animation = "LevelBar:UpdateLevel";

                // Same rule as refreshFriend: with friend requests off, every pending friend still
                // listed is denied on login.
                foreach (var t in GlobalModel.socialModel.SortedFriends)
                {
                    if (!Calrario.Model.UserPreferences.FriendRequest && t.IsPending)
                    {
                        SocialNetwork.ConnectingPlayers((int) RelationType.Deny, t.PlayerId, null);
                    }
                }
            }

        }

        /// <summary>
        /// Both checks run for every event. Only the two named types do anything, and a custom
        /// event without a message is dropped.
        /// </summary>
        public override void handleCustomEvent(string type, Dynamic message)
        {
            if (type == "newAdminMsg")
            {
                UpdateUnreadMessages();
            }

            if (type == "custom")
            {
                if (message != null)
                {
                    Calrario.Notification.Singleton.ShowInformation(message);
                }
            }
        }

        /// <summary>
        /// Because this is async void, callers do not wait for it, and a failing request is not
        /// reported back to them. The unread total is stored globally and the friend list
        /// redispatched so views can show it.
        /// </summary>
        private async void UpdateUnreadMessages()
        {
            var r = await Api.Message<FriendModel>(GlobalModel.myId, "sm", null, -1L);
            GlobalModel.UnreadContactMessageCount = r.UnreadCount;
            Binding.DispatchByTag(XmlConstants.TagFriendListModuleFriendList, GlobalModel.socialModel.SortedFriends,
                null);
        }

        #region LOBBY

        public override void refreshBlockedList()
        {
            base.refreshBlockedList();
            (Scene2D.currentScene as TableScene)?.RefreshSeats();
        }

        /// <summary>
        /// Receiving a lobby list closes any connection dialog and marks the scene loaded before
        /// the list is bound.
        /// </summary>
        public override void refreshLobbyList()
        {
            Dialog.Close<Connection>();
            Scene2D.currentScene.Animation = "Scene:Loaded";
            Binding.DispatchByTag(XmlConstants.TagLobbyListModuleLobbyList, GlobalModel.lobbyList, null);
        }

        #endregion

        public override void refreshLastPlayedList()
        {
            Binding.DispatchByTag(XmlConstants.TagLastPlayedListModuleLastPlayed,
                GlobalModel.socialModel.lastPlayed, null);
        }

        /// <summary>
        /// Switches to the lobby scene when another scene is showing. It then binds the filtered
        /// table list and the requested lobby, and tells friends the player's location as the lobby
        /// id.
        /// </summary>
        public override void refreshTableList()
        {
            base.refreshTableList();
            if (!(Scene2D.currentScene is LobbyScene))
                Scene2D.GotoByLayout("layout/lobby.scene.xml");
            Binding.DispatchByTag(TagTableList, TableFilter.FilterTableList(GlobalModel.sortedTableList),
                null);
            Binding.DispatchByTag(XmlConstants.TagLobbyListModuleLobby, GlobalModel.RequestedLobby, null);
            SocialNetwork.sendPropertyUpdateForFriends(new Dynamic()
            {
                ["loc"] = GlobalModel.lobbyId
            });
        }

        /// <summary>
        /// Polling results are sorted by GlobalModel.SortTableList, passed through the same filter
        /// as refreshTableList and bound to the same tag.
        /// </summary>
        public override void refreshPollingTableList(List<Object> list)
        {
            Binding.DispatchByTag(TagTableList, TableFilter.FilterTableList(GlobalModel.SortTableList(list)), null);
        }

        #region TABLE

        /// <summary>
        /// A guest causes a light refresh (false) and a join line in the game log; nothing happens
        /// outside a table scene.
        /// </summary>
        public override void guestEntered(int playerId, Dynamic guest)
        {
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene != null)
            {
                scene.Refresh(false);
                scene.GameLog(GameLog.PlayerJoined, guest["name"].ToString());
            }
        }

        public override void guestLeft(int playerId, Dynamic guest)
        {
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene != null)
            {
                scene.Refresh(false);
                scene.GameLog(GameLog.PlayerLeft, guest["name"].ToString());
            }
        }

        /// <summary>
        /// The base handler runs before the scene refresh. The join line is logged only when the
        /// seat carries a name.
        /// </summary>
        public override void sitDown(int seatPos, int playerId, Dynamic seat)
        {
            base.sitDown(seatPos, playerId, seat);
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene != null)
            {
                scene.Refresh(false);
                if (seat.ContainsKey(XmlConstants.Name))
                {
                    scene.GameLog(GameLog.PlayerJoined, seat[XmlConstants.Name].ToString());
                }
            }
        }

        /// <summary>
        /// Only the local player's own stand-up triggers a full refresh. For reason lessmoney, a
        /// seat without a name logs YouDontHaveEnoughMoney and a named one logs
        /// PlayerDontHaveEnoughMoney. Every other reason logs PlayerLeft, possibly with a null
        /// name.
        /// </summary>
        public override void standup(int seatPos, int playerId, string reason, Dynamic seat)
        {
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene != null)
            {
                scene.Refresh(playerId == GlobalModel.myId);
                string playerName = seat != null && seat[XmlConstants.Name] != null
                    ? seat[XmlConstants.Name].ToString()
                    : null;
                if (reason == "lessmoney")
                {
                    scene.GameLog(playerName == null ? GameLog.YouDontHaveEnoughMoney : GameLog.PlayerDontHaveEnoughMoney, playerName);
                }
                else
                {
                    scene.GameLog(GameLog.PlayerLeft, playerName);
                }
            }
        }

        /// <summary>
        /// A table update that arrives while another scene is shown loads the table scene; later
        /// ones refresh it fully. Either way the connection dialog closes, and friends get the
        /// location as lobby/table/bet: lobby 3, table 17 and bet 500 give 3/17/500.
        /// </summary>
        public override void refreshTable()
        {
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene == null)
            {
                Scene2D.Goto<TableScene>("layout/table.scene.xml");
                // A stay at a table starts with no outcome tracked (G.LeaveTable).
                TableScene.successType = MatchMakingSuccess.None;
                GameNetwork.I.DelayFrameCount = 4;
            }
            else
                scene.Refresh(true);

            Dialog.Close<Connection>();
            SocialNetwork.sendPropertyUpdateForFriends(new Dynamic()
            {
                [XmlConstants.Loc] = GlobalModel
                                         .lobbyId + "/" + GlobalModel.tableModel.id.ToString() + "/" +
                                     GlobalModel.tableModel.Bet
                                         .ToString()
            });
        }

        /// <summary>
        /// A disconnect the client caused itself (selfKilled) shows nothing. Any other opens the
        /// connection dialog with NetworkKilled for a killed link and GameserverDisconnected
        /// otherwise, and empties the bound lobby list.
        /// </summary>
        public override void networkDisconnected(bool isKilled)
        {
            if (!GameNetwork.I.selfKilled)
            {
                Connection.Open(
                    isKilled ? LoginError.NetworkKilled : LoginError.GameserverDisconnected, null);
                Binding.DispatchByTag(XmlConstants.TagLobbyListModuleLobbyList, new List<object>(), null);
            }
        }

        #endregion

        // Player
        public override void refreshPlayer(Dynamic player, string reason, Dynamic oldPlayer = null)
        {
            // Only updates to the local player change money, level and offers. Table seats are
            // refreshed after any player update, unless the reason is LevelUp.
            if (player.ToInt("id") == GlobalModel.myId)
            {
                Calrario.Module.BuyModule.Initialize();
                // The money-update signal is skipped when the only change is unclaimed level-up
                // money, e.g. old 1000 plus pending 200 equal to new 1200; a level-up's own gift
                // counts as pending.
                if (Scene2D.currentScene is LobbyScene && player.ContainsKey("money") &&
                    player.ToLong("money") != oldPlayer.ToLong("money") + _levelUpMoney + (reason == "levelup" ? player.ToLong("gift") : 0))
                {
                    Binding.DispatchByTag("LobbyListModule:MoneyUpdate", true, null);
                }

                // Reason strings are case-sensitive. LevelUp ends the method at once, skipping the
                // ME dispatch and the seat refresh, while levelup records a level gain.
                switch (reason)
                {
                    case "purchase":
                        Calrario.Module.OfferModule.Refresh(true);
                        // A purchase that did not raise money refreshes offers but leaves the buy
                        // screen and coins as they are.
                        if (player.ToLong("money") - oldPlayer.ToLong("money") <= 0) break;
                        Stage2D.I.Animation = "Buy:Close";
                        Coins.Update(player.ToLong("money"), oldPlayer.ToLong("money"), reason);
                        break;
                    case "pushnotification":
                    case "pagepost":
                    case "rate":
                        Coins.Update(player.ToLong("money"), oldPlayer.ToLong("money"), reason);
                        break;
                    case "LevelUp":
                        return;
                    case "login":
                        // A new login holds back nothing an earlier one left unclaimed.
                        _levelUpMoney = _levelUpCounter = 0;
                        SummaryModel.Ready = false;
                        break;
                    case "bonus:lobbyadbonus":
                        Coins.Update(player.ToLong("money"), oldPlayer.ToLong("money"), "bonus");
                        break;
                    case "levelup":
                        Calrario.Analytics.Singleton.SendLevel(player.ToInt(XmlConstants.Level));
                        // The gift is added to the held-back money and the level is counted. For
                        // example, two level-ups with gifts 100 and 200 hold back 300 and 2 levels
                        // until ClaimLevelUpBonus.
                        _levelUpMoney += player.ToLong("gift");
                        _levelUpCounter++;
                        SummaryModel.Setup(oldPlayer, player);
                        break;
                    case "AdCompleted":
                        // The coin update starts from the old balance minus the daily bonus money.
                        // For example, old 1000, reward 200 and new 1200 pass 1200 and 800 to
                        // Coins.Update. With no bonus info the reward stays 0.
                        var reward = 0l;
                        var bonus = BonusModel.GetBonusClaimInfo(BonusType.Daily);
                        if (bonus != null)
                            reward = bonus.Money;
                        Coins.Update(player.ToLong("money"), oldPlayer.ToLong("money") - reward, reason);
                        break;
                    default:
                        // Any other reason sets up the summary only when the update holds gndxp.
                        if (player.ContainsKey("gndxp"))
                        {
                            SummaryModel.Setup(oldPlayer, player);
                        }

                        break;
                }

                // While money is held back, ME shows the balance and level minus what is held. For
                // example, myMoney 5000 and myLevelId 12 with 300 and 1 held give 4700 and 11.
                if (_levelUpMoney > 0)
                {
                    GlobalModel.ME["money"] = GlobalModel.myMoney - _levelUpMoney;
                    GlobalModel.ME["level"] = GlobalModel.myLevelId - _levelUpCounter;
                }

                // Bindings tagged ME, such as GameNetworkErrorModule.Me, receive this dispatch on
                // every processed update of the local player.
                Binding.DispatchByTag("ME", GlobalModel.ME, null);
            }

            (Scene2D.currentScene as TableScene)?.RefreshSeats();
        }

        #region INVITE

        public override void receiveTableInvite(object source)
        {
            Singleton.ShowInvite(source);
        }

        /// <summary>
        /// The list is passed through TableInviteModule.Refresh and the result is bound to the
        /// invite list tag.
        /// </summary>
        public override void showAvailablePlayers(List<object> list)
        {
            Binding.DispatchByTag(TagTableInviteList,
                Calrario.Module.TableInviteModule.Refresh(list), null);
        }

        /// <summary>
        /// The message text is used both as Data and as Nick of the error shown.
        /// </summary>
        public override void onError(int type, string message)
        {
            Singleton.ShowError(new Dynamic()
            {
                ["Data"] = message,
                ["Nick"] = message,
                ["Type"] = type
            });
        }

        #endregion

        #region GIFT

        /// <summary>
        /// Both seats must be found at this table, or the gift is dropped. The gift is stored on
        /// the receiver's seat model before the scene plays it from sender to receiver.
        /// </summary>
        public override void receiveGift(Dynamic gift)
        {
            int receiverSeat = GlobalModel.tableModel.getSeatNoByPlayerId(gift.ToInt("receiver"));
            int senderSeat = GlobalModel.tableModel.getSeatNoByPlayerId(gift.ToDynamic("sender").ToInt("id"));
            if (receiverSeat < 0 || senderSeat < 0) return;
            Dynamic receiverSeatModel = GlobalModel.tableModel.seats[receiverSeat] as Dynamic;
            receiverSeatModel["gift"] = gift;
            (Scene2D.currentScene as TableScene)?.ReceiveGift(receiverSeat, senderSeat);
        }

        /// <summary>
        /// Sends one gift to the whole table. The sender's seat, held in receiverSeat, must be
        /// found; the gift is then stored on every occupied seat, and the scene plays it from that
        /// seat to all.
        /// </summary>
        public override void ReceiveGiftToTable(Dynamic gift)
        {
            int receiverSeat = GlobalModel.tableModel.getSeatNoByPlayerId(gift.ToDynamic("sender").ToInt("id"));
            if (receiverSeat < 0) return;
            for (int i = 0; i < GlobalModel.tableModel.seats.Count; i++)
            {
                if (GlobalModel.tableModel.isSeatEmpty(i)) continue;
                Dynamic receiverSeatModel = GlobalModel.tableModel.seats[i] as Dynamic;
                receiverSeatModel["gift"] = gift;
            }

            (Scene2D.currentScene as TableScene)?.ReceiveGiftToAll(receiverSeat);
        }

        #endregion
        
        #region BADGE

        public override void receiveBadge(Dynamic badge)
        {
            if (badge == null)
                return;

            Singleton.ShowAchivements(badge);
        }

        #endregion

        #region PAYLASH

        /// <summary>
        /// A table-play message came: the model holds the hand after it and its act (k, seat,
        /// stone, stones), which the relays below play on the table. What follows another player's
        /// discard is held back (GameNetwork.DelayFrameCount) so each turn can be watched, and
        /// what follows the end of a hand longer.
        /// </summary>
        public override void refreshTableState()
        {
            var model = GlobalModel.tableModel as YuzbirTableModel;
            // left is the seat before this one in a four-seat ring, so seat 0 gives 3 and seat 2
            // gives 1. me is true when the act's seat is the local player's.
            int seat = model.Act.ToInt("seat"), left = (seat + 3) % 4;
            bool me = seat == model.MySeat;
            // Act kinds not listed here are ignored.
            switch (model.Act.ToString("k"))
            {
                case "deal": ResetAfterFinish(); break;
                case "turn":
                    // roundCount grows only on the local player's turns.
                    if (me) TableScene.roundCount++;
                    SetStoneUsefulColor();
                    (Scene2D.currentScene as TableScene)?.RefreshSeats();
                    break;
                case "draw": if (me) PickFromBoard(model.Act.ToInt("stone")); else PickFromBoardAndThrow(seat); break;
                // If the local player takes, the stone comes from left. If left is the local
                // player, their discard was taken and CollectThrowedStone runs. Otherwise the
                // scene shows another player taking and throwing.
                case "take":
                    if (me) PickFromPlayer(left);
                    else if (left == model.MySeat) CollectThrowedStone();
                    else PickFromPlayerAndThrow(seat);
                    break;
                case "takeback": if (me) GiveBacktoPlayer(left); else CollectBackFromPlayer(seat); break;
                case "discard": ThrowStone(seat); if (!me) GameNetwork.I.DelayFrameCount = 30; break;
                case "open":
                // For the local player, the opened pers are gathered and
                // CheckIfIsThereAnyStoneLeftInIstaka runs; other players' stones are placed from
                // ActStones. A third stone of -1 also refreshes twin info for that seat.
                case "useful":
                    if (me)
                    {
                        GatherOpenedPlaygroundPers();
                        CheckIfIsThereAnyStoneLeftInIstaka();
                    }
                    else
                        OpenStonesToPlayGround(model.ActStones, seat);
                    if (model.ActStones.Count > 2 && model.ActStones[2] == -1)
                        RefreshTwinInfo(seat);
                    break;
                case "finish": (Scene2D.currentScene as TableScene)?.ShowScores(); GameNetwork.I.DelayFrameCount = 120; break;
            }
        }

        /// <summary>
        /// Each relay calls the matching TableScene method and does nothing while another scene is
        /// shown.
        /// </summary>
        public void CollectBackFromPlayer(int seat)
        {
            (Scene2D.currentScene as TableScene)?.CollectBackFromPlayer(seat);
        }

        public void GiveBacktoPlayer(int from)
        {
            (Scene2D.currentScene as TableScene)?.GiveBackToPlayer(from);
        }
        
        public void CollectThrowedStone()
        {
            (Scene2D.currentScene as TableScene)?.CollectThrowedStone();
        }

        public void PickFromBoard(int stoneNo)
        {
            (Scene2D.currentScene as TableScene)?.PickFromBoard(stoneNo);
        }

        public void PickFromBoardAndThrow(int seat)
        {
            (Scene2D.currentScene as TableScene)?.PickFromBoardAndThrow(seat);
        }

        public void PickFromPlayer(int seat)
        {
            (Scene2D.currentScene as TableScene)?.PickFromPlayer(seat);
        }

        public void PickFromPlayerAndThrow(int seat)
        {
            (Scene2D.currentScene as TableScene)?.PickFromPlayerAndThrow(seat);
        }

        public void ThrowStone(int seat)
        {
            (Scene2D.currentScene as TableScene)?.ThrowStone(seat);
        }

        public void SetStoneUsefulColor()
        {
            (Scene2D.currentScene as TableScene)?.SetStoneUsefulColor();
        }

        public List<int> OpenPersToPlayground(List<int> per, bool isMale, int perId, bool findFromDragging = false)
        {
            // Returns null when the current scene is not a TableScene.
            return (Scene2D.currentScene as TableScene)?.OpenPersToPlayground(per, isMale, perId, findFromDragging);
        }

        public int OpenUsefulStones(Stone stone, bool overrideRow = false)
        {
            // Unlike the other relays, this one has no null check, so it needs the table scene to
            // be current.
            return (Scene2D.currentScene as TableScene).OpenUsefulStones(stone, overrideRow);
        }

        public void GatherOpenedPlaygroundPers()
        {
            (Scene2D.currentScene as TableScene)?.GatherOpenedPlaygroundPers();
        }

        public void CheckIfIsThereAnyStoneLeftInIstaka()
        {
            (Scene2D.currentScene as TableScene)?.CheckIfIsThereAnyStoneLeftInIstaka();
        }

        public void OpenStonesToPlayGround(List<int> openedStones, int seat)
        {
            (Scene2D.currentScene as TableScene)?.OpenStonesToPlayGround(openedStones, seat);
        }

        public void CollectBackStones()
        {
            (Scene2D.currentScene as TableScene)?.CollectBackStones();
        }

        /// <summary>
        /// Only writes a game-log line; no stone is moved.
        /// </summary>
        public void UseOkeyManually()
        {
            (Scene2D.currentScene as TableScene)?.GameLog(GameLog.UseOkeyManually);
        }

        public void CantUseThisRow()
        {
            (Scene2D.currentScene as TableScene)?.GameLog(GameLog.YouCantUseThisRow);
        }

        public void ResetAfterFinish()
        {
            (Scene2D.currentScene as TableScene)?.ResetAfterFinish();
        }

        public void SetCollectBackToPlayground()
        {
            (Scene2D.currentScene as TableScene)?.SetCollectBackToPlayground();
        }

        #endregion

        /// <summary>
        /// A null chat is passed on to the chat tag as it is.
        /// </summary>
        public override void refreshChat(Dynamic chat = null)
        {
            Binding.DispatchByTag(XmlConstants.TagTableChat, chat, null);
        }

        /// <summary>
        /// Refreshes the table lightly, then logs twin mode with the seat's name. A negative seat
        /// or an empty seat entry logs nothing.
        /// </summary>
        public void RefreshTwinInfo(int seat)
        {
            TableScene scene = Scene2D.currentScene as TableScene;
            if (scene != null)
            {
                scene.Refresh(false);
                if (seat > -1 && GlobalModel.tableModel.seats[seat] != null)
                {
                    scene.GameLog(GameLog.TwinMode,
                        GlobalModel.tableModel.seats[seat].ToString(XmlConstants.Name));
                }
            }
        }

        /// <summary>
        /// Releases the withheld level-up money and levels, resets the counters, and animates coins
        /// from the held-back balance; the level bar offers no claim until the next experience.
        /// </summary>
        public void ClaimLevelUpBonus()
        {
            SummaryModel.Ready = false;
            // Ready is cleared even when nothing is held, and only then does the method stop.
            if (_levelUpMoney <= 0) return;
            long currentMoney = GlobalModel.myMoney;
            // For example, myMoney 4700 with 300 and 1 held gives 5000 and the level plus one, and
            // Coins.Update gets the new balance with 4700 as the old one.
            GlobalModel.ME["money"] = currentMoney + _levelUpMoney;
            GlobalModel.ME["level"] = GlobalModel.myLevelId + _levelUpCounter;
            // The counters are reset before ME is dispatched, so the next refreshPlayer no longer
            // subtracts them.
            _levelUpMoney = _levelUpCounter = 0;
            Coins.Update(GlobalModel.myMoney, currentMoney, "LevelUp");
            Binding.DispatchByTag("ME", GlobalModel.ME, null);
        }
    }
}
