// Stands in for the Android host (the part of Android that starts an app): creates the activity,
// runs its lifecycle, the UI loop and the GL view.
using System.Threading;
using Android.App;
using Android.Opengl;

/// <summary>
/// Plays Android's part, and no more: creates the game's activity, runs its lifecycle (pause and
/// resume follow the window's focus), the UI loop and the GL view until the window closes. The main
/// thread does everything.
/// </summary>
class Program
{
    static void Main()
    {
        Activity activity = new Velleza.YuzbirExtraActivity();
        activity.PerformCreate(null);
        activity.PerformResume();

        var view = (GLSurfaceView)activity.ContentView;
        bool resumed = true;
        view.Window.FocusedChanged += (s, e) =>
        {
            if (view.Window.Focused == resumed)
                return;
            resumed = view.Window.Focused;
            if (resumed)
                activity.PerformResume();
            else
                activity.PerformPause();
        };

        // About 60 frames a second, as a phone's display paces its GL view.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            Activity.RunUiQueue();
            int wait = 16 - (int)clock.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep(wait);
            clock.Restart();
        }
        while (view.Step());
    }
}
