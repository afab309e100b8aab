using Android.App;
using Android.Content;

namespace Velleza
{
    /// <summary>
    /// Screen size (from the GL surface; 1280x720 until one exists) and the device's apps reached
    /// through intents.
    /// </summary>
    public static class Device
    {
        public static int WindowWidth { get; internal set; } = 1280;
        public static int WindowHeight { get; internal set; } = 720;
        public static int screenWidth => WindowWidth;
        public static int screenHeight => WindowHeight;

        /// <summary>
        /// Insets kept clear of display cut-outs; the window has none.
        /// </summary>
        public static int screenSafeLeft => 0;
        public static int screenSafeRight => 0;

        /// <summary>
        /// True on an emulator.
        /// </summary>
        public static bool IsVirtual => false;

        public static void OpenUrl(string url, string action = Intent.ActionView)
        {
            Application.Context.StartActivity(new Intent(action, Android.Net.Uri.Parse(url)));
        }

        public static void OpenStoreUrl(string package)
        {
            OpenUrl("market://details?id=" + package);
        }

        /// <summary>
        /// The rating page of an Android app is its store page.
        /// </summary>
        public static void OpenRateUrl(string appId)
        {
            OpenStoreUrl(appId);
        }

        public static void OpenMusicPlayer()
        {
            Application.Context.StartActivity(new Intent("android.intent.action.MUSIC_PLAYER"));
        }
    }
}
