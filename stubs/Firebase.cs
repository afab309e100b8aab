// Stands in for Firebase Analytics (Xamarin.Firebase.Analytics): nothing is sent anywhere; each
// call prints one line.
using System;
using Android.Content;
using Android.OS;

namespace Firebase.Analytics
{
    public class FirebaseAnalytics
    {
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();

        public static FirebaseAnalytics GetInstance(Context context) { return instance; }

        public void SetUserId(string id)
        {
            Console.WriteLine($"[Firebase] user {id}");
        }

        public void SetUserProperty(string name, string value)
        {
            Console.WriteLine($"[Firebase] user property {name} = {value}");
        }

        /// <summary>
        /// The event is only printed, not queued or sent.
        /// </summary>
        public void LogEvent(string name, Bundle parameters)
        {
            Console.WriteLine($"[Firebase] event {name} {parameters}");
        }
    }
}
