using System;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Facebook;
using Xamarin.Facebook.AppEvents;
using Xamarin.Facebook.Login;
using Calrario;

namespace Velleza.Plugin.Facebook
{
    /// <summary>
    /// Facebook sign-in and app events through the Facebook SDK.
    /// </summary>
    public static class FbHelper
    {
        private static ICallbackManager _callbacks;
        private static AppEventsLogger _logger;
        private static Action<string> _onToken;

        /// <summary>
        /// Registers for sign-in results; logAppEvents turns the app events on.
        /// </summary>
        public static void Initialize(Activity activity, bool logAppEvents)
        {
            _callbacks = CallbackManagerFactory.Create();
            LoginManager.Instance.RegisterCallback(_callbacks, new LoginCallback());
            _logger = logAppEvents ? AppEventsLogger.NewLogger(activity) : null;
        }

        /// <summary>
        /// Hands the result of the SDK's sign-in activity back to it.
        /// </summary>
        public static void HandleActivityResult(int requestCode, int resultCode, Intent data)
        {
            _callbacks?.OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Signs in asking for the permissions, then calls back with the access token, or with null
        /// when sign-in failed or was cancelled (tracked as a Facebook login error).
        /// </summary>
        public static void Login(string[] permissions, Action<string> onToken)
        {
            _onToken = onToken;
            LoginManager.Instance.LogInWithReadPermissions(GameActivity.I, permissions);
        }

        public static void LogAchievedLevel(int level)
        {
            var bundle = new Bundle();
            bundle.PutString(AppEventsConstants.EventParamLevel, level.ToString());
            _logger?.LogEvent(AppEventsConstants.EventNameAchievedLevel, bundle);
        }

        private static void Done(string token, string error)
        {
            if (error != null)
                Analytics.Singleton.TrackFbLoginError(error, Key.Value);
            var onToken = _onToken;
            _onToken = null;
            onToken?.Invoke(token);
        }

        private class LoginCallback : Java.Lang.Object, IFacebookCallback
        {
            public void OnSuccess(Java.Lang.Object result)
            {
                Done(((LoginResult)result).AccessToken.Token, null);
            }

            public void OnCancel()
            {
                Done(null, "cancelled");
            }

            public void OnError(FacebookException error)
            {
                Done(null, error.Message);
            }
        }
    }
}
