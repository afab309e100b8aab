/*
 * Connects the game to the Google Mobile Ads SDK and adds small helpers for JSON model mapping,
 * set-difference tracking and full-screen screenshot sprites. Each ad callback class receives SDK
 * events and forwards them to the lazily created AdAPI singleton. That singleton keeps the loaded
 * rewarded and interstitial ads and raises the game's Action fields. A caller loads an ad, waits
 * for the ready action and then shows it, and the stored ad is dropped after it is dismissed or
 * fails. JsonModel builds typed models and lists from parsed JSON values, StateManager reports
 * which values are new in each pass, and Screenshot draws its texture over the whole screen.
 */
namespace Velleza
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Linq;
    using Android.Gms.Ads.Rewarded;
    using Android.Gms.Ads.Interstitial;
    using Velleza.util;
    using OpenTK.Graphics.ES20;


    #region IO/WebServices
    /// <summary>
    /// Receives the result of a rewarded ad load and hands the ad, or the load error's code, to the
    /// singleton.
    /// </summary>
    internal class MyRewardedAdLoadCallback : RewardedAdLoadCallback
	{
		public override void OnAdLoaded(Android.Gms.Ads.Rewarded.RewardedAd ad)
		{
            AdAPI.Singleton.OnRewardedVideoAdLoaded(ad);
		}

		public override void OnAdFailedToLoad(Android.Gms.Ads.LoadAdError err)
		{
            AdAPI.Singleton.OnRewardedVideoAdFailedToLoad(err.Code);
		}
	}

	/// <summary>
	/// Attached to each loaded rewarded ad, so show failures and dismissals reach the singleton,
	/// which clears the stored ad in both cases.
	/// </summary>
	internal class MyRewardedAdShowCallback : Android.Gms.Ads.FullScreenContentCallback
	{
		public override void OnAdFailedToShowFullScreenContent(Android.Gms.Ads.AdError err)
		{
            AdAPI.Singleton.OnRewardedVideoAdFailedToShow(err.Code);
		}

		public override void OnAdDismissedFullScreenContent()
		{
            AdAPI.Singleton.OnRewardedVideoAdDismissed();
		}
	}

    public class MyInterstitialAdLoadCallback : InterstitialAdLoadCallback
	{
		public override void OnAdLoaded(Android.Gms.Ads.Interstitial.InterstitialAd interstitialAd)
		{
            AdAPI.Singleton.OnInterstitialAdLoaded(interstitialAd);
		}

		public override void OnAdFailedToLoad(Android.Gms.Ads.LoadAdError err)
		{
            AdAPI.Singleton.OnInterstitialAdFailedToLoad(err.Code);
		}
	}

	/// <summary>
	/// Attached in OnInterstitialAdLoaded; both events make the singleton forget the ad, so it must
	/// be loaded again before the next show.
	/// </summary>
	internal class MyInterstitialAdShowCallback : Android.Gms.Ads.FullScreenContentCallback
	{
		public override void OnAdFailedToShowFullScreenContent(Android.Gms.Ads.AdError err)
		{
            AdAPI.Singleton.OnInterstitialAdFailedToShow(err.Code);
		}

		public override void OnAdDismissedFullScreenContent()
		{
            AdAPI.Singleton.OnInterstitialAdDismissed();
		}
	}

    /// <summary>
    /// Holds at most one loaded ad of each kind and turns SDK callbacks into the game-facing
    /// actions. It is also the reward listener passed to RewardedAd.Show, which is why it derives
    /// from Java.Lang.Object and implements the Java listener interface.
    /// </summary>
    internal class AdAPI : Java.Lang.Object, Android.Gms.Ads.IOnUserEarnedRewardListener
	{
		//
		// Rewarded
		//
		Android.Gms.Ads.Rewarded.RewardedAd _rewardedVideoAd;
        /// <summary>
        /// Receives an SDK error code from a failed load or show, or -100 when the load callback
        /// delivered a null ad.
        /// </summary>
        public Action<int> OnRewardedError;
        /// <summary>
        /// Receives the amount earned while the ad was shown, or 0 if it was dismissed before any
        /// reward was granted.
        /// </summary>
        public Action<int> OnRewardedDismiss;
        public Action  OnRewardedReady;
        /// <summary>
        /// Set by OnUserEarnedReward while the ad is on screen and reset to 0 once a dismissal or
        /// show failure has been handled.
        /// </summary>
        public int _reward{ get; internal set; }
		//
		// Interstitial
		//
		Android.Gms.Ads.Interstitial.InterstitialAd _interstitialAd;
        public Action OnInterstitialReady;
        public Action<int> OnInterstitialError;
		//

		#region service
		static Android.App.Activity _context
		{
			get
			{
				// Every SDK call goes through the game activity, so if none is set, any load or
				// show throws here instead of passing null to the SDK.
				return Velleza.GameActivity.I ?? throw new System.NullReferenceException("Current Context/Activity is null, ensure that the Main.Android.cs file is setting the CurrentActivity in your source code so the AdAPI can use it.");
			}
		}

        internal class MyOnInitializationCompleteListener : Java.Lang.Object, Android.Gms.Ads.Initialization.IOnInitializationCompleteListener
		{
			public void OnInitializationComplete(Android.Gms.Ads.Initialization.IInitializationStatus s)
			{
				AdAPI.SetTestDevice();
			}
		}

		static AdAPI _singleton;
		//
		public static AdAPI Singleton
		{
			get
			{
				// Created on first access, so every callback and caller share this one instance
				// and its stored ads.
				if (_singleton == null)
					_singleton = new AdAPI();
				return _singleton;
			}
		}
		#endregion

		#region common
		public static void SetTestDevice()
		{
		}

		/// <summary>
		/// Starts the ads SDK; the listener sets test devices once it is ready. The app key, the
		/// privacy answer and the debug flag are not used by this SDK's start.
		/// </summary>
		public static void Initialize(Android.App.Activity activity, string appKey, bool requiredPrivacyPopup, bool debug)
		{
			Android.Gms.Ads.MobileAds.Initialize(activity, new MyOnInitializationCompleteListener());
		}

		/// <summary>
		/// The ads SDK follows the activity's lifecycle by itself, so pause and resume pass nothing
		/// on.
		/// </summary>
		public static void Pause()
		{
		}

		public static void Resume()
		{
		}

		private static string _userId;

		/// <summary>
		/// Kept for the rewarded ads, whose rewards the ad network's server checks by this id.
		/// </summary>
		public static void SetUserId(string userId)
		{
			// Read only when a rewarded ad finishes loading, so it must be set before that load
			// result arrives to be included in the ad's verification options.
			_userId = userId;
		}
		#endregion

		#region rewarded ads
		public void LoadRewardedVideo(string adID)
		{
			// The load is posted to the activity's UI thread, and its result arrives later through
			// MyRewardedAdLoadCallback, not from this method.
			_context.RunOnUiThread(()=>
				Android.Gms.Ads.Rewarded.RewardedAd.Load(_context, adID, new Android.Gms.Ads.AdRequest.Builder().Build(), new MyRewardedAdLoadCallback())
			);
		}

		public void ShowRewardedVideo()
		{
			// Does nothing when no ad is loaded or the last one was already shown and dismissed,
			// so callers should wait for OnRewardedReady.
			if (_rewardedVideoAd != null)
			{
				// Passing this makes OnUserEarnedReward the listener for the reward of this
				// showing.
				_rewardedVideoAd.Show(_context, this);
			}
		}

		internal void OnRewardedVideoAdLoaded(Android.Gms.Ads.Rewarded.RewardedAd rewarded)
		{
			_rewardedVideoAd = rewarded;
			// A null ad is reported as error -100 instead of raising OnRewardedReady.
			if (_rewardedVideoAd == null)
            {
                _reward = 0;
                OnRewardedError?.Invoke(-100);
                return;
            }

            // The show callback and verification options are attached before the ready action, so
            // a show right after it already reports events and carries the user id.
            _rewardedVideoAd.FullScreenContentCallback = new MyRewardedAdShowCallback();
            _rewardedVideoAd.SetServerSideVerificationOptions(new Android.Gms.Ads.Rewarded.ServerSideVerificationOptions.Builder().SetUserId(_userId).Build());

            OnRewardedReady?.Invoke();
		}

        internal void OnRewardedVideoAdFailedToLoad(int errorCode)
        {
            _rewardedVideoAd = null;
            OnRewardedError?.Invoke(errorCode);
		}

		internal void OnRewardedVideoAdFailedToShow(int code)
		{
			_reward = 0;
			_rewardedVideoAd = null;
			OnRewardedError?.Invoke(code);
		}

		internal void OnRewardedVideoAdDismissed()
		{
			// The action gets the reward before it is reset; for example, an earned amount of 10
			// is reported as 10, and a later dismissal without a reward reports 0.
			_rewardedVideoAd = null;
			OnRewardedDismiss?.Invoke(_reward);
			_reward = 0;
		}

		public void OnUserEarnedReward(Android.Gms.Ads.Rewarded.IRewardItem reward)
		{
			// Only the latest amount is kept; it is not added to earlier rewards.
			_reward = reward.Amount;
		}
		#endregion


		#region interstitial ads
		//
		public void LoadInterstitial(string adID)
		{ 
			_context.RunOnUiThread(()=>
				Android.Gms.Ads.Interstitial.InterstitialAd.Load(_context, adID, new Android.Gms.Ads.AdRequest.Builder().Build(), new MyInterstitialAdLoadCallback())
			);
		}

		public void ShowInterstitial()
		{
			if (_interstitialAd != null)
			{
				_interstitialAd.Show(_context);
			}
		}

		internal void OnInterstitialAdLoaded(Android.Gms.Ads.Interstitial.InterstitialAd interstitialAd)
		{
			_interstitialAd = interstitialAd;
			if (_interstitialAd == null)
            {
                OnInterstitialError?.Invoke(-100);
                return;
            }

            _interstitialAd.FullScreenContentCallback = new MyInterstitialAdShowCallback();

            OnInterstitialReady?.Invoke();
		}

        internal void OnInterstitialAdFailedToLoad(int errorCode)
        {
            _interstitialAd = null;
			OnInterstitialError?.Invoke(errorCode);
		}

		internal void OnInterstitialAdFailedToShow(int code)
		{
			_interstitialAd = null;
			OnInterstitialError?.Invoke(code);
		}

		internal void OnInterstitialAdDismissed()
		{
			// Unlike the rewarded flow, no action is raised on dismissal; the ad is forgotten, and
			// LoadInterstitial must run again before the next show.
			_interstitialAd = null;
		}
		#endregion
	}

	/// <summary>
	/// Base for models filled from already-parsed JSON values; subclasses override Deserialize to
	/// read their own fields and Serialize to produce a JSON value.
	/// </summary>
	public class JsonModel
	{
		/// <summary>
		/// Registers dest to be created whenever the generic Deserialize is asked for src at the
		/// top level, and a later call for the same src replaces the earlier mapping.
		/// </summary>
		public static void MapType(System.Type src, System.Type dest)
		{
			_TypeMapping[src] = dest;
		}
		static Dictionary<System.Type, System.Type> _TypeMapping = new Dictionary<Type, Type>();

		public virtual void Deserialize(Object json)
		{
		}
		public virtual Object Serialize()
		{
			throw new Exception("Unimplemented");
		}

		/// <summary>
		/// Chooses a branch by T: lists are rebuilt element by element, JsonModel types are created
		/// and filled, and enums are converted from their numeric value. Any other T, and any null
		/// json, gives default(T).
		/// </summary>
		public static T Deserialize<T>(Object json)
		{
			if (json == null)
			{
				return default(T);
			}
			else if (json is IList && typeof(IList).IsAssignableFrom(typeof(T)))
			{
				// T needs a public parameterless constructor and a generic argument naming the
				// element type, such as List<int>.
				T obj = (T)Activator.CreateInstance(typeof(T));
				IList objList = obj as IList;
				Type arrayElementType = typeof(T).GetGenericArguments()[0];
				// Each element is handled by the kind of element it should become. Models use
				// their own Deserialize, nested lists and enums take a reflective call back into
				// this method with the element type, and other values go through ChangeType. For
				// List<int> and json [1L, 2L], each long becomes an int using the invariant
				// culture; values that are not IConvertible are added unchanged.
				foreach (Object eJson in ((IList)json))
				{
					if (typeof(JsonModel).IsAssignableFrom(arrayElementType))
					{
						// Element models are created from their declared type, because MapType
						// mappings are only looked up for a top-level T.
						Object el = Activator.CreateInstance(arrayElementType);
						((JsonModel)el).Deserialize(eJson);
						objList.Add(el);
					}
					else if (typeof(IList).IsAssignableFrom(arrayElementType) == true || arrayElementType.IsEnum)
						objList.Add(typeof(JsonModel).GetMethod(nameof(Deserialize), 1, new[] { typeof(Object) }).MakeGenericMethod(arrayElementType).Invoke(null, new[] { eJson }));
					else
						objList.Add(eJson is IConvertible ? Convert.ChangeType(eJson, arrayElementType, System.Globalization.CultureInfo.InvariantCulture) : eJson);
				}
				return obj;
			}
			else if (typeof(JsonModel).IsAssignableFrom(typeof(T)))
			{
				// mapType
				Type mappedType;
				// Falls back to T itself when no mapping is registered; a mapped type must derive
				// from T, or the cast below throws.
				if (!_TypeMapping.TryGetValue(typeof(T), out mappedType))
					mappedType = typeof(T);

				System.Console.WriteLine("Generic: " + typeof(T) + " -> " + mappedType);
				JsonModel obj = (JsonModel)Activator.CreateInstance(mappedType);
				obj.Deserialize(json);
				return (T)(Object)obj;
			}
			else if (typeof(T).IsEnum)
			{
				// Enum.ToObject takes integral values, so an enum given as a name string throws
				// here.
				return (T)Enum.ToObject(typeof(T), json);
			}
			return default(T);
		}

		/// <summary>
		/// Returns null for null and for any value that is not a JsonModel, so plain values must be
		/// serialized by the caller.
		/// </summary>
		public static Object Serialize(Object model)
		{
			if (model == null)
				return null;
			if (model is JsonModel)
			{
				return ((JsonModel)model).Serialize();
			}
			return null;
		}
	}

	public class JsonModelParseException : Exception
	{
		public JsonModelParseException() { }
		public JsonModelParseException(string message) : base(message) { }
		public JsonModelParseException(string message, Exception innerException) : base(message, innerException) { }
	}

    /// <summary>
    /// Tracks a set of values across passes. Begin clears Next, Add fills it, and End reports the
    /// values that are new since the previous pass and makes Next the current set.
    /// </summary>
    public class StateManager<T>
    {
        public HashSet<T> Current = new HashSet<T>();
        public HashSet<T> Next = new HashSet<T>();

        public void Clear()
        {
            Current.Clear();
        }

        public void Begin()
        {
            Next.Clear();
        }

        public bool Add(T value)
        {
            // Returns false for a value already added in this pass.
            return Next.Add(value);
        }

        public string End()
        {
            // Stays null when no value is new.
            string noMatch = null;
            foreach (T value in Next)
            {
                if (!Current.Contains(value))
                {
                    if (noMatch != null)
                        noMatch += ",";
                    noMatch += value;
                }
            }

            // Swapping reuses the old Current as the next Next, which Begin clears. Example:
            // Current {a,b} and Next {b,c} return "c", and Current becomes {b,c}; the dropped a is
            // not reported.
            HashSet<T> temp = Current;
            Current = Next;
            Next = temp;
            return noMatch;
        }

        /// <summary>
        /// Returns an empty string, not null, when Current is empty.
        /// </summary>
        public string Dump()
        {
            string s = "";
            foreach (T value in Current)
            {
                if (s != "")
                    s += ",";
                s += value;
            }
            return s;
        }
    }

    /// <summary>
    /// A sprite that covers the full screen with a ScreenshotTexture; it joins the stage's
    /// screenshot list on its first draw and leaves it on Dispose.
    /// </summary>
    public class Screenshot : UISprite
    {
        private ScreenshotTexture _texture;

        public override void Draw()
        {
            if (_texture == null)
            {
                _texture = new ScreenshotTexture();
                // The Contains check keeps the sprite from being listed twice.
                if (!Stage2D.I._screenshotStack.Contains(this))
                    Stage2D.I._screenshotStack.Add(this);
            }

            // The sprite's own transform is ignored: the quad is drawn in screen coordinates with
            // the identity model matrix. The previous matrix is then restored, so later sprites
            // draw as before.
            Matrix2D originalTM = Render2D.getModelMatrix();

            Render2D.setModelMatrix(Matrix2D.IDENTITY);
            Render2D.beginQuad(_texture, Color);
            Render2D.drawTexture(0, 0, Device.screenWidth, Device.screenHeight, 0, 1, 1);
            Render2D.setModelMatrix(originalTM);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_texture != null)
            {
                _texture.dispose();
                _texture = null;
            }

            // The sprite is removed from the stage list whether or not it was ever drawn.
            Stage2D.I._screenshotStack.Remove(this);
        }
    }
    #endregion
}
