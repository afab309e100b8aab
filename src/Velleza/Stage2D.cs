using System;
using System.Collections.Generic;

namespace Velleza
{
	public class Stage2D : Sprite2D
	{
		public const String ON_POP_DIALOG = "onVellezaStage2DpopDialog";
		public const String ON_PUSH_DIALOG = "onVellezaStage2DpushDialog";

		/// <summary>
		/// The one shared instance; it stays null until Setup runs.
		/// </summary>
		public static Stage2D I;

		public Point2D designSize;
		public float scaleFactor;
		public Type blockingSpriteClass;

		/// <summary>
		/// These are static, so they belong to the type rather than to the instance. The pointer
		/// fields hold raw screen coordinates from the last down, move or up event.
		/// </summary>
		private static float _pointerX, _pointerY;
		private static int _bgColor;

		/// <summary>
		/// True from pointer down until pointer up; it is set even when the stage itself is not
		/// interactive.
		/// </summary>
		public bool isPointerDown;
		/// <summary>
		/// The sprite that took the last pointer down. Up and click events bubble from it, and
		/// pointer up clears it.
		/// </summary>
		private Sprite2D _interactiveSprite;

		/// <summary>
		/// Creates the instance only on the first call. Later calls are ignored, even when they
		/// pass a different design size.
		/// </summary>
		public static void Setup(Point2D designSize)
		{
			if(I == null)
				I = new Stage2D(designSize);
		}

		/// <summary>
		/// Every OnUpdate sets this to true, and Render passes it to Render2D.prepare.
		/// </summary>
		internal bool ClearBackground;

        /*
		 * Render
		 */

        internal float _FPS;
		/// <summary>
		/// _FPS counts frames in the current one-second window. _LastFPS holds the count of the
		/// last finished window and reads 60 until the first window closes.
		/// </summary>
		internal float _LastFPS = 60;
		/// <summary>
		/// Tick at which the current one-second window started.
		/// </summary>
		internal long _FPSTimer;
		/// <summary>
		/// Number of consecutive finished windows below 50 frames while nothing is loading;
		/// RenderSprite acts on it once it reaches 3.
		/// </summary>
		internal int _LowFPSCounter;
		
		public float FPS
        {
			get
            {
				return _LastFPS;
            }
        }

		/// <summary>
		/// Number of HideScene sprites drawn in the previous frame; Render copies it from the
		/// running counter before resetting that counter to zero.
		/// </summary>
		public int HideSceneCount;
		private int HideSceneCountCurrent;

		/// <summary>
		/// Render trims disposed entries from the top and uses only the top entry that remains.
		/// </summary>
		internal List<Screenshot> _screenshotStack = new List<Screenshot>();

		/// <summary>
		/// A new value reaches Render2D only when it differs from the stored one. Since _bgColor
		/// starts at 0, setting 0 before any other colour never reaches Render2D.
		/// </summary>
		public int BackgroundColor
		{
			get { return _bgColor; }
			set
			{
				if (value != _bgColor)
				{
					_bgColor = value;
					Render2D.SetBGColor(value);
				}
			}
		}

		/// <summary>
		/// The design size is stored before OnResize because OnResize reads it; the flags make the
		/// stage interactive and part of the stage.
		/// </summary>
		private Stage2D(Point2D designSize)
		{
			this.designSize = designSize;
			setFlags(INTERACTIVE | INTERACTIVE_CHILDREN | IN_STAGE);

            OnResize();
			Input.addPointerListener(_PointerListener);
		}

