// Stands in for the vendor SDKs the activity starts: the Facebook SDK, OneSignal push, Google's UMP
// consent and App Center (analytics and crash reports). Each call prints one line and gives a
// neutral answer; no push notification ever arrives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;

namespace Xamarin.Facebook
{
    public static class FacebookSdk
    {
        public static void SetDataProcessingOptions(string[] options, int country, int state)
        {
            Console.WriteLine($"[Facebook] data processing options {string.Join(",", options)}");
        }
    }
}

namespace OneSignalSDK.Xamarin
{
    public class OSNotification
    {
        public Dictionary<string, object> additionalData;
    }

    public class OSNotificationOpenedResult
    {
        public OSNotification notification;
    }

    public class OSPushSubscriptionState
    {
        public string userId;
    }

    public class OneSignal
    {
        public static OneSignal Default { get; } = new OneSignal();

        /// <summary>
        /// No push arrives here, so the handlers are not kept.
        /// </summary>
        public event Action<OSNotificationOpenedResult> NotificationOpened { add { } remove { } }
        /// <summary>
        /// Subscription changes are dropped as well, so the game never receives a push subscription
        /// id from this stub.
        /// </summary>
        public event Action<OSPushSubscriptionState, OSPushSubscriptionState> PushSubscriptionStateChanged { add { } remove { } }

        public void Initialize(string appId)
        {
            Console.WriteLine("[OneSignal] initialize");
        }

        public Task<bool> PromptForPushNotificationsWithUserResponse()
        {
            // Returns false at once without asking anyone, where OneSignal would show the system
            // permission prompt.
            Console.WriteLine("[OneSignal] push permission: not granted");
            return Task.FromResult(false);
        }
    }
}

namespace UMP
{
    public class ConsentHelper
    {
        public static ConsentHelper Singleton { get; } = new ConsentHelper();

        /// <summary>
        /// Answers whether a privacy popup was required: no.
        /// </summary>
        public Task<bool> AskConsent(Activity activity)
        {
            Console.WriteLine("[UMP] consent: not required");
            return Task.FromResult(false);
        }
    }
}

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            // The app secret is ignored and no service is actually started.
            Console.WriteLine($"[AppCenter] start {string.Join(", ", services.Select(s => s.Name))}");
        }

        public static void SetUserId(string userId)
        {
            Console.WriteLine($"[AppCenter] user {userId}");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static Task SetEnabledAsync(bool enabled)
        {
            Console.WriteLine($"[AppCenter] analytics enabled {enabled}");
            return Task.CompletedTask;
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            // Only printed; unlike App Center, nothing is queued or sent, whether or not
            // SetEnabledAsync was given false.
            Console.WriteLine($"[AppCenter] event {name} {{{Props(properties)}}}");
        }

        internal static string Props(IDictionary<string, string> properties)
        {
            return properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}: {p.Value}"));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Console.WriteLine($"[AppCenter] error {exception.GetType().Name}: {exception.Message} {{{Analytics.Analytics.Props(properties)}}}");
        }
    }
}
