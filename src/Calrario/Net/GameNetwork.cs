using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Velleza;
using Calrario.Model;
using Calrario.Module;

namespace Calrario.Net
{
    /// <summary>
    /// The connection to the game server: TCP, one JSON object per line each way, "t" naming the
    /// message. A background thread reads; each message goes to the game thread, where it updates
    /// the models and calls the CalrarioController hook it belongs to.
    /// </summary>
    public class GameNetwork
    {
        public static GameNetwork I { get; private set; }

        /// <summary>
        /// This client closed the connection (kill), so its end shows no error.
        /// </summary>
        public bool selfKilled;

        /// <summary>
        /// Frames to hold incoming messages back, e.g. while a new scene loads.
        /// </summary>
        public int DelayFrameCount;

        private TcpClient _client;
        private StreamWriter _writer;
        private bool _connected;
        private bool _waiting;
        private readonly Queue<Dynamic> _inbox = new Queue<Dynamic>();

        /// <summary>
        /// Connects anew to the game socket of the login answer (GlobalModel.gameNetworkParams),
        /// closing any earlier connection first.
        /// </summary>
        public static void start()
        {
            I?.kill();
            var p = GlobalModel.gameNetworkParams;
            if (p == null)
                return;
            I = new GameNetwork();
            I.Connect(p.ToString("host"), p.ToInt("port"), p.ToString("token"));
        }

        private void Connect(string host, int port, string token)
        {
            new Thread(() =>
            {
                try
                {
                    _client = new TcpClient(host, port);
                    var writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    writer.WriteLine(Json.stringify(new Dynamic { ["t"] = "auth", ["token"] = token }));
                    _connected = true;
                    _writer = writer;
                    if (selfKilled)
                        _client.Close();
                    var reader = new StreamReader(_client.GetStream());
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        var message = Json.parse<Dynamic>(line);
                        Threading.RunOnGameThread(() => Receive(message));
                    }
                }
                catch (Exception) { }
                // The end of the connection queues behind the messages.
                Threading.RunOnGameThread(() => Receive(null));
            }) { IsBackground = true }.Start();
        }

        public void kill()
        {
            selfKilled = true;
            _client?.Close();
        }

        /// <summary>
        /// Writes a message; one sent before the connection is made is dropped.
        /// </summary>
        public void Send(Dynamic message)
        {
            try { _writer?.WriteLine(Json.stringify(message)); }
            catch (Exception) { }
        }

        public static void sendJoinLobby(string lobbyId)
        {
            I?.Send(new Dynamic { ["t"] = "joinLobby", ["lobby"] = lobbyId });
        }

        /// <summary>
        /// Asks for a new table in the lobby and a seat at it; tableParams: bet, tpc (hands), fl
        /// (option bits).
        /// </summary>
        public static void sendCreateTable(string lobbyId, Dynamic tableParams)
        {
            I?.Send(new Dynamic { ["t"] = "createTable", ["lobby"] = lobbyId, ["params"] = tableParams });
        }

        /// <summary>
        /// Asks for a seat at the table at location "lobby/table"; another free seat when this one
        /// is taken.
        /// </summary>
        public static void sendSitdownByLocation(string location, int seat)
        {
            I?.Send(new Dynamic { ["t"] = "sitdown", ["loc"] = location, ["seat"] = seat });
        }

        /// <summary>
        /// Asks for a seat at any fitting table; filters m, c, a (0 any, 1 yes, 2 no), d.
        /// </summary>
        public static void sendPlayNow(Dynamic filters)
        {
            I?.Send(new Dynamic { ["t"] = "playNow", ["params"] = filters });
        }

        /// <summary>
        /// The player's moves at the table, on their turn: draw from the centre pile, take the
        /// left neighbour's discard or give it back, discard, open melds (lists of tile codes), add
        /// a stone to the opened meld of that index (stones: the meld after it), finish.
        /// </summary>
        public static void sendDraw() { I?.Send(new Dynamic { ["t"] = "draw" }); }
        public static void sendTake() { I?.Send(new Dynamic { ["t"] = "take" }); }
        public static void sendTakeBack() { I?.Send(new Dynamic { ["t"] = "takeback" }); }
        public static void sendDiscard(int stone) { I?.Send(new Dynamic { ["t"] = "discard", ["stone"] = stone }); }
        public static void sendOpen(List<List<int>> melds) { I?.Send(new Dynamic { ["t"] = "open", ["melds"] = melds }); }
        public static void sendUseful(int stone, int meld, List<int> stones) { I?.Send(new Dynamic { ["t"] = "useful", ["stone"] = stone, ["meld"] = meld, ["stones"] = stones }); }
        public static void sendFinish(int stone, List<List<int>> melds) { I?.Send(new Dynamic { ["t"] = "finish", ["stone"] = stone, ["melds"] = melds }); }