		/// <summary>
		/// Fits the design size inside the screen while keeping its aspect ratio, then centres it.
		/// Example: design 720x1280 on a 1080x1800 screen gives factor 1.777…, so the width fit
		/// needs a height of 1920. That exceeds 1800, so the fit uses the height: scaleFactor =
		/// 1800/1280 = 1.40625, the width becomes 1012.5 and X = (1080-1012.5)/2 = 33.75.
		/// </summary>
		public void OnResize()
		{
			float designWidth = this.designSize.x;
			float designHeight = this.designSize.y;
			float factor = designHeight / designWidth;
			float width = Device.screenWidth, height = (int)(width * factor);

			// The 2-unit slack lets the truncated height run slightly past the screen before the
			// fit switches to height.
			if (height - 2 > Device.screenHeight)
			{
				height = Device.screenHeight;
				width = (int)(height / factor);

				scaleFactor = height / designHeight;
			}
			else
            {
				scaleFactor = width / designWidth;
            }

			// Both sizes are rebuilt from scaleFactor, so ScaleX and ScaleY below always equal
			// scaleFactor.
			width = scaleFactor * this.designSize.x;
			height = scaleFactor * this.designSize.y;

			this.ScaleX = width / designWidth;
			this.ScaleY = height / designHeight;

			// Centres the scaled stage, which leaves equal borders on the axis that does not fill
			// the screen.
			this.X = (Device.screenWidth - width) / 2;
			this.Y = (Device.screenHeight - height) / 2;
			this.PivotX = this.PivotY = 0.0f;
		}

		/// <summary>
		/// Multiplies the design coordinates by scaleFactor, then inverse-transforms the result
		/// through the view matrix into p.
		/// </summary>
		public Point2D toScreenCoordinate(float x, float y)
        {
			Point2D p = new Point2D(0, 0);
            this.GetViewMatrix().inverseTransform(x * I.scaleFactor, y * I.scaleFactor, p);

			return p;
		}

		/// <summary>
		/// Divides by scaleFactor only; with scaleFactor 1.5, a size of 300x150 gives 200x100.
		/// </summary>
		public Point2D toScreenSize(float width, float height)
		{
			Point2D p = new Point2D(0, 0);
			p.x = width / I.scaleFactor;
			p.y = height / I.scaleFactor;

			return p;
		}

		/// <summary>
		/// Pointer types other than down, move and up are ignored.
		/// </summary>
		void _PointerListener(int type, float x, float y)
		{
			switch (type)
			{
				case Input.PointerDown:
					_HandlePointerDown(x, y);
					break;
				case Input.PointerMove:
					_HandlePointerMove(x, y);
					break;
				case Input.PointerUp:
					_HandlePointerUp(x, y);
					break;
			}
		}
		private float _clickX, _clickY, _clickTime;
		/// <summary>
		/// Hit-tests the pointer. OnPointerDown bubbles from the hit sprite through each ancestor
		/// that is interactive or has interactive children. Disposed ancestors are skipped, and
		/// bubbling ends at the first one with StopPropagation.
		/// </summary>
		void _HandlePointerDown(float pX, float pY)
		{
			isPointerDown = true;

			if (this.Interactive)
			{
				_pointerX = pX;
				_pointerY = pY;
				Sprite2D sprite = HitTest(pX, pY);

				// A second down on the sprite that is already tracked fires nothing.
				if (_interactiveSprite != sprite)
				{
					// The previously tracked sprite gets a single OnPointerUp with no bubbling and
					// no click.
					if (_interactiveSprite != null && _interactiveSprite.OnPointerUp != null)
					{
						if (!_interactiveSprite.IsDisposed)
							_interactiveSprite.OnPointerUp(_interactiveSprite);
					}

					if (sprite != null)
					{
						Sprite2D p = sprite;
						for (; p != null; p = p.Parent)
						{
							if (p.Interactive || p.InteractiveChildren)
							{
								if (p.IsDisposed)
									continue;

								if (p.OnPointerDown != null)
									p.OnPointerDown(sprite);

								if (p.StopPropagation)
									break;
							}
						}

						_interactiveSprite = sprite;
						_clickX = pX;
						_clickY = pY;
						_clickTime = Platform.GameTime;
					}
					else
						_interactiveSprite = null;
				}
			}
		}

