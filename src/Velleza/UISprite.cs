/*
 * A sprite with an explicit size and layout rules relative to its parent. Width and height are
 * clamped to optional limits, and a margin, one of nine snap anchors and stretching place it
 * against the parent's natural size. Named animations can also be played across a subtree. The
 * Width, Height, limit, Margin and Stretch setters call MarkContentInvalid, which also reaches the
 * nearest Group2D ancestor. InvalidateContent later recomputes a percentage maximum width,
 * stretches, rebuilds, snaps and raises OnInvalidate. The natural size is the larger of the set
 * size and the content size.
 */
using System;

namespace Velleza
{
	public class UISprite : Sprite2D
	{
		public enum DirectionEnum
		{
			None,
			Horizontal,
			Vertical,
			Both
		}

		public enum SnapEnum
		{
			NoSnap,
			TopLeft,
			TopCenter,
			TopRight,
			CenterRight,
			BottomRight,
			BottomCenter,
			BottomLeft,
			CenterLeft,
			Center
		}

		public enum AlignEnum
        {
			Left,
			Center,
			Right,
			Top,
			Bottom
		}

		private bool _Hidden;

		/// <summary>
		/// Acts only on a change. It sets Visible to the opposite value and marks content invalid
		/// on the nearest Group2D ancestor alone, not on this sprite.
		/// </summary>
		public bool Hidden
		{
			set
			{
				if(value != _Hidden)
				{
					_Hidden = value;
					Visible = !value;

					for(Sprite2D p = Parent; p != null; p = p.Parent)
					{
						var g = p as Group2D;
						if(g != null)
						{
							g.MarkContentInvalid();
							break;
						}
					}
				}
			}
			get { return _Hidden; }
		}

		/// <summary>
		/// Offsets added to the anchor positions in updateSnap.
		/// </summary>
		internal int _marginX;
		internal int _marginY;

		public UISprite()
		{
			setFlags(INTERACTIVE | INTERACTIVE_CHILDREN);
		}

		/// <summary>
		/// "10" sets both margins to 10, "10 20" sets x to 10 and y to 20, and null or empty resets
		/// both to 0. Words after the second one are ignored.
		/// </summary>
		public String Margin
		{
			set
			{
				if(String.IsNullOrEmpty(value))
				{
					_marginX = _marginY = 0;
				}
				else
				{
					String[] v = value.Split(" ", StringSplitOptions.None);

					_marginX = v[0].ToInt();

					if (v.Length > 1)
                    {
						_marginY = v[1].ToInt();
					}
					else
                    {
						_marginY = _marginX;
					}
				}

				this.MarkContentInvalid();
			}
		}

		/*
		 * Content
		 */

		internal float _ContentWidth;
		internal float _ContentHeight;

		/// <summary>
		/// Changing the content size marks the transforms dirty but does not invalidate content.
		/// </summary>
		internal float ContentWidth
		{
			get
			{
				return _ContentWidth;
			}

			set
			{
				if (value != _ContentWidth)
				{
					_ContentWidth = value;
					setFlags(LOCAL_DIRTY | WORLD_DIRTY);
				}
			}
		}

		internal float ContentHeight
		{
			get
			{
				return _ContentHeight;
			}

			set
			{
				if (value != _ContentHeight)
				{
					_ContentHeight = value;
					setFlags(LOCAL_DIRTY | WORLD_DIRTY);
				}
			}
		}

		/// <summary>
		/// A limit of zero or below means no limit; see clamp.
		/// </summary>
		private float _MinWidth;
		private float _MinHeight;
		private float _MaxWidth;
		private float _MaxHeight;
		/// <summary>
		/// A percentage of the parent's natural width; InvalidateContent turns it into _MaxWidth
		/// when it is above zero and a parent exists.
		/// </summary>
		private float _MaxWidthPercent;

		public float MinWidth
		{
			get
			{
				return _MinWidth;
			}

			set
			{
				if (value != _MinWidth)
				{
					_MinWidth = value;
					this.clamp();
					MarkContentInvalid();
				}
			}
		}

		public float MinHeight
		{
			get
			{
				return _MinHeight;
			}

			set
			{
				if (value != _MinHeight)
				{
					_MinHeight = value;
					this.clamp();
					MarkContentInvalid();
				}
			}
		}

		public float MaxWidth
        {
			get
            {
				return _MaxWidth;
            }

			set
            {
				if (value != _MaxWidth)
                {
					_MaxWidth = value;
					this.clamp();
					MarkContentInvalid();
				}
            }
        }

