/*
 * InputField turns a Label into a text box that edits through the on-screen keyboard. TextField
 * adds the shared settings and callbacks and hooks pointer-down in Init; InputField overrides the
 * handler to set up Keyboard on a later stage tick. While the keyboard is open, each text change
 * updates RealText, shows the tail that fits DesiredWidth, recolours invalid input and moves the
 * caret. The nearest KeyboardSensitive ancestor is lifted to follow the keyboard's height.
 * CloseKeyboard undoes all of this and re-arms the pointer handler after a delay.
 */
namespace Velleza
{
    using System;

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
			OnPointerDown += PointerDownHandler;
        }

        /// <summary>
        /// Only a TextField passed as the sprite opens input.
        /// </summary>
        public virtual void PointerDownHandler(Sprite2D sprite)
        {
            if (sprite is TextField)
                CreateInputField();
        }

        private void CreateInputField()
        {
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

            // With a zero Width, DesiredWidth and _initialWidth keep their current values.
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

        /// <summary>
        /// The setup runs later through InvokeLater, but the two statements after that call run at
        /// once. So the field is active and stops reacting to pointer-down before the keyboard
        /// opens.
        /// </summary>
        private void CreateHiddenInputField()
        {
            Stage2D.I.InvokeLater(() =>
            {
                lastHeight = 0;

                Keyboard.ReturnKeyType = (ReturnKeyType)ReturnType;
                if (_firstTime)
                {
                    _placeHolder = Text;
                }

                // _firstTime is true until a close keeps typed text, so AutoClear empties the
                // field on every first open and on any open when ReturnType is not 2.
                if (AutoClear && (ReturnType != 2 || _firstTime))
                {
                    Text = "";
                }

                RealText = Text;

                _keyboardSensitive = this;

                // Starts at this field itself and stops at the first sprite, up the parent chain,
                // marked KeyboardSensitive; its Y is saved for restoring.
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

                // With NumberFormat, the keyboard gets the text without commas.
                Keyboard.Text = NumberFormat ? Text.Replace(",", "") : Text;

                Keyboard.Type = (KeyboardType)InputType;
                Keyboard.MaxLength = MaxLength;
                Keyboard.MinLength = MinLength;
                Keyboard.AutoClose = AutoClose;

				Keyboard.Show(()=>
				{
					// Checks run in order: a cancel (not for InputType 1 or Continue), then a
					// length outside MinLength..MaxLength (0 turns off either bound), then
					// Continue, which keeps the typed text, else success. Length ignores commas
					// when NumberFormat is set.
					bool resetText = true;
					int length = NumberFormat ? RealText.Replace(",", "").Length : RealText.Length;
					bool isContinueType = Keyboard.ReturnKeyType == ReturnKeyType.Continue;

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
					// For InputType 1 the text is parsed as a number and shown in InvalidColor
					// when too short or outside MinNumber..MaxNumber; a 0 bound is not checked.
					// With NumberFormat, RealText holds the formatted number.
					if (InputType == 1)
					{
						double number = txt.ToDouble();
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
					// Acts only on a new height while active. Y is reset first so the local point
					// is measured from the saved position; the sprite then moves to the local y of
					// screen point (0, height), and lastHeight stores that y negated.
					if (_keyboardSensitive != null && lastHeight != height && _isFieldActive)
					{
						lastHeight = height;

						if (_keyboardSensitive.Y != _originalY)
							_keyboardSensitive.Y = _originalY;

						float y = _keyboardSensitive.GlobalToLocal(0, lastHeight).y;

						_keyboardSensitive.Y = y;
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

            // OnPointerDown is null only when no handler is left, as after the unsubscribe on
            // open; the handler is added back after a delay of 100.
            if (OnPointerDown == null)
            {
                Timer.delay(() =>
                {
                    OnPointerDown += PointerDownHandler;
                }, 100);
			}

            Keyboard.MaxLength = Keyboard.MinLength = 0;

            // The placeholder comes back when the text is reset or left empty; _firstTime follows,
            // so the next open re-reads the placeholder.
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
                // The caret blinks by draw count: 20 draws on, then 20 draws off.
                if ((_caretTimer / 20) % 2 == 0)
                {
                    Render2D.fillRect(_caretX, _caretY, 2, Size * 1, CaretColor);
                }
            }
        }

        /// <summary>
        /// Wider text loses leading characters until the rest fits DesiredWidth, so the end near
        /// the caret stays visible.
        /// </summary>
        void SetVisibleText(string text)
        {
            int len = text.Length;
            float width = Font.measureText(text, 0, len, Kerning, false);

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

            // Width is measured from the full text, not the trimmed one.
            if (HAlign > 0)
                Width = Mathf.Min(DesiredWidth, width);
        }

        /// <summary>
        /// The caret moves by the change in length since the last call: length 3 to 5 moves it
        /// right by 2, clamped to 0..length. Its x is the width of that many characters of Text
        /// plus the 2-pixel margin.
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

			_caretX = Font.measureText(Text, 0, _caretLocation, Kerning, false) + _caretMarginX;
		}

        /// <summary>
        /// Closes with the placeholder restored, then dismisses the keyboard.
        /// </summary>
        public void DoneButton()
        {
            CloseKeyboard();
            Keyboard._Dismiss();
        }

		#region Noticeable imports
		private void HideKeyboard()
		{
			// With ReturnType 2, the field closes here before the keyboard is hidden.
			if (ReturnType == 2)
				CloseKeyboard();
			Keyboard.HideAndCallback();
		}

		public override void Dispose()
		{
			// An open keyboard is hidden before the label is disposed.
			if (_isFieldActive)
				HideKeyboard();
			base.Dispose();
		}
		#endregion
    }

}