        private void Receive(Dynamic message)
        {
            _inbox.Enqueue(message);
            Pump();
        }

        private void Pump()
        {
            while (_inbox.Count > 0)
            {
                if (DelayFrameCount > 0)
                {
                    if (!_waiting)
                    {
                        _waiting = true;
                        Threading.RunOnGameThread(NextFrame);
                    }
                    return;
                }
                Dispatch(_inbox.Dequeue());
            }
        }

        private void NextFrame()
        {
            _waiting = false;
            DelayFrameCount--;
            Pump();
        }

        private void Dispatch(Dynamic m)
        {
            var c = CalrarioController.instance;
            // A connection replaced by a newer one says nothing more.
            if (I != this)
                return;
            if (m == null)
            {
                // isKilled: the connection could not be made; otherwise a made one was lost.
                c.networkDisconnected(!_connected);
                if (!selfKilled)
                    Binding.DispatchByTag(GameNetworkErrorModule.TriggerTag, (int)(_connected ? LoginError.GameserverDisconnected : LoginError.NetworkKilled));
                return;
            }
            var list = m["list"] as List<object>;
            switch (m.ToString("t"))
            {
                case "player":
                    var old = GlobalModel.ME ?? new Dynamic();
                    GlobalModel.ME = m.ToDynamic("player");
                    c.refreshPlayer(GlobalModel.ME, m.ToString("reason"), old);
                    break;
                case "login":
                    c.processEvent("LoginSuccess", m);
                    break;
                case "lobbies":
                    GlobalModel.lobbyList = list;
                    c.RefreshLobbyList(list);
                    c.refreshLobbyList();
                    break;
                case "lobby":
                    var lobby = GlobalModel.RequestedLobby = m.ToDynamic("lobby");
                    var tables = m["tables"] as List<object>;
                    GlobalModel.sortedTableList = GlobalModel.SortTableList(tables);
                    c.RefreshCurrentLobby(lobby.ToString("id"), lobby.ToString("name"), lobby.ToDynamic("params"), tables);
                    c.refreshTableList();
                    break;
                case "tables":
                    GlobalModel.sortedTableList = GlobalModel.SortTableList(list);
                    c.refreshPollingTableList(list);
                    break;
                case "table":
                    GlobalModel.tableModel.Update(m.ToDynamic("table"));
                    GlobalModel.socialModel.AddLastPlayed(GlobalModel.tableModel.seats);
                    c.refreshTable();
                    break;
                case "sitdown":
                    GlobalModel.tableModel.seats[m.ToInt("seat")] = m.ToDynamic("data");
                    c.sitDown(m.ToInt("seat"), m.ToInt("player"), m.ToDynamic("data"));
                    break;
                case "standup":
                    GlobalModel.tableModel.seats[m.ToInt("seat")] = new Dynamic { ["id"] = -1 };
                    c.standup(m.ToInt("seat"), m.ToInt("player"), m.ToString("reason"), m.ToDynamic("data"));
                    break;
                case "friends":
                    GlobalModel.socialModel.SetFriends(list);
                    c.refreshFriendList();
                    c.RefreshBlockedFriendList();
                    break;
                case "friend":
                    c.refreshFriend(GlobalModel.socialModel.UpdateFriend(m.ToDynamic("friend")), m.ToDynamic("changed"));
                    break;
                case "block":
                    if (m.ToBool("on"))
                        BlockManager.AddId(m.ToInt("id"));
                    else
                        BlockManager.RemoveId(m.ToInt("id"));
                    c.RefreshBlockedFriendList();
                    break;
                case "bonus":
                    var info = BonusModel.Claims[m.ToString("id")] = JsonModel.Deserialize<BonusClaimInfo>(m["info"]);
                    c.RefreshBonus(m.ToString("id"), info);
                    break;
                case "custom":
                    c.handleCustomEvent(m.ToString("type"), m.ToDynamic("message"));
                    break;
                case "invite":
                    c.receiveTableInvite(m.ToDynamic("invite"));
                    break;
                case "gift":
                    c.receiveGift(m.ToDynamic("gift"));
                    break;
                case "badge":
                    c.receiveBadge(m.ToDynamic("badge"));
                    break;
                case "error":
                    c.onError(m.ToInt("code"), m.ToString("message"));
                    break;
                // Table play: the table record holds the hand after the act; the controller plays it.
                case "deal":
                case "turn":
                case "draw":
                case "take":
                case "takeback":
                case "discard":
                case "open":
                case "useful":
                case "finish":
                    GlobalModel.tableModel.Update(m.ToDynamic("table"));
                    c.refreshTableState();
                    break;
                case "chat":
                    c.refreshChat(m.ToDynamic("chat"));
                    break;
                case "tablegift":
                    c.ReceiveGiftToTable(m.ToDynamic("gift"));
                    break;
            }
        }
    }
}
