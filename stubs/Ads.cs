// Stands in for the Google Mobile Ads SDK (Android.Gms.Ads) and the Facebook Audience Network's
// AdSettings. No ad network is here: every load reports "no fill" (code 3), unless a test sets
// RewardedAd.TestFill; such an ad pays its reward when shown, then is dismissed.
using System;
using Android.App;
using Android.Content;
using Android.Gms.Ads.Initialization;
using Android.Gms.Ads.Rewarded;

namespace Android.Gms.Ads
{
    public class AdError
    {
        public AdError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    public class LoadAdError : AdError
    {
        public LoadAdError(int code, string message) : base(code, message) { }
        internal static LoadAdError NoFill => new LoadAdError(3, "No fill.");
    }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() { return new AdRequest(); }
        }
    }

    public class FullScreenContentCallback
    {
        public virtual void OnAdFailedToShowFullScreenContent(AdError err) { }
        public virtual void OnAdDismissedFullScreenContent() { }
    }

    public interface IOnUserEarnedRewardListener
    {
        void OnUserEarnedReward(IRewardItem reward);
    }

    public static class MobileAds
    {
        /// <summary>
        /// Calls the listener at once, on the calling thread and with a null status, where the real
        /// SDK reports completion later with an initialization status object.
        /// </summary>
        public static void Initialize(Context context, IOnInitializationCompleteListener listener)
        {
            Console.WriteLine("[Ads] initialize");
            listener.OnInitializationComplete(null);
        }
    }
}

namespace Android.Gms.Ads.Initialization
{
    public interface IInitializationStatus { }

    public interface IOnInitializationCompleteListener
    {
        void OnInitializationComplete(IInitializationStatus status);
    }
}

namespace Android.Gms.Ads.Rewarded
{
    public interface IRewardItem
    {
        int Amount { get; }
    }

    public class RewardedAdLoadCallback
    {
        public virtual void OnAdLoaded(RewardedAd ad) { }
        public virtual void OnAdFailedToLoad(LoadAdError err) { }
    }

    public class ServerSideVerificationOptions
    {
        public string UserId { get; private set; }

        public class Builder
        {
            readonly ServerSideVerificationOptions options = new ServerSideVerificationOptions();

            public Builder SetUserId(string userId)
            {
                options.UserId = userId;
                return this;
            }

            public ServerSideVerificationOptions Build()
            {
                return options;
            }
        }
    }

    public class RewardedAd
    {
        /// <summary>
        /// Set by a test: the reward amount of a filled ad; 0 means no fill.
        /// </summary>
        public static int TestFill;

        class RewardItem : IRewardItem
        {
            public int Amount { get; set; }
        }

        int reward;

        public FullScreenContentCallback FullScreenContentCallback { get; set; }

        /// <summary>
        /// The callback runs before Load returns, where the real SDK calls it later, once the
        /// request finishes.
        /// </summary>
        public static void Load(Context context, string adUnitId, AdRequest request, RewardedAdLoadCallback callback)
        {
            Console.WriteLine($"[Ads] rewarded load {adUnitId}: " + (TestFill > 0 ? "filled" : "no fill"));
            if (TestFill > 0)
                callback.OnAdLoaded(new RewardedAd { reward = TestFill });
            else
                callback.OnAdFailedToLoad(LoadAdError.NoFill);
        }

        /// <summary>
        /// Only logs the user id, where the real ad sends it with the server-side reward
        /// verification.
        /// </summary>
        public void SetServerSideVerificationOptions(ServerSideVerificationOptions options)
        {
            Console.WriteLine($"[Ads] rewarded user id {options.UserId}");
        }

        public void Show(Activity activity, IOnUserEarnedRewardListener listener)
        {
            Console.WriteLine($"[Ads] rewarded shown: reward {reward}");
            listener.OnUserEarnedReward(new RewardItem { Amount = reward });
            FullScreenContentCallback?.OnAdDismissedFullScreenContent();
        }
    }
}

namespace Android.Gms.Ads.Interstitial
{
    public class InterstitialAdLoadCallback
    {
        public virtual void OnAdLoaded(InterstitialAd ad) { }
        public virtual void OnAdFailedToLoad(LoadAdError err) { }
    }

    public class InterstitialAd
    {
        public FullScreenContentCallback FullScreenContentCallback { get; set; }

        public static void Load(Context context, string adUnitId, AdRequest request, InterstitialAdLoadCallback callback)
        {
            Console.WriteLine($"[Ads] interstitial load {adUnitId}: no fill");
            callback.OnAdFailedToLoad(LoadAdError.NoFill);
        }

        /// <summary>
        /// Never reached, since no interstitial loads.
        /// </summary>
        public void Show(Activity activity) { }
    }
}

namespace Com.Facebook.Ads
{
    public static class AdSettings
    {
        /// <summary>
        /// Only logs the options and ignores country and state, which the real SDK keeps for data
        /// processing.
        /// </summary>
        public static void SetDataProcessingOptions(string[] options, int country, int state)
        {
            Console.WriteLine($"[FacebookAds] data processing options {string.Join(",", options)}");
        }
    }
}