		public float MaxHeight
		{
			get
			{
				return _MaxHeight;
			}

			set
			{
				if (value != _MaxHeight)
				{
					_MaxHeight = value;
					this.clamp();
					MarkContentInvalid();
				}
			}
		}

		public float MaxWidthPercent
        {
			get
            {
				return _MaxWidthPercent;
			}

			set
            {
				if (value != _MaxWidthPercent)
				{
					_MaxWidthPercent = value;
					MarkContentInvalid();
				}
			}
        }

		internal float _Width;
		internal float _Height;

		public float Width
		{
			get
			{
				return _Width;
			}

			// The value is stored and then clamped, so reading Width back can return a different
			// number: with MaxWidth 150, setting 200 stores 150.
			set
			{
				if (value != _Width)
				{
					_Width = value;
					clamp();
					setFlags(LOCAL_DIRTY | WORLD_DIRTY);
					MarkContentInvalid();
				}
			}
		}

		public float Height
		{
			get
			{
				return _Height;
			}

			set
			{
				if (value != _Height)
				{
					_Height = value;
					clamp();
					setFlags(LOCAL_DIRTY | WORLD_DIRTY);
					MarkContentInvalid();
				}
			}
		}

		internal SnapEnum _Snap;

		/// <summary>
		/// Snapping is applied at once only when attached and CONTENT_INVALID is not set; otherwise it
		/// waits for the next content invalidation.
		/// </summary>
		public SnapEnum Snap
		{
			get
			{
				return _Snap;
			}

			set
			{
				_Snap = value;
				if (!hasFlags(CONTENT_INVALID) && Parent != null)
				{
					updateSnap();
				}
			}
		}

		/// <summary>
		/// Places the sprite against the parent's natural size, setting only the axes its anchor
		/// names and adding the margins. With a parent width of 400 and marginX 10, TopRight sets
		/// Right to 410 and Center sets X to 210.
		/// </summary>
		internal virtual void updateSnap()
        {
			if (_Snap != SnapEnum.NoSnap)
			{
				switch (_Snap)
				{
					case SnapEnum.TopLeft:
						Left = _marginX;
						Top = _marginY;
						break;
					case SnapEnum.TopCenter:
						Top = _marginY;
						X = Parent.GetNaturalWidth() / 2 + _marginX;
						break;
					case SnapEnum.TopRight:
						Right = Parent.GetNaturalWidth() + _marginX;
						Top = _marginY;
						break;
					case SnapEnum.CenterRight:
						Y = Parent.GetNaturalHeight() / 2 + _marginY;
						Right = Parent.GetNaturalWidth() + _marginX;
						break;
					case SnapEnum.BottomRight:
						Bottom = Parent.GetNaturalHeight() + _marginY;
						Right = Parent.GetNaturalWidth() + _marginX;
						break;
					case SnapEnum.BottomCenter:
						Bottom = Parent.GetNaturalHeight() + _marginY;
						X = Parent.GetNaturalWidth() / 2 + _marginX;
						break;
					case SnapEnum.BottomLeft:
						Bottom = Parent.GetNaturalHeight() + _marginY;
						Left = _marginX;
						break;
					case SnapEnum.CenterLeft:
						Y = Parent.GetNaturalHeight() / 2 + _marginY;
						Left = _marginX;
						break;
					case SnapEnum.Center:
						Y = Parent.GetNaturalHeight() / 2 + _marginY;
						X = Parent.GetNaturalWidth() / 2 + _marginX;
						break;
				}
			}
		}

		internal DirectionEnum _Stretch;

		public DirectionEnum Stretch
		{
			get
			{
				return _Stretch;
			}

			set
			{
				_Stretch = value;
				MarkContentInvalid();
			}
		}

		/// <summary>
		/// Goes through the Width and Height setters, so the stretched size is still clamped and
		/// content is marked invalid again.
		/// </summary>
		internal virtual void updateStretch()
        {
			if (_Stretch != DirectionEnum.None)
            {
				switch (_Stretch)
                {
					case DirectionEnum.Horizontal:
						Width = Parent.GetNaturalWidth();
						break;
					case DirectionEnum.Vertical:
						Height = Parent.GetNaturalHeight();
						break;
					case DirectionEnum.Both:
						Width = Parent.GetNaturalWidth();
						Height = Parent.GetNaturalHeight();
						break;
				}
			}
		}

