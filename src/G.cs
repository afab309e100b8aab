/*
 * Static entry points that connect UI actions to networking, analytics and rating: they read
 * GlobalModel and TableScene state, return small int codes for callers to branch on, and send
 * network requests after a 150 ms Timer delay. Analytics goes through Analytics.Singleton,
 * imported statically, and the gift handlers cast that singleton to YuzbirAnalytics.
 */
using Calrario;
using Calrario.Model;
using Calrario.Net;
using Velleza;
using System;
using Yuzbir;
using Yuzbir.Dialogs;
using Yuzbir.Table;
using static Calrario.Analytics;

public static class G
{
    public const int PLAYER_MESSAGE_ACTION_CLAIMBONUS = 1;
    public static readonly String[] FacebookPermisson = new String[] { "public_profile", "user_friends" };

    public static void OpenStoreUrl()
    {
        Device.OpenStoreUrl("com.wellevexgames.yuzbirextra");
    }

    /// <summary>
    /// Returns 2 when the lobby should show the play-now dialog first (in the lobby, dialog not
    /// dismissed for good, not forced), 0 when money is below the lobby's minimum bet, and 1 after
    /// scheduling the request with the saved preferences.
    /// </summary>
    public static int PlayNow(Boolean forcePlayNow = false)
    {
        PlayNowModel model = YuzbirSettings.GetPlayNowModel();

        if (Scene2D.currentScene is LobbyScene && !model.DontShowAgain && !forcePlayNow)
            return 2;

        if (GlobalModel.myMoney < GlobalModel.lobbyParams.ToLong("minBet"))
            return 0;

        Dynamic playNowParams = new Dynamic
        {
            ["m"]   = model.Multiplied,
            ["c"]   = model.Coupled,
            ["a"]   = model.Assisted,
            ["d"]   = model.DontShowAgain
        };

        Timer.delay(() => { GameNetwork.sendPlayNow(playNowParams); }, 150);
        return 1;
    }

    public static void PlayTypeHandler(int playType)
    {
        // Sets both the current and the last play type, so LeaveTable can restore it later.
        PlayType type = (PlayType)playType;
        TableScene.lastPlayType = type;
        TableScene.playType = type;
    }

    public static void LogDialogEvent(String dialogname, String buttonName)
    {
        Singleton.TrackDialogEvents(dialogname, buttonName);
    }

    /// <summary>
    /// If a game was played and the outcome is not already Leave, a played round marks it Draw and
    /// otherwise Leave, and the last play type is restored before tracking; counters are then reset
    /// and the lobby is rejoined.
    /// </summary>
    public static void LeaveTable()
    {
        if (TableScene.gameCount >= 1 && TableScene.successType != MatchMakingSuccess.Leave) 
        {
            TableScene.successType = TableScene.roundCount >= 1 ? MatchMakingSuccess.Draw : MatchMakingSuccess.Leave;
            TableScene.playType = TableScene.lastPlayType;
        }
        
        GamePlayLeaveHandler((int)TableScene.playType, (int)TableScene.successType);
        TableScene.gameCount = 0;
        TableScene.lastPlayType = PlayType.None;
        Timer.delay(() => GameNetwork.sendJoinLobby(GlobalModel.lobbyId), 150);
    }

    public static void GiftEventHandler(int giftId)
    {
        GiftName giftName = (GiftName)giftId;
        string giftNameString = giftName.ToString();
        (Singleton as YuzbirAnalytics).TrackGiftUsage(giftNameString);
    }

    public static void MultipleGiftEventHandler(int giftId)
    {
        GiftName giftName = (GiftName)giftId;
        string giftNameString = giftName.ToString();
        (Singleton as YuzbirAnalytics).TrackMultipleGiftUsage(giftNameString);
    }

    public static void GamePlayLeaveHandler(int playType, int successType)
    {
        MatchMakingSuccess mms = (MatchMakingSuccess)successType;
        PlayType pt = (PlayType)playType;
        Singleton.TrackMatchMaking(pt.ToString(), mms.ToString());
    }

