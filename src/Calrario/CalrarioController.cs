/*
 * Base class for UI callbacks: network and social code call these methods on the single static
 * instance, and a game-specific subclass overrides the ones it needs, most here being empty
 * defaults. Setup must run before any callback, storing the controller and the table and social
 * models in GlobalModel.
 */
using System;
using Velleza;
using System.Collections.Generic;
using Calrario.Model;


namespace Calrario
{
    public class CalrarioController
    {
        /// <summary>
        /// Static, so there is one active controller; BlockManager.AddId and RemoveId call through
        /// it and throw a NullReferenceException if Setup has not run.
        /// </summary>
        public static CalrarioController instance;

        public static void Setup(CalrarioController controller, TableModel tableModel, SocialModel socialModel = null)
        {            
            instance = controller;
            GlobalModel.tableModel = tableModel;
            // A null socialModel is replaced with a new SocialModel, so Setup never leaves
            // GlobalModel.socialModel null.
            GlobalModel.socialModel = socialModel == null ? new SocialModel() : socialModel;
        }

        public virtual void refreshPlayer(Dynamic player, String reason, Dynamic oldPlayer = null) { }
        public virtual void refreshLobbyList() { }
        public virtual void RefreshLobbyList(List<Object> list) { }

        public virtual void RefreshCurrentLobby(String id, String name, Dynamic lobbyParams, List<Object> tableList) { }

        public virtual void refreshPollingTableList(List<Object> list) { }

        /// <summary>
        /// The default dispatches the current lobby id and name to bindings tagged for the lobby
        /// list, so an override that does not call base skips that update.
        /// </summary>
        public virtual void refreshTableList() {
            Binding.DispatchByTag("LobbyListModule:CurrentLobby", new Dynamic { ["Id"] = GlobalModel.LobbyIndex, ["Name"] = GlobalModel.lobbyName });
        }
        public virtual void addNewTableToTableList(Dynamic table) { }
        public virtual void removeTableFromTableList(Int32 it) { }
        public virtual void updateTableInTableList(Dynamic table) { }

        public virtual void refreshPreview(Dynamic preview) { }
        public virtual void refreshTableState() { }

        public virtual void processEvent(String type, Dynamic args) { }

        public virtual void networkDisconnected(Boolean isKilled) { }
        public virtual void onSlowConnection() { }
        public virtual void onError(Int32 type, String message) { }

        public virtual void refreshTable() { }
        public virtual void standup(Int32 seatPos, Int32 playerId, String reason, Dynamic seat) { }
        public virtual void sitDown(Int32 seatPos, Int32 playerId, Dynamic seat) { }

        public virtual void guestEntered(Int32 playerId, Dynamic guest) { }
        public virtual void guestLeft(Int32 playerId, Dynamic guest) { }

        public virtual void refreshChat(Dynamic chat = null) { }

        public virtual void showAvailablePlayers(List<Object> list) { }
        public virtual void receiveTableInvite(Object source) { }
        public virtual void receiveGift(Dynamic gift) { }
        public virtual void ReceiveGiftToTable(Dynamic gift) { }
        public virtual void receiveBadge(Dynamic badge) { }

        public virtual void receiveEvent(List<Object> events, Int64 startTime) { }
        public virtual void receiveBonusList(List<Object> bonusList, Int32 index) { }
        public virtual void UpdatePlayBonus(List<Object> list, Int32 index)  { }
        public virtual void UpdateDailyBonus(List<Object> list, Int64 money, Int32 remaining)  { }

        public virtual void refreshNetworkQuality() { }
        /// <summary>
        /// Overloaded by payload type; which one runs depends on the static type of message at the
        /// call site.
        /// </summary>
        public virtual void handleCustomEvent(String type, Dynamic message) { }
        public virtual void handleCustomEvent(String type, List<Object> message) { }
        public virtual void displayOffer(float offerId, Dynamic message) { }

        public virtual void refreshLastPlayedList() { }

        public virtual void refreshFriendList() { }
        public virtual void RefreshBlockedFriendList() { }
        public virtual void refreshFriend(Object friend, Dynamic changedProperties) { }
        public virtual void refreshBlockedList() { }

        /// <summary>
        /// Dispatches the claim info, which may be null, to bindings tagged with this bonus id.
        /// </summary>
        public virtual void RefreshBonus(string bonusId, BonusClaimInfo claimInfo = null) { Binding.DispatchByTag("bonusinfo:" + bonusId, claimInfo ); }

        public virtual void receiveMission(Dynamic missions) { }
        public virtual void RefreshSpinBonus(Dynamic spinInfo) { }
    }
}
