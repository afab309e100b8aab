// Stands in for Android.App (Xamarin.Android): the Activity with its lifecycle and the UI thread's
// queue, the Application context, and the manifest attributes an activity carries.
using System;
using System.Collections.Concurrent;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        static readonly ConcurrentQueue<Action> uiQueue = new ConcurrentQueue<Action>();

        /// <summary>
        /// The view given to SetContentView; the host steps it.
        /// </summary>
        public View ContentView { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }

        /// <summary>
        /// What the system calls to move the activity through its lifecycle (the host and tests).
        /// </summary>
        public void PerformCreate(Bundle savedInstanceState) { OnCreate(savedInstanceState); }
        public void PerformResume() { OnResume(); }
        public void PerformPause() { OnPause(); }

        public void SetContentView(View view)
        {
            ContentView = view;
        }

        /// <summary>
        /// Posts the action to the UI thread's queue, which the host drains once per loop.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            uiQueue.Enqueue(action);
        }

        /// <summary>
        /// Runs what was posted before this call; actions posted meanwhile wait for the next one.
        /// </summary>
        public static void RunUiQueue()
        {
            for (int n = uiQueue.Count; n > 0 && uiQueue.TryDequeue(out var action); n--)
                action();
        }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
        public string DataScheme { get; set; }
        public bool AutoVerify { get; set; }
    }
}
