/*
 * Gives random floats from one System.Random shared by every caller.
 */
namespace Velleza
{
	public class Util
	{
		public static class Random
		{
			static readonly System.Random _random = new System.Random();

			/// <summary>
			/// Uniform in [min, max).
			/// </summary>
			public static float Float(float min, float max)
			{
				// Scales NextDouble in [0, 1) onto the range: 0.5 with min 2 and max 6 gives 2 +
				// 0.5 * 4 = 4.
				return min + (float)_random.NextDouble() * (max - min);
			}
		}
	}
}
