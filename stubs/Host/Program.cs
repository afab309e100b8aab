using System;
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
    static int Main()
    {
        var type = typeof(Velleza.GameActivity).Assembly.GetType("Velleza.YuzbirExtraActivity");
        if (type == null)
        {
            Console.WriteLine("Velleza.YuzbirExtraActivity is not in the build.");
            return 1;
        }
        var activity = (Activity)Activator.CreateInstance(type);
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
        return 0;
    }
}