    public static int IsLobbyScene()
    {
        if (!(Scene2D.currentScene is LobbyScene))
            return 0;
        return 1;
    }

    public static bool IsTableScene
    {
        get { return Scene2D.currentScene is TableScene; }
    }

    public static void ConnectingPlayers(int OpCode, int targetId)
    {
        SocialNetwork.ConnectingPlayers(OpCode, targetId);
    }

    /// <summary>
    /// A tableId of -1 creates a new table instead and returns 0, with a bet of minBet plus maxBet
    /// times the last table percentage and the last table flags.
    /// </summary>
    public static int Sitdown(int tableId, int seat)
    {
        if (tableId == -1) 
        {
            var previousBet = GlobalModel.lobbyParams.ToLong("minBet") + GlobalModel.lobbyParams.ToLong("maxBet") * UserPreferences.LastTablePercent;
            Timer.delay(() => GameNetwork.sendCreateTable(GlobalModel.lobbyId, new Dynamic { ["bet"] = previousBet, ["fl"] = UserPreferences.LastTableFlags }), 150);
            return 0;
        }
        return Join(GlobalModel.lobbyId, tableId.ToString(), null, seat);
    }

    public static void OpenMusicPlayer()
    {
        Device.OpenMusicPlayer();
        Singleton.TrackMusicPlayerClicked();
    }

    /// <summary>
    /// Resolves the lobby and table from explicit ids or a "lobby/table" loc, where "current" means
    /// the joined lobby; e.g. loc "L1/T5" gives lobby L1 and table T5. Returns 1 for too little
    /// money, 2 for too little XP, and 0 otherwise, including when ids are missing and no loc was
    /// given.
    /// </summary>
    public static int Join(string lobbyId = null, string tableId = null, string loc = null, int seat = 0)
    {
        string[] args = new string[0];
        if (loc != null)
        {
            args = loc.Split("/", StringSplitOptions.None);
        }

        if (lobbyId == "current")
            lobbyId = GlobalModel.lobbyId;

        if (lobbyId == null && loc != null)
            lobbyId = args[0];

        // A loc without a slash leaves tableId null, and because loc is set the method continues
        // with a location ending in "/".
        if (tableId == null && args.Length > 1)
            tableId = args[1];

        if (lobbyId == null || tableId == null)
        {
            if (loc == null)
                return 0;
        }

        string location = lobbyId + "/" + tableId;

        // At a table the player also needs at least the current table's bet, not just the lobby's
        // requirement.
        if (!GlobalModel.hasEnoughMoneyForLobby(lobbyId) || 
            (IsTableScene && GlobalModel.tableModel.Bet > GlobalModel.myMoney))
            return 1;

        if (!GlobalModel.hasEnoughXPForLobby(lobbyId))
            return 2;

        Timer.delay(() => GameNetwork.sendSitdownByLocation(location, seat), 150);
        return 0;
    }

    public static void Rate(bool decision, bool isSentEmail=false)
    {
        Singleton.TrackRate(decision);
        Calrario.Rate.Singleton.RateUs(decision, "com.wellevexgames.yuzbirextra", isSentEmail);
    }

    public static void ButtonClickEventHandler(string buttonName)
    {
        Singleton.TrackButtonClick(buttonName);
    }

    /// <summary>
    /// Returns 1 only after a win when the rating component agrees; &amp;&amp; short-circuits, so
    /// Rate.Check is not called otherwise.
    /// </summary>
    public static int CheckRate()
    {
        YuzbirTableModel model = GlobalModel.tableModel as YuzbirTableModel;
        if (model != null && model.AmIWinner && Calrario.Rate.Singleton.Check())
            return 1;
        return 0;
    }

    public static void OpenTutorialUrl()
    {
        Device.OpenUrl("https://tutorial.example/sss/", Android.Content.Intent.ActionView);
    }

    public static void OpenAccountDeletionForm()
    {
        // The form address carries the player's psid and id as query values.
        Device.OpenUrl("https://accounts.example/dr/index.html?t=0&g=5&psid=" + GlobalModel.ME["psid"] + "&pid=" + GlobalModel.myId, Android.Content.Intent.ActionView);
    }
}