		/// <summary>
		/// Minimums are applied before maximums, so when they conflict the maximum wins: with min
		/// 200, max 150 and width 100, the width becomes 200 and then 150.
		/// </summary>
		internal void clamp()
        {
			if (_MinWidth > 0 && _Width < _MinWidth)
			{
				_Width = _MinWidth;
			}

			if (_MinHeight > 0 && _Height < _MinHeight)
			{
				_Height = _MinHeight;
			}

			if (_MaxWidth > 0 && _Width > _MaxWidth)
			{
				_Width = _MaxWidth;
			}

			if (_MaxHeight > 0 && _Height > _MaxHeight)
			{
				_Height = _MaxHeight;
			}
		}

		/// <summary>
		/// Content larger than the set width widens the natural width; the set width acts as a
		/// floor.
		/// </summary>
		public override float GetNaturalWidth()
        {
			return Mathf.Max(_Width, _ContentWidth); 
		}

		public override float GetNaturalHeight()
		{
			return Mathf.Max(_Height, _ContentHeight);
		}

		/// <summary>
		/// Only the nearest Group2D ancestor is marked; any Group2D further up is left to that
		/// group.
		/// </summary>
		public override void MarkContentInvalid()
        {
			base.MarkContentInvalid();

			for (Sprite2D p = Parent; p != null; p = p.Parent)
			{
				var g = p as Group2D;
				if (g != null)
				{
					g.MarkContentInvalid();
					break;
				}
			}
		}

		/// <summary>
		/// The order matters: the percentage maximum comes first so stretch and clamp see it,
		/// RebuildContent sees the stretched size, and snapping places the final size. With a
		/// parent width of 800 and 50 percent, _MaxWidth becomes 400.
		/// </summary>
		public override void InvalidateContent()
        {
			if(_MaxWidthPercent > 0 && Parent != null)
            {
				_MaxWidth = Parent.GetNaturalWidth() * _MaxWidthPercent / 100;
				clamp();
            }

			this.updateStretch();
			this.RebuildContent();
			this.updateSnap();
			OnInvalidate?.Invoke(this);
		}

		/// <summary>
		/// Empty hook for content building, called during InvalidateContent between stretch and
		/// snap.
		/// </summary>
		public virtual void RebuildContent()
        {

        }

		/*
		 * Animation
		 */

		public Action<Sprite2D> OnInvalidate;
		/// <summary>
		/// Created on the first AddAnimation; several names can point to the same animation.
		/// </summary>
		public Map<String, Animation> Animations;

		/// <summary>
		/// Registers the animation under each comma-separated part of its name; a later animation
		/// with the same name replaces the earlier one.
		/// </summary>
		public void AddAnimation(Animation anim)
		{
			if (anim != null && anim.Name != null)
			{
				if (Animations == null)
					Animations = new Map<String, Animation>();

				String[] names = anim.Name.Split(",", StringSplitOptions.None);
				foreach(String name in names)
					Animations[name] = anim;
			}
		}

		/// <summary>
		/// Plays each enabled animation found under any of the names, then recurses into UISprite
		/// children only, so a subtree under a non-UISprite child is skipped. Returns the longest
		/// duration: own 0.3 and a child's 0.5 give 0.5.
		/// </summary>
		public float PlayAnimation(String[] names, bool queue = false)
		{
			float duration = 0;
			Sprite2D child;

			if (Animations != null)
			{
				Animation anim;
				foreach (var name in names)
				{
					if (Animations.TryGetValue(name, out anim) && anim.Enabled)
					{
						anim.Play(this, null, 1, queue);
						duration = Mathf.Max(duration, anim.Duration(this));
					}
				}
			}

			for(child = this.FirstChild; child != null; child = child.Next)
            {
				var uiSprite = child as UISprite;
				if(uiSprite != null)
                {
					duration = Mathf.Max(uiSprite.PlayAnimation(names, queue), duration);
                }
            }

			return duration;
		}

		/// <summary>
		/// Setting plays the comma-separated names at once; a null value does nothing, and reading
		/// always gives an empty string.
		/// </summary>
		public String Animation
		{
			set
			{
				if(value != null)
					PlayAnimation(value.Split(",", StringSplitOptions.None));
			}

			get
			{
				return "";
			}
		}

		/// <summary>
		/// Same as Animation, but passes queue = true to each animation's Play.
		/// </summary>
		public String QueueAnimation
		{
			set
			{
				if (value != null)
					PlayAnimation(value.Split(",", StringSplitOptions.None), true);
			}

			get
			{
				return "";
			}
		}
	}
}