		/// <summary>
		/// Bubbles OnPointerUp, and OnClick when the pointer barely moved, from the tracked sprite
		/// up its ancestors, with the same skip and stop rules as pointer down.
		/// </summary>
		void _HandlePointerUp(float pX, float pY)
		{
			_pointerX = pX;
			_pointerY = pY;
			isPointerDown = false;

			if (_interactiveSprite != null)
			{
				// Both axes must stay within 32 units of the down position. A down at (100,100)
				// followed by an up at (120,131) is a click; an up at (100,132) is not, because 32
				// is not below 32.
				bool click = Mathf.Abs(pX - _clickX) < 32 && Mathf.Abs(pY - _clickY) < 32;

				Sprite2D p = _interactiveSprite;
				for (; p != null; p = p.Parent)
				{
					if (p.Interactive || p.InteractiveChildren)
					{
						if (p.IsDisposed)
							continue;

						if (p.OnPointerUp != null)
							p.OnPointerUp(_interactiveSprite);

						if (click && p.OnClick != null)
							p.OnClick(_interactiveSprite);

						if (p.StopPropagation)
							break;
					}
				}

				_interactiveSprite = null;
			}
		}

		public Sprite2D currentInteractiveSprite
        {
			get
            {
				return _interactiveSprite;
            }
        }

		/// <summary>
		/// Re-applies the last stored pointer position through the move handler.
		/// </summary>
		public void updatePointerMove()
        {
			this._HandlePointerMove(_pointerX, _pointerY);
		}

		/// <summary>
		/// Pointer moves only record the position; they fire no sprite callbacks.
		/// </summary>
		void _HandlePointerMove(float pX, float pY)
		{
			_pointerX = pX;
			_pointerY = pY;
		}

		/// <summary>
		/// Depth-first, with each parent handled before its children.
		/// </summary>
		void InvalidateSprite(Sprite2D sprite)
		{
			sprite.InvalidateContentIfRequired();
			for (var child = sprite.FirstChild; child != null; child = child.Next)
				InvalidateSprite(child);
		}

		/// <summary>
		/// Pending actions. The array doubles when full, for example from 16 to 32 slots, and null
		/// actions are dropped.
		/// </summary>
		private Action[] _invokeLaterList = new Action[16];
		private int _invokeLaterCount;
		public void InvokeLater(Action action)
		{
			if (action != null)
			{
				if (_invokeLaterCount == _invokeLaterList.Length)
				{
					Action[] newActionArr = new Action[_invokeLaterList.Length * 2];
					Array.Copy(_invokeLaterList, newActionArr, _invokeLaterList.Length);
					_invokeLaterList = newActionArr;
				}

				_invokeLaterList[_invokeLaterCount++] = action;
			}
		}

		public override float GetNaturalWidth()
        {
			return designSize.x;
        }

		public override float GetNaturalHeight()
		{
			return designSize.y;
		}

		/// <summary>
		/// The stage is the root, so its local matrix is its world matrix.
		/// </summary>
		public override Matrix2D GetWorldMatrix()
        {
			return GetLocalMatrix();
		}

		/// <summary>
		/// A frame that falls inside the current one-second tick window only adds to _FPS. The
		/// first frame after the window closes publishes the count to _LastFPS and starts a new
		/// window.
		/// </summary>
		public void OnUpdate()
		{
			long t = DateTime.Now.Ticks;
			if (t - _FPSTimer <= TimeSpan.TicksPerSecond)
				_FPS++;
			else
			{
				_LastFPS = _FPS;
				_FPS = 0;
				_FPSTimer = t;

				// Seconds spent loading, or at 50 frames or more, reset the low-FPS streak.
				if (XmlLoader.Loading <= 0 && _LastFPS < 50)
					_LowFPSCounter++;
				else
					_LowFPSCounter = 0;
			}

			ClearBackground = true;
            bool invalidated = false;
			// The counter is cleared before the walk, so a non-zero value afterwards means the
			// walk itself caused new invalidation; one extra walk catches that.
			if (Sprite2D.InvalidationCounter != 0)
			{
				Sprite2D.InvalidationCounter = 0;
				InvalidateSprite(this);
				if (Sprite2D.InvalidationCounter != 0)
					InvalidateSprite(this);
				invalidated = true;
			}

			// The count is read again on each pass, so actions queued while the queue drains also
			// run in this pass. Each slot is then nulled so its action can be released.
			if (this._invokeLaterCount > 0)
			{
				for (int i = 0; i < this._invokeLaterCount; ++i)
				{
					this._invokeLaterList[i]();
					this._invokeLaterList[i] = null;
				}

				this._invokeLaterCount = 0;
			}

            int timer = Platform.GetTimer();
			UpdateBehaviours(timer);

			// Behaviours can invalidate content again, so the same two-walk check repeats here.
			if (Sprite2D.InvalidationCounter != 0)
			{
				Sprite2D.InvalidationCounter = 0;
				InvalidateSprite(this);
				if (Sprite2D.InvalidationCounter != 0)
					InvalidateSprite(this);
				invalidated = true;
			}

			if (invalidated)
            {
				// The current scene's InitCompleted runs at most once, guarded by its
				// _invalidationCalled flag.
				if (Scene2D.currentScene != null && !Scene2D.currentScene._invalidationCalled)
                {
					Scene2D.currentScene._invalidationCalled = true;
					Scene2D.currentScene.InitCompleted();
				}
			}
        }

