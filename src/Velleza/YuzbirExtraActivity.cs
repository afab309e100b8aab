/*
 * Android entry activity for this game: landscape-locked, single-task, and also opened by
 * auto-verified https links under a store path. The constructor starts crash and usage reporting
 * and installs the game object. OnCreate then brings up promotions, billing, referrer tracking,
 * the social and push SDKs, routes pause, resume and activity results to those helpers, and asks
 * for consent before starting ads.
 */
using Android;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Debug = System.Diagnostics.Debugger;
using Com.Facebook.Ads;
using Calrario;
using Calrario.Model;
using Velleza.Plugin.Billing;
using Velleza.Plugin.Facebook;
using Velleza.Plugin.FireBase;
using Velleza.Plugin.InstallReferrer;
using Microsoft.AppCenter;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using Microsoft.AppCenter.Crashes;
using OneSignalSDK.Xamarin;
using UMP;
using Xamarin.Facebook;

namespace Velleza
{
    [Activity(
        Label = "Yuzbir Extra",
        ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.Keyboard,
        ScreenOrientation = ScreenOrientation.SensorLandscape,
        LaunchMode = LaunchMode.SingleTask,
        Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataHost = "games.example",
        DataPathPrefix = "/store",
        DataScheme = "https",
        AutoVerify = true)]
    public class YuzbirExtraActivity : GameActivity
    {
        public YuzbirExtraActivity()
        {
            // Started in the constructor, so reporting is live before OnCreate runs.
            AppCenter.Start("YOUR_APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
            Analytics.SetEnabledAsync(true);
            Game = new Yuzbir.YuzbirGame();
        }
        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            PromotionManager.Setup();
            Billing.Initialize(this, Threading.GetQueue());
            ReferrerReceiver.Init();
            // The social SDK and the ad SDK get the same limited-data-use option before either is
            // initialized further below.
            FacebookSdk.SetDataProcessingOptions(new string[] { "LDU" }, 0, 0);
            AdSettings.SetDataProcessingOptions(new string[] { "LDU" }, 0, 0);
            ActivityResultEvent += (requestCode, resultCode, data) =>
            {
                FbHelper.HandleActivityResult(requestCode, resultCode, data);
            };
            FbHelper.Initialize(I, true);
            PauseEvent += () =>
            {
                AdAPI.Pause();
            };
            ResumeEvent += () =>
            {
                AdAPI.Resume();
            };
            AdAPI.SetUserId(Key.Value);
            // Any exception from reporting or Firebase setup is swallowed so startup goes on; if
            // AppCenter.SetUserId throws, FireBaseHelper.Init is skipped.
            try
            {
                AppCenter.SetUserId(Key.Value);
                FireBaseHelper.Init(this, Key.Value);
            }
            catch (System.Exception)
            {
            }
            OneSignal.Default.NotificationOpened += (result) =>
            {
                PromotionManager.HandleNotificationOpened(result.notification.additionalData);
            };
            OneSignal.Default.PushSubscriptionStateChanged += (current, previous) =>
            {
                // Keeps the latest push user id in UserPreferences each time the subscription
                // changes.
                UserPreferences.OneSignalUserId = current.userId;
            };
            OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID");
            OneSignal.Default.PromptForPushNotificationsWithUserResponse();
            // OnCreate is async void, so it returns to Android at this await; ads are initialized
            // only after the consent step completes, with its result and whether a debugger is
            // attached.
            bool requiredPrivacyPopup = await ConsentHelper.Singleton.AskConsent(I);
            AdAPI.Initialize(I, "YOUR_IRONSOURCE_APP_KEY", requiredPrivacyPopup, Debug.IsAttached);
        }
    }
}
