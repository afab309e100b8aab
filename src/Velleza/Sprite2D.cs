using System;
using System.Collections.Generic;

namespace Velleza
{
	/// <summary>
	/// Node of the display tree: children in a linked list drawn first to last, a transform from X/Y,
	/// scale, rotation and a pivot given as a fraction of the natural size, alpha, pointer events,
	/// behaviours and content invalidation.
	/// </summary>
	public class Sprite2D
	{
		/// <summary>
		/// Flags: 1 drawn (Visible), 2 Interactive, 4 local matrix stale, 8 world matrix stale,
		/// 16 InteractiveChildren, 32 not drawn (children still are), 64 on the stage, 128 content
		/// waiting for InvalidateContent.
		/// </summary>
		public const int RENDERABLE = 1, DONT_DRAW = 32;
		internal const int INTERACTIVE = 2, LOCAL_DIRTY = 4, WORLD_DIRTY = 8, INTERACTIVE_CHILDREN = 16, IN_STAGE = 64, CONTENT_INVALID = 128;

		internal int _flags = RENDERABLE | LOCAL_DIRTY;

		/// <summary>
		/// Counts MarkContentInvalid calls; the stage walks the tree only when it is not zero.
		/// </summary>
		public static int InvalidationCounter;
		public static int _globalFrameVersion;

		public string Name;
		public Sprite2D Parent { get; private set; }
		public Sprite2D FirstChild { get; private set; }
		public Sprite2D Next { get; private set; }
		private Sprite2D _prev, _lastChild;

		public uint Color { get; set; } = 0xFFFFFFFF;
		public int BlendMode;
		public int Depth;
		public bool StayOnTop, StopPropagation, HideScene, HideLowFPS, PixelSnapping, Clipping;
		public Rectangle2D _ClipExtend;
		public Matrix3D ColorTransform;
		public Animation ShowAnimation;
		public int AnimationState;
		public Sprite2D BatchNext;
		public Canvas Canvas;

		/// <summary>
		/// Each gets the sprite that was hit, while the event bubbles from it to the root.
		/// </summary>
		public Action<Sprite2D> OnPointerDown, OnPointerUp, OnClick;

		public bool IsDisposed { get; private set; }

		private bool _initialized;
		private List<Behaviour> _behaviours;

		public void setFlags(int flags)
		{
			_flags |= flags;
		}

		public bool hasFlags(int flags)
		{
			return (_flags & flags) == flags;
		}

		private void SetFlag(int flag, bool on)
		{
			_flags = on ? _flags | flag : _flags & ~flag;
		}

		public bool Visible { get { return hasFlags(RENDERABLE); } set { SetFlag(RENDERABLE, value); } }
		public bool Interactive { get { return hasFlags(INTERACTIVE); } set { SetFlag(INTERACTIVE, value); } }
		public bool InteractiveChildren { get { return hasFlags(INTERACTIVE_CHILDREN); } set { SetFlag(INTERACTIVE_CHILDREN, value); } }

		/*
		 * Transform
		 */

		private float _x, _y, _scaleX = 1, _scaleY = 1, _pivotX = 0.5f, _pivotY = 0.5f, _rotation;
		private float _animX, _animY, _animScale;

		public float X { get { return _x; } set { _x = value; setFlags(LOCAL_DIRTY); } }
		public float Y { get { return _y; } set { _y = value; setFlags(LOCAL_DIRTY); } }
		public float ScaleX { get { return _scaleX; } set { _scaleX = value; setFlags(LOCAL_DIRTY); } }
		public float ScaleY { get { return _scaleY; } set { _scaleY = value; setFlags(LOCAL_DIRTY); } }
		public float Scale { set { ScaleX = ScaleY = value; } }
		public float PivotX { get { return _pivotX; } set { _pivotX = value; setFlags(LOCAL_DIRTY); } }
		public float PivotY { get { return _pivotY; } set { _pivotY = value; setFlags(LOCAL_DIRTY); } }
		/// <summary>
		/// Degrees, clockwise on screen.
		/// </summary>
		public float Rotation { get { return _rotation; } set { _rotation = value; setFlags(LOCAL_DIRTY); } }

		/// <summary>
		/// Animation offsets on top of X, Y and the scale (which is multiplied by 1 + AnimScale).
		/// </summary>
		public float AnimX { get { return _animX; } set { _animX = value; setFlags(LOCAL_DIRTY); } }
		public float AnimY { get { return _animY; } set { _animY = value; setFlags(LOCAL_DIRTY); } }
		public float AnimScale { get { return _animScale; } set { _animScale = value; setFlags(LOCAL_DIRTY); } }

		/// <summary>
		/// "x y" or "x,y" as fractions of the natural size; one value sets both. Default centre.
		/// </summary>
		public string Pivot
		{
			set
			{
				string[] v = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				PivotX = v[0].ToFloat();
				PivotY = v[v.Length > 1 ? 1 : 0].ToFloat();
			}
		}