		public float pointerX { get { return _pointerX; } }
		public float pointerY { get { return _pointerY; } }

		/// <summary>
		/// Converts the pointer to design units; a pointer at 300 with scaleFactor 1.5 gives 200.
		/// </summary>
		public float ScaledPointerX
		{
			get
			{
				return _pointerX / this.scaleFactor;
			}
		}

		public float ScaledPointerY
		{
			get
			{
				return _pointerY / this.scaleFactor;
			}
		}
		/// <summary>
		/// _drawStayOnTop is true only during Render's final pass. _LowFPSChecked limits low-FPS
		/// hiding to one sprite per frame.
		/// </summary>
		private bool _drawStayOnTop;
		private bool _LowFPSChecked;

		/// <summary>
		/// Skips sprites that are not renderable or are fully transparent. On the first pass
		/// StayOnTop sprites are deferred. Otherwise the sprite's matrix, alpha, clip and colour
		/// matrix are applied, it is drawn, and clip and colour are reset after its children.
		/// </summary>
		public void RenderSprite(Sprite2D sprite, bool drawChildren = true)
		{
			if (!sprite.hasFlags(RENDERABLE) || sprite._worldAlpha <= 0)
				return;

			if (sprite.StayOnTop && !_drawStayOnTop)
            {
				// Deferred sprites are prepended through BatchNext, so the last one met is drawn
				// first.
				sprite.BatchNext = _stayOnTopSprites;
				_stayOnTopSprites = sprite;
				return;
            }

			// The show animation starts once, when AnimationState is 0. If the animation is not
			// visible on show, the sprite is hidden and nothing of it is drawn this frame.
			if (drawChildren && sprite.ShowAnimation != null && sprite.AnimationState == 0)
			{
				sprite.ShowAnimation.Play(sprite, null, 1.0F);
				sprite.AnimationState = 1;

				if(!sprite.ShowAnimation.VisibleOnShow)
                {
					sprite.Visible = false;
					return;
				}
			}

			if (sprite.HideScene) ++HideSceneCountCurrent;
			var m = sprite.GetWorldMatrix();

			Render2D.setGlobalAlpha(sprite._worldAlpha);
			Render2D.setModelMatrix(m, sprite.PixelSnapping);

			// Captured before drawing so the clip is cleared whenever it was set, even if Clipping
			// changes during Draw.
			bool clipping = sprite.Clipping;

			if (sprite.Clipping)
			{
				if (sprite._ClipExtend != null)
				{
					Rectangle2D extend = sprite._ClipExtend;
					Render2D.setClipRect(extend.x, extend.y, sprite.GetNaturalWidth() + extend.width, sprite.GetNaturalHeight() + extend.height);
				}
				else
					Render2D.setClipRect(0, 0, sprite.GetNaturalWidth(), sprite.GetNaturalHeight());
			}

			// After three low seconds, marks one HideLowFPS sprite per frame as DONT_DRAW. The
			// flag stays set afterwards, and only Draw checks it, so the sprite's children are
			// still drawn.
			if (!_LowFPSChecked && sprite.HideLowFPS && _LowFPSCounter >= 3 && (sprite._flags & DONT_DRAW) == 0)
			{
				sprite._flags |= DONT_DRAW;
				_LowFPSChecked = true;
			}

			if (sprite.ColorTransform != null)
				Render2D.SetColorMatrix(sprite.ColorTransform);

			if ((sprite._flags & DONT_DRAW) == 0) sprite.Draw();

			if (drawChildren && sprite.FirstChild != null) sprite.DrawChildren();

			if (sprite.ColorTransform != null)
				Render2D.SetColorMatrix(null);

			if (clipping)
				Render2D.clearClipRect();

		}
		private Sprite2D _stayOnTopSprites;

