using System.Collections.Generic;
using System.Linq;
using Velleza;
using Calrario.Net;

namespace Calrario.Model
{
    /// <summary>
    /// How the player stands to another. Also the op code of SocialNetwork.ConnectingPlayers: the
    /// relation asked for (Deny turns a request down, None ends a friendship or a block).
    /// </summary>
    public enum RelationType
    {
        None, Pending, Friend, Deny, Blocked
    }

    public class FriendModel : JsonModel
    {
        public int PlayerId;
        public string Name;
        public RelationType RelationTypeId;
        public int UnreadCount;

        /// <summary>
        /// A friend request waiting for the player's answer.
        /// </summary>
        public bool IsPending => RelationTypeId == RelationType.Pending;

        public override void Deserialize(object json)
        {
            PlayerId = json.ToInt("id");
            Name = json.ToString("name");
            RelationTypeId = (RelationType)json.ToInt("relation");
            UnreadCount = json.ToInt("unread");
        }
    }

    /// <summary>
    /// The player's friends, requests and blocked players as the game server sent them, and the
    /// players last met at a table (kept on the device).
    /// </summary>
    public class SocialModel
    {
        private const string _lastPlayedKey = "__lastPlayed__";
        private List<FriendModel> _friends = new List<FriendModel>();

        /// <summary>
        /// Requests first, then friends, each by name.
        /// </summary>
        public List<FriendModel> SortedFriends => _friends.Where(f => f.RelationTypeId != RelationType.Blocked)
            .OrderBy(f => f.IsPending ? 0 : 1).ThenBy(f => f.Name).ToList();
        public List<FriendModel> BlockedFriends => _friends.Where(f => f.RelationTypeId == RelationType.Blocked).ToList();
        public List<object> lastPlayed = new List<object>();

        public void SetFriends(List<object> list)
        {
            _friends = list.Select(f => JsonModel.Deserialize<FriendModel>(f)).ToList();
        }

        /// <summary>
        /// Takes a changed friend record; one whose relation is None leaves the list.
        /// </summary>
        public FriendModel UpdateFriend(Dynamic record)
        {
            var friend = _friends.Find(f => f.PlayerId == record.ToInt("id"));
            if (friend == null)
                _friends.Add(friend = new FriendModel());
            friend.Deserialize(record);
            if (friend.RelationTypeId == RelationType.None)
                _friends.Remove(friend);
            return friend;
        }

        /// <summary>
        /// Loads the player's stored last-played list and shows it.
        /// </summary>
        public void setLastPlayed()
        {
            lastPlayed = Storage.Load<Dynamic>(_lastPlayedKey + GlobalModel.myId)?["list"] as List<object> ?? new List<object>();
            CalrarioController.instance.refreshLastPlayedList();
        }

        /// <summary>
        /// Puts the other people seated at the table in front of the last-played list (ten at most)
        /// and stores it.
        /// </summary>
        public void AddLastPlayed(List<object> seats)
        {
            foreach (var seat in seats.Where(s => s.ToInt("id") > 0 && s.ToInt("id") != GlobalModel.myId))
            {
                lastPlayed.RemoveAll(p => p.ToInt("id") == seat.ToInt("id"));
                lastPlayed.Insert(0, seat);
            }
            lastPlayed = lastPlayed.Take(10).ToList();
            Storage.Save(_lastPlayedKey + GlobalModel.myId, new Dynamic { ["list"] = lastPlayed });
        }
    }

    /// <summary>
    /// The player's social requests to the game server.
    /// </summary>
    public static class SocialNetwork
    {
        /// <summary>
        /// Asks for the relation opCode (a RelationType) to the player targetId, with an optional
        /// note.
        /// </summary>
        public static void ConnectingPlayers(int opCode, int targetId, string message = null)
        {
            GameNetwork.I?.Send(new Dynamic { ["t"] = "relation", ["op"] = opCode, ["target"] = targetId, ["msg"] = message });
        }

        /// <summary>
        /// Tells the server what friends may see of the player, e.g. "loc", where they are.
        /// </summary>
        public static void sendPropertyUpdateForFriends(Dynamic props)
        {
            GameNetwork.I?.Send(new Dynamic { ["t"] = "props", ["props"] = props });
        }
    }
}
