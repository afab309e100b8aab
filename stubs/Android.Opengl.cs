// Stands in for Android.Opengl and Android.Views (Xamarin.Android): the GL view over an OpenTK
// GameWindow (desktop GL context; the mouse plays the finger), touch events, and GLUtils' bitmap
// upload. The window size is GAME_WINDOW_SIZE ("WIDTHxHEIGHT"), by default 1280x720.
using System;
using Android.Content;
using Android.Graphics;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.ES20;

namespace Android.Views
{
    public class View
    {
        /// <summary>
        /// Raised for each touch the view receives.
        /// </summary>
        public event Action<MotionEvent> Touch;

        public bool DispatchTouchEvent(MotionEvent e)
        {
            Touch?.Invoke(e);
            return true;
        }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public class MotionEvent
    {
        readonly float x, y;

        public MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            this.x = x;
            this.y = y;
        }

        public MotionEventActions Action { get; }
        public float GetX() { return x; }
        public float GetY() { return y; }
    }
}

namespace Android.Opengl
{
    using Android.Views;

    public class GLSurfaceView : View
    {
        public interface IRenderer
        {
            void OnSurfaceCreated();
            void OnSurfaceChanged(int width, int height);
            void OnDrawFrame();
        }

        IRenderer renderer;
        bool surfaceReady, pressed;

        /// <summary>
        /// The desktop window whose GL context plays the view's EGL surface.
        /// </summary>
        public GameWindow Window { get; private set; }

        public GLSurfaceView(Context context) { }

        public void SetEGLContextClientVersion(int version) { }

        /// <summary>
        /// Opens the window; the surface callbacks come with the first Step. A mouse button held
        /// down is a finger: down, move while held, up.
        /// </summary>
        public void SetRenderer(IRenderer renderer)
        {
            this.renderer = renderer;
            var size = (Environment.GetEnvironmentVariable("GAME_WINDOW_SIZE") ?? "1280x720").Split('x');
            Window = new GameWindow(int.Parse(size[0]), int.Parse(size[1]), GraphicsMode.Default, "Game");
            Window.Visible = true;
            Window.Resize += (s, e) => { if (surfaceReady) renderer.OnSurfaceChanged(Window.ClientSize.Width, Window.ClientSize.Height); };
            Window.MouseDown += (s, e) => { pressed = true; DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, e.X, e.Y)); };
            Window.MouseMove += (s, e) => { if (pressed) DispatchTouchEvent(new MotionEvent(MotionEventActions.Move, e.X, e.Y)); };
            Window.MouseUp += (s, e) => { pressed = false; DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, e.X, e.Y)); };
        }

        /// <summary>
        /// One turn of the view: window events, then the frame drawn last time is shown and the next
        /// one drawn. The new frame stays in the back buffer until the next Step, so ReadPixel
        /// reads exactly what was drawn. Returns false once the window is closed.
        /// </summary>
        public bool Step()
        {
            MakeCurrent();
            Window.ProcessEvents();
            if (!Window.Exists)
                return false;
            if (surfaceReady)
                Window.SwapBuffers();
            else
            {
                surfaceReady = true;
                renderer.OnSurfaceCreated();
                renderer.OnSurfaceChanged(Window.ClientSize.Width, Window.ClientSize.Height);
            }
            renderer.OnDrawFrame();
            return true;
        }

        /// <summary>
        /// The pixel at (x, y) of the last frame, top-left origin, as 0xRRGGBBAA.
        /// </summary>
        public uint ReadPixel(int x, int y)
        {
            MakeCurrent();
            var px = new byte[4];
            GL.ReadPixels(x, Window.ClientSize.Height - 1 - y, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, px);
            return (uint)(px[0] << 24 | px[1] << 16 | px[2] << 8 | px[3]);
        }

        /// <summary>
        /// The GL context follows the calling thread (xunit may move tests between threads).
        /// </summary>
        void MakeCurrent()
        {
            if (GraphicsContext.CurrentContext != Window.Context)
                Window.MakeCurrent();
        }
    }

    public static class GLUtils
    {
        /// <summary>
        /// Uploads the bitmap as RGBA with colour premultiplied by alpha, as Android's bitmaps are.
        /// </summary>
        public static void TexImage2D(int target, int level, Bitmap bitmap, int border)
        {
            var rgba = (byte[])bitmap.rgba.Clone();
            for (int i = 0; i < rgba.Length; i += 4)
                for (int c = 0; c < 3; c++)
                    rgba[i + c] = (byte)(rgba[i + c] * rgba[i + 3] / 255);
            GL.TexImage2D((TextureTarget2d)target, level, TextureComponentCount.Rgba, bitmap.Width, bitmap.Height, border, PixelFormat.Rgba, PixelType.UnsignedByte, rgba);
        }
    }
}