		private static Matrix2D screenMatrix = new Matrix2D();

		/// <summary>
		/// Resets the per-frame state, then draws either the whole stage or, when a screenshot is
		/// stacked, only the screenshot and what lies above it. StayOnTop sprites follow last.
		/// </summary>
		public void Render()
		{
			_stayOnTopSprites = null;
			_drawStayOnTop = _LowFPSChecked = false;

			Render2D.prepare(ClearBackground, true);
			Sprite2D._globalFrameVersion++;

			HideSceneCount = HideSceneCountCurrent;
			HideSceneCountCurrent = 0;

			TruetypeFont.Step();

            // Disposed screenshots are popped from the top until a live one or an empty stack
            // remains.
            while (_screenshotStack.Count > 0 && _screenshotStack[_screenshotStack.Count - 1].IsDisposed)
				_screenshotStack.RemoveAt(_screenshotStack.Count - 1);
			
			if (_screenshotStack.Count > 0)
			{
				var last = _screenshotStack[_screenshotStack.Count - 1];

				// Draws the screenshot and every sibling that follows it.
				RenderSprite(last);

				Sprite2D c = last.Next;
				for (; c != null; c = c.Next)
					RenderSprite(c);

				// Climbs to the ancestor whose parent is the current scene.
				c = last;
				for (; c != null; c = c.Parent)
					if (c.Parent == Scene2D.currentScene)
						break;

				// The ancestor itself holds the screenshot, so only what follows it is drawn; the
				// screenshot's own siblings were drawn above.
				if (c != null)
				{
					for (c = c != last ? c.Next : null; c != null; c = c.Next)
						RenderSprite(c);

					c = Scene2D.currentScene.Next;
					for (; c != null; c = c.Next)
						RenderSprite(c);
				}
				else
				{
					// When no ancestor sits under the current scene, climbs to the ancestor that
					// is a direct child of the stage and draws the siblings after it.
					c = last;
					for (; c != null; c = c.Parent)
						if (c.Parent == I)
							break;

					if (c != null)
					{
						c = c != last ? c.Next : null;
						for (; c != null; c = c.Next)
							RenderSprite(c);
					}
				}
			}
			else
				RenderSprite(this);

			// Second pass with _drawStayOnTop set, so these sprites are drawn instead of being
			// deferred again; each BatchNext link is cleared as the list is consumed.
			if (_stayOnTopSprites != null)
            {
				_drawStayOnTop = true;
				var sprite = _stayOnTopSprites;
				_stayOnTopSprites = null;

				for (;sprite != null;)
				{
					RenderSprite(sprite);
					var next = sprite.BatchNext;
					sprite.BatchNext = null;
					sprite = next;
				}
			}

			Render2D.Flush();
        }

		/// <summary>
		/// A UISprite plays the names itself, and its PlayAnimation also covers UISprite children.
		/// Any other sprite passes the call to each child. The result is the longest duration
		/// found, or 0 if none plays.
		/// </summary>
		public float SetAnimation(Sprite2D sprite, String[] name)
		{
			float duration = 0;

			UISprite uiSprite = sprite as UISprite;
			if (uiSprite != null)
			{
				duration = Mathf.Max(uiSprite.PlayAnimation(name), duration);
			}
			else
			{
				for (Sprite2D child = sprite.FirstChild; child != null; child = child.Next)
					duration = Mathf.Max(this.SetAnimation(child, name), duration);
			}

			return duration;
		}

		/// <summary>
		/// Comma-separated names are played across the whole stage; reading the property always
		/// gives an empty string.
		/// </summary>
		public String Animation
		{
			set
			{
				SetAnimation(this, value.Split(",", StringSplitOptions.None));
			}

			get
			{
				return "";
			}
		}
	}
}
