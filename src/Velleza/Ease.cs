using System;

namespace Velleza
{
	/// <summary>
	/// Easing curves over 0..1: each maps the part of a key span gone by to the part of the change
	/// to apply.
	/// </summary>
	public static class Ease
	{
		public static readonly Func<float, float> linear = t => t;

		/// <summary>
		/// Overshoots by about 10% and settles back at 1.
		/// </summary>
		public static readonly Func<float, float> backOut = t =>
		{
			const float s = 1.70158f;
			t -= 1;
			return t * t * ((s + 1) * t + s) + 1;
		};

		/// <summary>
		/// Springs past 1 and back with a decaying swing (period 0.3).
		/// </summary>
		public static readonly Func<float, float> elasticOut = t =>
		{
			if (t <= 0 || t >= 1)
				return t <= 0 ? 0 : 1;
			return (float)(Math.Pow(2, -10 * t) * Math.Sin((t - 0.075) * 2 * Math.PI / 0.3) + 1);
		};

		/// <summary>
		/// The CSS cubic-bezier curve through (0,0), (x1,y1), (x2,y2), (1,1): x is solved for the
		/// curve parameter by bisection, then y is returned.
		/// </summary>
		public static Func<float, float> CubicBezier(float x1, float y1, float x2, float y2)
		{
			Func<float, float, float, float> bezier = (a, b, u) => 3 * a * u * (1 - u) * (1 - u) + 3 * b * u * u * (1 - u) + u * u * u;
			return x =>
			{
				float lo = 0, hi = 1, u = x;
				for (int i = 0; i < 24; i++)
				{
					u = (lo + hi) / 2;
					if (bezier(x1, x2, u) < x)
						lo = u;
					else
						hi = u;
				}
				return bezier(y1, y2, u);
			};
		}
	}
}
