namespace Yuzbir
{
    /// <summary>
    /// Binding tags that the controller dispatches to the layouts, and the keys of the player and
    /// seat records it reads.
    /// </summary>
    public static class XmlConstants
    {
        public const string TagLobbyListModuleLobbyList = "LobbyListModule:LobbyList";
        public const string TagLobbyListModuleLobby = "LobbyListModule:Lobby";
        public const string TagFriendListModuleFriendList = "FriendListModule:FriendList";
        public const string TagBlockedFriendListModuleBlockedFriendList = "FriendListModule:BlockedFriendList";
        public const string TagLastPlayedListModuleLastPlayed = "LastPlayedListModule:LastPlayed";
        public const string TagChatModuleChat = "ChatModule:Chat";
        public const string TagTableChat = "TableChat";
        public const string Name = "name";
        public const string Loc = "loc";
        public const string Level = "level";
    }
}
