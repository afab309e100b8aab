using System;
using System.IO;
using Android.App;
using Android.Opengl;
using Android.Views;
using Velleza;

/// <summary>
/// Plays the host for tests: one GameActivity with its GL window, created once and reused.
/// </summary>
public static class TestHost
{
    static GameActivity activity;
    static GLSurfaceView view;

    /// <summary>
    /// Creates the activity once (OnCreate, OnResume), then runs one frame, which makes the GL
    /// context current on the calling thread.
    /// </summary>
    public static void Start()
    {
        if (activity == null)
        {
            activity = new GameActivity();
            activity.PerformCreate(null);
            activity.PerformResume();
            view = (GLSurfaceView)activity.ContentView;
        }
        Frames(1);
    }

    /// <summary>
    /// Runs n frames as the host loop does: the UI queue, then one step of the GL view.
    /// </summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Activity.RunUiQueue();
            view.Step();
        }
    }

    /// <summary>
    /// RGBA of the last frame at (x, y), top-left origin, as 0xRRGGBBAA.
    /// </summary>
    public static uint Pixel(int x, int y)
    {
        return view.ReadPixel(x, y);
    }

    /// <summary>
    /// Delivers a touch (0 down, 1 move, 2 up) through the GL view, then runs one frame, in which
    /// the game thread hands it to Velleza.Input.
    /// </summary>
    public static void Touch(int type, float x, float y)
    {
        var action = type == 0 ? MotionEventActions.Down : type == 1 ? MotionEventActions.Move : MotionEventActions.Up;
        view.DispatchTouchEvent(new MotionEvent(action, x, y));
        Frames(1);
    }

    /// <summary>
    /// A press and release at (x, y).
    /// </summary>
    public static void Click(float x, float y)
    {
        Touch(0, x, y);
        Touch(2, x, y);
    }

    /// <summary>
    /// What the action writes to the console.
    /// </summary>
    public static string Printed(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
