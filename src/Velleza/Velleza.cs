namespace velleza
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Linq;
    using Android.Gms.Ads.Rewarded;
    using Android.Gms.Ads.Interstitial;
    using velleza.K;
    using velleza.util;
    using velleza.geom;
    using OpenTK.Graphics.ES20;


    #region IO/WebServices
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
		public override void OnAdLoaded(Android.Gms.Ads.Interstitial.InterstitialAd _interstitialAd)
		{
            AdAPI.Singleton.OnInterstitialAdLoaded(_interstitialAd);
		}

		public override void OnAdFailedToLoad(Android.Gms.Ads.LoadAdError err)
		{
            AdAPI.Singleton.OnInterstitialAdFailedToLoad(err.Code);
		}
	}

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
    /// Shared holder for one rewarded and one interstitial ad; the callback classes forward SDK
    /// events to Singleton, which passes them on to the actions the game sets.
    /// </summary>
    internal class AdAPI : Java.Lang.Object, Android.Gms.Ads.IOnUserEarnedRewardListener
	{
		//
		// Rewarded
		//
		Android.Gms.Ads.Rewarded.RewardedAd _rewardedVideoAd;
        public Action<int> OnRewardedError;
        public Action<int> OnRewardedDismiss;
        public Action  OnRewardedReady;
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
				// Throws when GameActivity.I is null, so every load and show needs the activity
				// set first.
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
		#endregion

		#region rewarded ads
		public void LoadRewardedVideo(string adID)
		{
			// Loading runs on the activity's UI thread; the result arrives through
			// MyRewardedAdLoadCallback.
			_context.RunOnUiThread(()=>
				Android.Gms.Ads.Rewarded.RewardedAd.Load(_context, adID, new Android.Gms.Ads.AdRequest.Builder().Build(), new MyRewardedAdLoadCallback())
			);
		}

		public void ShowRewardedVideo()
		{
			// Showing with nothing loaded does nothing and fires no callback.
			if (_rewardedVideoAd != null)
			{
				// Passing this as the listener lets OnUserEarnedReward store the amount before the
				// dismiss event reports it.
				_rewardedVideoAd.Show(_context, this);
			}
		}

		internal void OnRewardedVideoAdLoaded(Android.Gms.Ads.Rewarded.RewardedAd rewarded)
		{
			_rewardedVideoAd = rewarded;
			// A null ad is reported as error -100 through the same action as a load failure, with
			// the reward cleared.
			if (_rewardedVideoAd == null)
            {
                _reward = 0;
                OnRewardedError?.Invoke(-100);
                return;
            }

            // The show callback must be attached before Show, or failed-show and dismiss events
            // would not reach this class.
            _rewardedVideoAd.FullScreenContentCallback = new MyRewardedAdShowCallback();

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
			// The ad is dropped after a failed show, so another load is needed before the next
			// show.
			_rewardedVideoAd = null;
			OnRewardedError?.Invoke(code);
		}

		internal void OnRewardedVideoAdDismissed()
		{
			_rewardedVideoAd = null;
			// The reward is reported on dismiss, not when earned; it is 0 unless
			// OnUserEarnedReward ran since the last reset. Example: earned 10, dismiss passes 10,
			// then _reward returns to 0.
			OnRewardedDismiss?.Invoke(_reward);
			_reward = 0;
		}

		public void OnUserEarnedReward(Android.Gms.Ads.Rewarded.IRewardItem p)
		{
			_reward = p.Amount;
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
			// Dismissal fires no game action; only the reference is dropped, so a later show does
			// nothing until a new load.
			_interstitialAd = null;
		}
		#endregion
	}

	public class JsonModel
	{
		/// <summary>
		/// Deserialize&lt;T&gt; then builds dest when asked for src; a later call for the same src
		/// replaces the earlier one.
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
		/// Null json gives default(T); T types that match none of the branches below also give
		/// default(T).
		/// </summary>
		public static T Deserialize<T>(Object json)
		{
			if (json == null)
			{
				return default(T);
			}
			else if (json is IList && typeof(IList).IsAssignableFrom(typeof(T)))
			{
				// T needs a parameterless constructor.
				T obj = (T)Activator.CreateInstance(typeof(T));
				IList objList = obj as IList;
				// The element type is the first generic argument, so T must be generic, such as
				// List<X>.
				Type arrayElementType = typeof(T).GetGenericArguments()[0];
				foreach (Object eJson in ((IList)json))
				{
					// Elements are built from their declared type; MapType is not applied to list
					// elements.
					if (typeof(JsonModel).IsAssignableFrom(arrayElementType))
					{
						Object el = Activator.CreateInstance(arrayElementType);
						((JsonModel)el).Deserialize(eJson);
						objList.Add(el);
					}
					else if (typeof(IList).IsAssignableFrom(arrayElementType) == true)
						objList.Add(Deserialize<IList>(eJson));
					else
						objList.Add(Deserialize<object>(eJson));
				}
				return obj;
			}
			else if (typeof(JsonModel).IsAssignableFrom(typeof(T)))
			{
				// mapType
				Type mappedType;
				// Without a registered mapping, T itself is created.
				if (!_TypeMapping.TryGetValue(typeof(T), out mappedType))
					mappedType = typeof(T);

				System.Console.WriteLine("Generic: " + typeof(T) + " -> " + mappedType);
				JsonModel obj = (JsonModel)Activator.CreateInstance(mappedType);
				obj.Deserialize(json);
				return (T)(Object)obj;
			}
			else if (typeof(T).IsEnum)
			{
				// Enum.ToObject needs an integral value, so json must hold one.
				return (T)Enum.ToObject(typeof(T), json);
			}
			return default(T);
		}

		/// <summary>
		/// Only JsonModel instances are serialized; null and anything else give null.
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

	public class TextField : Label
    {
        public int MaxLength;
        public int MinLength;

        public Action<Sprite2D> OnCancel;
        public Action<Sprite2D> OnSuccess;
        public Action<Sprite2D> OnContinue;
        public Action<Sprite2D> OnEnd;
        public Action<Sprite2D> OnInvalidLength;
        public Action<Sprite2D> OnChange;

        public bool AutoFocus;
        public bool AutoClose = true;

        public int InputType;

        protected string _placeHolder;

        public uint CaretColor { get; set; }

        public override void Init()
        {
            base.Init();
			// InputField removes this handler while its keyboard is open and re-adds it on close.
			OnPointerDown += PointerDownHandler;
        }

        public virtual void PointerDownHandler(Sprite2D sprite)
        {
            if (sprite is TextField)
                CreateInputField();
        }

        private void CreateInputField()
        {
        }
    }

    /// <summary>
    /// Double-buffered sets: Begin clears Next, Add fills it, End swaps them and reports what was
    /// not in the previous Current.
    /// </summary>
    public class StateManager<T>
    {
        public HashSet<T> Current = new HashSet<T>();
        public HashSet<T> Next = new HashSet<T>();

        /// <summary>
        /// Only Current is emptied, so the next End reports every added value as new.
        /// </summary>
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
            return Next.Add(value);
        }

        public string End()
        {
            // Stays null when nothing is new, including when Next is empty. Example: Current
            // {a,b}, Next {b,c} gives "c", and Current becomes {b,c}.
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

            // The old Current is reused as Next; Begin clears it before the next round.
            HashSet<T> temp = Current;
            Current = Next;
            Next = temp;
            return noMatch;
        }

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

    public class InputField : TextField
    {
        public Action<Sprite2D> OnKeyboardShowed;
		//
		// Summary:
		//     The type of action that user can take for keyboard.
		public int ReturnType;
		//
		// Summary:
		//   number format
		public bool NumberFormat;
		//
		// Summary:
		//   text box will be cleared when focus
		public bool AutoClear;
		//
		// Summary:
		//   text box color when input is invalid
		public uint InvalidColor;
		//
		// Summary:
		//   desired width
        public float DesiredWidth;

        public int MaxNumber;
        public int MinNumber;
        private float _originalY;

		//
		// Summary:
		//   actual text pure text
		public string RealText { get; internal set; }
        //
		// Summary:
		//   the desired/visible height of the keyboard when keyboard is showed
        public static int lastHeight { get; internal set; }
        private Sprite2D _keyboardSensitive;
        private float _initialWidth;
        private const int _caretMarginX = 2;
        private int _lastLength;

        private bool _isFieldActive;
        private bool _firstTime;
        private float _caretX;
        private float _caretY;
        private int _caretTimer;
        private int _caretLocation;
        private uint _originalColor;

        public override void Init()
        {
            base.Init();
			//
            _caretY = Height * 0.5f - Size * 0.5f;

            // DesiredWidth is taken from Width only when Width is nonzero; the Text at Init
            // becomes the placeholder.
            if (Width != 0)
            {
                _initialWidth = DesiredWidth = Width;
            }

            _firstTime = true;
            _originalColor = Color;
            _placeHolder = Text;
        }

        public override void PointerDownHandler(Sprite2D sprite)
        {
            if (sprite is TextField)
                CreateHiddenInputField();
        }

        private void CreateHiddenInputField()
        {
            // Setup runs later, while the active flag and handler removal below take effect at
            // once.
            Stage2D.I.InvokeLater(() =>
            {
                lastHeight = 0;

                Keyboard.ReturnKeyType = (ReturnKeyType)ReturnType;
                if (_firstTime)
                {
                    _placeHolder = Text;
                }

                // AutoClear empties the field on every open, except with ReturnType 2, where it
                // clears only on the first open.
                if (AutoClear && (ReturnType != 2 || _firstTime))
                {
                    Text = "";
                }

                RealText = Text;

                _keyboardSensitive = this;

                // Finds the nearest sprite, starting with this one, that is KeyboardSensitive; it
                // is shifted by the keyboard height and restored on close.
                while (_keyboardSensitive != null)
                {
                    if (_keyboardSensitive.KeyboardSensitive)
                        break;
                    _keyboardSensitive = _keyboardSensitive.Parent;
                }

                if (_keyboardSensitive != null)
                {
                    _originalY = _keyboardSensitive.Y;
                }

                SetVisibleText(Text);
                SetCaretPosition(Text);

                // With NumberFormat the keyboard edits the number without commas.
                Keyboard.Text = NumberFormat ? Text.Replace(",", "") : Text;

                Keyboard.Type = (KeyboardType)InputType;
                Keyboard.MaxLength = MaxLength;
                Keyboard.MinLength = MinLength;
                Keyboard.AutoClose = AutoClose;

				Keyboard.Show(()=>
				{
					bool resetText = true;
					// Commas are not counted with NumberFormat: "1,234" counts 4.
					int length = NumberFormat ? RealText.Replace(",", "").Length : RealText.Length;
					bool isContinueType = Keyboard.ReturnKeyType == ReturnKeyType.Continue;

					// Cancel is reported only for fields that are not InputType 1 and not
					// Continue; otherwise the length checks below decide.
					if (Keyboard.Canceled && InputType != 1 && !isContinueType)
					{
						OnCancel?.Invoke(this);
					}
					else if (((MinLength != 0 && length < MinLength) || (MaxLength != 0 && length > MaxLength)))
					{
						OnInvalidLength?.Invoke(this);
					}
					else if (isContinueType)
					{
						// Continue keeps the typed text instead of restoring the placeholder.
						resetText = false;
						OnContinue?.Invoke(this);
					}
					else
					{
						OnSuccess?.Invoke(this);
					}

					CloseKeyboard(resetText);
				}, 
				(string txt) =>
				{
					if (InputType == 1)
					{
						double number = txt.ToDouble();
						// A zero MinLength, MinNumber or MaxNumber is not checked; a failed bound
						// shows InvalidColor while typing.
						Color = (MinLength != 0 && txt.Length < MinLength || MinNumber != 0 && number < MinNumber || MaxNumber != 0 && number > MaxNumber) ? InvalidColor : _originalColor;
						if (NumberFormat)
							txt = Format.numberFormat(number);
					}
					else
						Color = (MinLength != 0 && txt.Length < MinLength) ? InvalidColor : _originalColor;

					RealText = txt;
					SetVisibleText(txt);
					SetCaretPosition(Text);
					OnChange?.Invoke(this);
				},
				false,
				(int height) =>
				{
					// lastHeight is static, shared by all fields; only a changed height while
					// active moves the sprite.
					if (_keyboardSensitive != null && lastHeight != height && _isFieldActive)
					{
						lastHeight = height;

						// Restoring Y first keeps the new offset from stacking on an earlier
						// shift.
						if (_keyboardSensitive.Y != _originalY)
							_keyboardSensitive.Y = _originalY;

						float y = _keyboardSensitive.GlobalToLocal(0, lastHeight).y;

						_keyboardSensitive.Y = y;
						// Stores the negated local y, not the raw height: local y -300 gives 300.
						lastHeight = (int)y * -1;

						OnKeyboardShowed?.Invoke(this);
					}
				});
			});

            _isFieldActive = true;
            OnPointerDown -= PointerDownHandler;
        }

        private void CloseKeyboard(bool resetText = true)
        {
            _isFieldActive = false;
            if (_keyboardSensitive != null)
                _keyboardSensitive.Y = _originalY;
            Width = _initialWidth;
            Color = _originalColor;

            // Re-added only when no handler is attached at all, after a 100 ms delay.
            if (OnPointerDown == null)
            {
                Timer.delay(() =>
                {
                    OnPointerDown += PointerDownHandler;
                }, 100);
			}

            Keyboard.MaxLength = Keyboard.MinLength = 0;

            // The placeholder returns when reset is requested or the text is empty; _firstTime
            // follows, so the next open re-reads the placeholder.
            bool placeHolder = resetText || Text == "";

            if (placeHolder)
            {
                RealText = NumberFormat ? _placeHolder.Replace(",", "") : _placeHolder;
                Text = _placeHolder;
            }
            else
                RealText = NumberFormat ? Text.Replace(",", "") : Text;


            _firstTime = placeHolder;
        }

        public override void Draw()
        {
            base.Draw();

            if (_isFieldActive)
            {
                ++_caretTimer;
                // The caret shows for 20 draw calls, then hides for 20.
                if ((_caretTimer / 20) % 2 == 0)
                {
                    Render2D.fillRect(_caretX, _caretY, 2, Size * 1, CaretColor);
                }
            }
        }

        void SetVisibleText(string text)
        {
            int len = text.Length;
            float width = Font.measureText(text, 0, len, Kerning, false);

            // Characters are dropped from the front until the rest fits, so the end of long text
            // stays visible.
            if (width > DesiredWidth)
            {
                int start = 0;

                while (Font.measureText(text, start, len - start, Kerning, false) > DesiredWidth)
                {
                    start++;
                }

                Text = text.Substring(start, len - start);
            }
            else if (width < DesiredWidth)
            {
                Text = text;
            }

            // With HAlign above 0 the width follows the full text width, capped at DesiredWidth.
            if (HAlign > 0)
                Width = Mathf.Min(DesiredWidth, width);
        }

        /// <summary>
        /// The caret moves by the change in length since the last call, is clamped to [0, length],
        /// and its x is measured over Text plus 2.
        /// </summary>
        private void SetCaretPosition(string fieldText)
        {
			int length = fieldText.Length;
			int diffLength = length - _lastLength;

			_caretLocation += diffLength;
			_lastLength = length;

			if (_caretLocation > length)
				_caretLocation = length;
			else if (_caretLocation < 0)
				_caretLocation = 0;

			_caretX = Font.measureText(Text, 0, _caretLocation, Kerning, false) + 2;
		}

        public void DoneButton()
        {
            CloseKeyboard();
            Keyboard._Dismiss();
        }

		#region Noticeable imports
		private void HideKeyboard()
		{
			// ReturnType 2 fields also close and restore the placeholder; others only hide.
			if (ReturnType == 2)
				CloseKeyboard();
			Keyboard.HideAndCallback();
		}

		public override void Dispose()
		{
			// An open keyboard is hidden before the sprite goes away.
			if (_isFieldActive)
				HideKeyboard();
			base.Dispose();
		}
		#endregion
    }

    public class Screenshot : UISprite
    {
        private ScreenshotTexture _texture;

        public override void Draw()
        {
            // The texture is created on first draw, and the sprite is added to the stage's
            // screenshot stack once.
            if (_texture == null)
            {
                _texture = new ScreenshotTexture();
                if (!Stage2D.I._screenshotStack.Contains(this))
                    Stage2D.I._screenshotStack.Add(this);
            }

            Matrix2D originalTM = Render2D.getModelMatrix();

            // The identity matrix makes the texture cover the whole screen whatever this sprite's
            // transform; the old matrix is put back after.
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

            // Leaving the stack keeps the stage from holding a disposed sprite.
            Stage2D.I._screenshotStack.Remove(this);
        }
    }
    #endregion
}
