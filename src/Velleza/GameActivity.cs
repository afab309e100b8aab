using System;
using Android.App;
using Android.Content;
using Android.Opengl;
using Android.OS;
using Android.Views;

namespace Velleza
{
    /// <summary>
    /// The activity the engine runs in: it owns the GL view, whose renderer runs the frame loop on
    /// the game thread, hands touches to Input and tells the game of pause and resume.
    /// </summary>
    public class GameActivity : Activity
    {
        public static Activity I;
        public static event Action PauseEvent;
        public static event Action ResumeEvent;

        /// <summary>
        /// Results of activities this one started: request code, result code, data.
        /// </summary>
        public event Action<int, int, Intent> ActivityResultEvent;

        public Game Game { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            I = this;
            var view = new GLSurfaceView(this);
            view.SetEGLContextClientVersion(2);
            view.SetRenderer(new Renderer(this));
            // Touches arrive on the UI thread; the game gets them on its own thread.
            view.Touch += e =>
            {
                int type = e.Action == MotionEventActions.Down ? Input.PointerDown : e.Action == MotionEventActions.Move ? Input.PointerMove : Input.PointerUp;
                float x = e.GetX(), y = e.GetY();
                Threading.RunOnGameThread(() => Input.dispatchPointer(type, x, y));
            };
            SetContentView(view);
        }

        protected override void OnPause()
        {
            base.OnPause();
            PauseEvent?.Invoke();
        }

        protected override void OnResume()
        {
            base.OnResume();
            ResumeEvent?.Invoke();
        }

        class Renderer : GLSurfaceView.IRenderer
        {
            readonly GameActivity _activity;
            bool _started;

            public Renderer(GameActivity activity)
            {
                _activity = activity;
            }

            public void OnSurfaceCreated()
            {
            }

            /// <summary>
            /// Takes the surface size as the screen size; the first time, the game starts.
            /// </summary>
            public void OnSurfaceChanged(int width, int height)
            {
                Device.WindowWidth = width;
                Device.WindowHeight = height;
                Stage2D.I?.OnResize();
                if (!_started)
                {
                    _started = true;
                    _activity.Game?.Start();
                }
            }

            /// <summary>
            /// One frame: clock, queued work from other threads, timers, the stage's update, the FPS
            /// counter, the pre-render queue (Graphics.BeginFrame runs it), then the stage is drawn.
            /// </summary>
            public void OnDrawFrame()
            {
                Platform.GameTime = Platform.GetTimer();
                Threading.Update();
                Timer.Update();
                Stage2D.I?.OnUpdate();
                Calrario.FPSCounter.Update();
                Graphics.BeginFrame();
                Stage2D.I?.Render();
            }
        }
    }
}