		// Edges in the parent's space, from the pivot and the scaled natural size.
		public float Left { set { X = value + _pivotX * GetNaturalWidth() * _scaleX; } }
		public float Top { set { Y = value + _pivotY * GetNaturalHeight() * _scaleY; } }
		public float Right { set { X = value - (1 - _pivotX) * GetNaturalWidth() * _scaleX; } }
		public float Bottom { set { Y = value - (1 - _pivotY) * GetNaturalHeight() * _scaleY; } }

		private readonly Matrix2D _local = new Matrix2D(), _world = new Matrix2D();
		private int _parentWorldVersion;

		public Matrix2D GetLocalMatrix()
		{
			if (hasFlags(LOCAL_DIRTY))
			{
				_flags = (_flags & ~LOCAL_DIRTY) | WORLD_DIRTY;
				float sx = _scaleX * (1 + _animScale), sy = _scaleY * (1 + _animScale);
				float c = Mathf.CosDeg(_rotation), s = Mathf.SinDeg(_rotation);
				float px = -_pivotX * GetNaturalWidth(), py = -_pivotY * GetNaturalHeight();
				float a = c * sx, b = -s * sy, d = s * sx, e = c * sy;
				_local.set(a, b, _x + _animX + a * px + b * py, d, e, _y + _animY + d * px + e * py);
			}
			return _local;
		}

		/// <summary>
		/// Local to screen pixels (the stage's own matrix maps design units to the screen).
		/// </summary>
		public virtual Matrix2D GetWorldMatrix()
		{
			Matrix2D local = GetLocalMatrix();
			if (Parent == null)
				return local;
			Matrix2D parentWorld = Parent.GetWorldMatrix();
			if (hasFlags(WORLD_DIRTY) || parentWorld.CacheVersion != _parentWorldVersion)
			{
				_flags &= ~WORLD_DIRTY;
				_parentWorldVersion = parentWorld.CacheVersion;
				Matrix2D.multiply(parentWorld, local, _world);
			}
			return _world;
		}

		/// <summary>
		/// The matrix this sprite is seen through: local to screen pixels.
		/// </summary>
		public Matrix2D GetViewMatrix()
		{
			return GetWorldMatrix();
		}

		/// <summary>
		/// Screen pixels to this sprite's local space.
		/// </summary>
		public Point2D GlobalToLocal(float x, float y = 0)
		{
			Point2D p = new Point2D();
			GetViewMatrix().inverseTransform(x, y, p);
			return p;
		}

		/// <summary>
		/// A point of this sprite's local space in the local space of other.
		/// </summary>
		public Point2D ToCoordinateSystem(Sprite2D other, float x, float y)
		{
			Point2D p = new Point2D();
			GetWorldMatrix().transform(x, y, p);
			return other.GlobalToLocal(p.x, p.y);
		}

		public virtual float GetNaturalWidth()
		{
			return 0;
		}

		public virtual float GetNaturalHeight()
		{
			return 0;
		}

		/*
		 * Alpha
		 */

		private float _alpha = 1, _animAlpha;

		public float Alpha { get { return _alpha; } set { _alpha = value; } }
		/// <summary>
		/// Added to Alpha.
		/// </summary>
		public float AnimAlpha { get { return _animAlpha; } set { _animAlpha = value; } }

		internal float _worldAlpha
		{
			get
			{
				float a = Mathf.Clamp(_alpha + _animAlpha, 0, 1);
				return Parent != null ? Parent._worldAlpha * a : a;
			}
		}

		/*
		 * Tree
		 */

		/// <summary>
		/// Appends child as the top-most, taking it from any earlier parent; on the stage it is set
		/// in stage (and initialised the first time).
		/// </summary>
		public void AddChild(Sprite2D child)
		{
			if (child.Parent != null)
				child.Parent.RemoveChild(child, false);

			child.Parent = this;
			child._prev = _lastChild;
			if (_lastChild != null)
				_lastChild.Next = child;
			else
				FirstChild = child;
			_lastChild = child;

			child.setFlags(WORLD_DIRTY);
			child.MarkContentInvalid();
			if (hasFlags(IN_STAGE))
				child.SetInStage();
		}

		/// <summary>
		/// Unlinks child (when it is one) and, unless dispose is false, disposes it.
		/// </summary>
		public void RemoveChild(Sprite2D child, bool dispose = true)
		{
			if (child.Parent != this)
				return;

			if (child._prev != null)
				child._prev.Next = child.Next;
			else
				FirstChild = child.Next;
			if (child.Next != null)
				child.Next._prev = child._prev;
			else
				_lastChild = child._prev;
			child.Parent = child.Next = child._prev = null;

			child.LeaveStage();
			if (dispose)
				child.Dispose();
		}

		public void RemoveSelf()
		{
			Parent?.RemoveChild(this);
		}

		public void RemoveAllChildren()
		{
			while (FirstChild != null)
				RemoveChild(FirstChild);
		}

		/// <summary>
		/// Moves child to the end of the list, so it is drawn last and hit first.
		/// </summary>
		public void BringToTop(Sprite2D child)
		{
			if (child.Parent == this && child != _lastChild)
			{
				RemoveChild(child, false);
				AddChild(child);
			}
		}

