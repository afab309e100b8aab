/*
 * Sends analytics to Firebase Analytics: Init sets the user id, and events carry their string
 * parameters copied into an Android Bundle by ToBundle, with revenue events adding a value and a
 * USD currency.
 */
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Firebase.Analytics;

namespace Velleza.Plugin.FireBase
{
    /// <summary>
    /// Analytics through Firebase Analytics.
    /// </summary>
    public static class FireBaseHelper
    {
        /// <summary>
        /// Looked up again on every access, from the application context rather than an activity.
        /// </summary>
        private static FirebaseAnalytics Instance => FirebaseAnalytics.GetInstance(Application.Context);

        public static void Init(Activity activity, string userId)
        {
            FirebaseAnalytics.GetInstance(activity).SetUserId(userId);
        }

        public static void SetUserProperty(string name, string value)
        {
            Instance.SetUserProperty(name, value);
        }

        public static void LogEvent(string eventId, IDictionary<string, string> parameters)
        {
            Instance.LogEvent(eventId, ToBundle(parameters));
        }

        /// <summary>
        /// An event with Firebase's revenue parameters: value, currency USD.
        /// </summary>
        public static void LogRevenueEvent(string eventId, IDictionary<string, string> parameters, double revenue)
        {
            var bundle = ToBundle(parameters);
            // Put after the caller's parameters, so a "value" or "currency" key among them is
            // overwritten.
            bundle.PutDouble("value", revenue);
            bundle.PutString("currency", "USD");
            Instance.LogEvent(eventId, bundle);
        }

        private static Bundle ToBundle(IDictionary<string, string> parameters)
        {
            var bundle = new Bundle();
            // Null parameters give an empty bundle, so events without parameters are still logged.
            if (parameters != null)
                foreach (var p in parameters)
                    bundle.PutString(p.Key, p.Value);
            return bundle;
        }
    }
}
