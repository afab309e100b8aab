// Stands in for the Facebook SDK's sign-in and app events (Xamarin.Facebook, .Login, .AppEvents):
// a sign-in succeeds at once with the token of a local test user; an app event prints one line.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Facebook
{
    public class AccessToken
    {
        public AccessToken(string token, string userId)
        {
            Token = token;
            UserId = userId;
        }

        public string Token { get; }
        public string UserId { get; }
    }

    public class FacebookException : Exception { }

    public interface IFacebookCallback
    {
        void OnSuccess(Java.Lang.Object result);
        void OnCancel();
        void OnError(FacebookException error);
    }

    public interface ICallbackManager
    {
        bool OnActivityResult(int requestCode, int resultCode, Intent data);
    }

    public static class CallbackManagerFactory
    {
        class CallbackManager : ICallbackManager
        {
            /// <summary>
            /// Always false, since no sign-in screen ever returns a result here.
            /// </summary>
            public bool OnActivityResult(int requestCode, int resultCode, Intent data) { return false; }
        }

        public static ICallbackManager Create() { return new CallbackManager(); }
    }
}

namespace Xamarin.Facebook.Login
{
    public class LoginResult : Java.Lang.Object
    {
        public LoginResult(AccessToken accessToken) { AccessToken = accessToken; }
        public AccessToken AccessToken { get; }
    }

    public class LoginManager
    {
        IFacebookCallback callback;

        public static LoginManager Instance { get; } = new LoginManager();

        public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback)
        {
            this.callback = callback;
        }

        public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions)
        {
            Console.WriteLine($"[Facebook] login {string.Join(",", permissions)}: test user");
            // Success is delivered before this call returns, with no sign-in screen, and whatever
            // permissions were asked for.
            callback?.OnSuccess(new LoginResult(new AccessToken("test-user-token", "1000")));
        }
    }
}

namespace Xamarin.Facebook.AppEvents
{
    public static class AppEventsConstants
    {
        public const string EventNameAchievedLevel = "fb_mobile_level_achieved";
        public const string EventParamLevel = "fb_level";
    }

    public class AppEventsLogger
    {
        public static AppEventsLogger NewLogger(Context context) { return new AppEventsLogger(); }

        public void LogEvent(string eventName, Bundle parameters)
        {
            Console.WriteLine($"[Facebook] event {eventName} {parameters}");
        }
    }
}
