/*
 * The settings dialog, whose bindings Init fills from the stored invite and friend-request
 * preferences; each setter stores the player's choice and shows it, and Logout leaves for the
 * login layout.
 */
using Velleza;
using Calrario.Model;
using Calrario.Net;

namespace Calrario.Module
{
    /// <summary>
    /// The settings dialog: the player's preferences and logout.
    /// </summary>
    public class SettingsModule : Group2D, IBindingContext
    {
        public string LogoutPath = "layout/login.scene.xml";
        public Binding GameInvite = new Binding();
        public Binding FriendRequest = new Binding();

        public override void Init()
        {
            GameInvite.Value = UserPreferences.GameInvite;
            FriendRequest.Value = UserPreferences.FriendRequest;
        }

        public void SetGameInvite(bool on)
        {
            GameInvite.Value = UserPreferences.GameInvite = on;
        }

        public void SetFriendRequest(bool on)
        {
            FriendRequest.Value = UserPreferences.FriendRequest = on;
        }

        public void Logout()
        {
            // Passing true also forgets the login type, so AuthModule2.Reconnect does nothing
            // until the player logs in again.
            Auth.Logout(LogoutPath, true);
        }
    }
}