		/// <summary>
		/// The first direct child of type T.
		/// </summary>
		public T GetChild<T>() where T : Sprite2D
		{
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				if (c is T t)
					return t;
			return null;
		}

		/// <summary>
		/// Depth-first search of the descendants, first to last.
		/// </summary>
		public Sprite2D GetChildByNameRecursive(string name)
		{
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
			{
				if (c.Name == name)
					return c;
				Sprite2D found = c.GetChildByNameRecursive(name);
				if (found != null)
					return found;
			}
			return null;
		}

		public T GetChildByNameRecursive<T>(string name) where T : Sprite2D
		{
			return GetChildByNameRecursive(name) as T;
		}

		/*
		 * Stage
		 */

		/// <summary>
		/// Called once, when the sprite first reaches the stage (before its children).
		/// </summary>
		public virtual void Init()
		{
		}

		internal virtual void SetInStage()
		{
			setFlags(IN_STAGE);
			if (!_initialized)
			{
				_initialized = true;
				Init();
			}
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				if (!c.hasFlags(IN_STAGE))
					c.SetInStage();
		}

		private void LeaveStage()
		{
			_flags &= ~IN_STAGE;
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				c.LeaveStage();
		}

		/// <summary>
		/// Disposes the subtree; the stage then skips it for pointer events.
		/// </summary>
		public virtual void Dispose()
		{
			IsDisposed = true;
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				c.Dispose();
		}

		/*
		 * Pointer
		 */

		/// <summary>
		/// The deepest visible Interactive sprite whose natural-size box holds the screen point:
		/// children are tried top-most first. InteractiveChildren only decides whether a sprite
		/// gets its children's pointer events as they bubble up (Stage2D).
		/// </summary>
		public Sprite2D HitTest(float x, float y)
		{
			if (!Visible)
				return null;

			for (Sprite2D c = _lastChild; c != null; c = c._prev)
			{
				Sprite2D hit = c.HitTest(x, y);
				if (hit != null)
					return hit;
			}

			if (Interactive)
			{
				Point2D p = GlobalToLocal(x, y);
				if (p.x >= 0 && p.y >= 0 && p.x < GetNaturalWidth() && p.y < GetNaturalHeight())
					return this;
			}
			return null;
		}

		/*
		 * Behaviours
		 */

		/// <summary>
		/// Attaches and initialises the behaviour; its Update gets the time since its first update.
		/// </summary>
		public void AddBehaviour(Behaviour behaviour)
		{
			if (_behaviours == null)
				_behaviours = new List<Behaviour>();
			behaviour.Parent = this;
			_behaviours.Add(behaviour);
			behaviour.Init();
		}

		public void RemoveBehaviour<T>() where T : Behaviour
		{
			_behaviours?.RemoveAll(b => b is T);
		}

		/// <summary>
		/// Runs the behaviours, visible or not, dropping those whose Update returns false, then the
		/// children's; time is in milliseconds.
		/// </summary>
		public virtual void UpdateBehaviours(float time, bool isParentVisible = true)
		{
			if (_behaviours != null)
			{
				for (int i = 0; i < _behaviours.Count; i++)
				{
					Behaviour b = _behaviours[i];
					if (!b._started)
					{
						b._started = true;
						b._startTime = time;
					}
					if (!b.Update(time - b._startTime) && _behaviours.Remove(b))
						i--;
				}
			}

			bool visible = isParentVisible && Visible;
			Sprite2D next;
			for (Sprite2D c = FirstChild; c != null; c = next)
			{
				next = c.Next;
				c.UpdateBehaviours(time, visible);
			}
		}

		/*
		 * Content
		 */

		/// <summary>
		/// Asks for InvalidateContent before the next frame is drawn.
		/// </summary>
		public virtual void MarkContentInvalid()
		{
			setFlags(CONTENT_INVALID);
			InvalidationCounter++;
		}

		/// <summary>
		/// Rebuilds what depends on size or content; overrides lay out here.
		/// </summary>
		public virtual void InvalidateContent()
		{
		}

		public void InvalidateContentIfRequired()
		{
			if (hasFlags(CONTENT_INVALID))
			{
				_flags &= ~CONTENT_INVALID;
				InvalidateContent();
			}
		}

		/*
		 * Render
		 */

		/// <summary>
		/// Draws this sprite alone, in its local space (the stage has set the model matrix).
		/// </summary>
		public virtual void Draw()
		{
			if (Canvas != null)
				Canvas.Draw(BlendMode);
		}

		public virtual void DrawChildren()
		{
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				Stage2D.I.RenderSprite(c);
		}

		/// <summary>
		/// Adds the textures the subtree draws, so texture garbage collection keeps them.
		/// </summary>
		public virtual void MarkTextures(HashSet<Texture2D> set)
		{
			for (Sprite2D c = FirstChild; c != null; c = c.Next)
				c.MarkTextures(set);
		}
	}
}
