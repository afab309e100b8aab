using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// The player's choices on this device, kept through Storage.
    /// </summary>
    public static class UserPreferences
    {
        /// <summary>
        /// Where the bet slider of the last created table stood, 0 to 1.
        /// </summary>
        public static float LastTablePercent
        {
            get => Storage.Load("__lastTablePercent__", 0f);
            set => Storage.Save("__lastTablePercent__", value);
        }

        /// <summary>
        /// The option bits of the last created table.
        /// </summary>
        public static int LastTableFlags
        {
            get => Storage.Load("__lastTableFlags__", 0);
            set => Storage.Save("__lastTableFlags__", value);
        }

        /// <summary>
        /// How the player last logged in; null after a logout or before any login.
        /// </summary>
        public static LoginType LastLoginType
        {
            get => LoginType.Parse(Storage.Load<string>("__lastLoginType__"));
            set => Storage.Save("__lastLoginType__", value?.ToString());
        }

        /// <summary>
        /// Whether table invites are shown.
        /// </summary>
        public static bool GameInvite
        {
            get => Storage.Load("__gameInvite__", true);
            set => Storage.Save("__gameInvite__", value);
        }

        /// <summary>
        /// Whether friend requests are shown; when off they are turned down.
        /// </summary>
        public static bool FriendRequest
        {
            get => Storage.Load("__friendRequest__", true);
            set => Storage.Save("__friendRequest__", value);
        }

        /// <summary>
        /// The push service's id of this device.
        /// </summary>
        public static string OneSignalUserId
        {
            set => Storage.Save("__oneSignalUserId__", value);
        }
    }
}
