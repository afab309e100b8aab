using System;

namespace Velleza
{
	/// <summary>
	/// Horizontal slider: while pressed, the THUMB child follows the pointer along the bar's Width
	/// (THUMB.X = Ratio * Width, so a thumb centred on its pivot sits on the point). Ratio runs from
	/// 0 at the left to 1 at the right. Value (a Binding, e.g. Value="{Bet}") is set to the whole
	/// number Min + (Max - Min) * Ratio while dragging, and places the thumb otherwise.
	/// </summary>
	public class ScrollBar : UISprite
	{
		public Sprite2D THUMB;
		public Binding Value, Min, Max;
		private bool _dragging;

		public float Ratio { get; private set; }

		public ScrollBar()
		{
			Interactive = true;
			OnPointerDown += sprite => _dragging = true;
			OnPointerUp += sprite => _dragging = false;
		}

		public override void UpdateBehaviours(float time, bool isParentVisible)
		{
			base.UpdateBehaviours(time, isParentVisible);

			double min = Min == null ? 0 : Min.Value.ToDouble();
			double max = Max == null ? 0 : Max.Value.ToDouble();
			if (_dragging && Width > 0)
			{
				Ratio = Math.Clamp(GlobalToLocal(Stage2D.I.pointerX, Stage2D.I.pointerY).x / Width, 0, 1);
				long value = (long)Math.Round(min + (max - min) * Ratio);
				if (Value != null && Value.Value.ToLong() != value)
					Value.Value = value;
			}
			else if (Value != null && max > min)
			{
				Ratio = (float)Math.Clamp((Value.Value.ToDouble() - min) / (max - min), 0, 1);
			}

			if (THUMB != null)
				THUMB.X = Ratio * Width;
		}
	}
}
