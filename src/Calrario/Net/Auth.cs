using System;
using Velleza;
using Calrario.Model;
using Velleza.Plugin.Facebook;

namespace Calrario.Net
{
    /// <summary>
    /// Logs the player in through the API and out again.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// Set before a Logout after which the login scene logs in again at once (AuthModule2).
        /// </summary>
        public static bool Reconnecting;

        /// <summary>
        /// Signs in (Facebook first asks the Facebook SDK for a token with these permissions) and
        /// calls back on the game thread with the API's answer, or null when there was none. A
        /// success keeps the session, the game socket's address and the login type.
        /// </summary>
        public static void Login(LoginType type, Action<LoginModel> callback, string[] permissions)
        {
            Analytics.Singleton.TrackLoginIntent(type);
            if (type == LoginType.Facebook)
                FbHelper.Login(permissions, token => Send(type, token, callback));
            else
                Send(type, null, callback);
        }

        private static async void Send(LoginType type, string token, Action<LoginModel> callback)
        {
            // A Facebook sign-in that gave no token goes no further.
            var answer = type == LoginType.Facebook && token == null ? null
                : await Api.Post("login", new Dynamic { ["type"] = type.ToString(), ["key"] = Key.Value, ["token"] = token, ["version"] = GameInfo.Build });
            var response = JsonModel.Deserialize<LoginModel>(answer);
            if (response?.ErrorCode == LoginError.Success)
            {
                Api.Token = answer.ToString("token");
                GlobalModel.gameNetworkParams = answer.ToDynamic("game");
                GlobalModel.isNewPlayer = answer.ToBool("isNew");
                UserPreferences.LastLoginType = type;
            }
            callback(response);
        }

        /// <summary>
        /// Closes the game connection (no error dialog), forgets the session and opens the layout.
        /// forgetLoginType also forgets how the player logged in, so AuthModule2.Reconnect does
        /// nothing until the next login.
        /// </summary>
        public static void Logout(string layoutPath, bool forgetLoginType)
        {
            GameNetwork.I?.kill();
            Api.Token = null;
            GlobalModel.ME = null;
            if (forgetLoginType)
                UserPreferences.LastLoginType = null;
            Scene2D.GotoByLayout(layoutPath);
        }
    }
}
