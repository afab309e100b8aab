/*
 * Float and int helpers over System.Math that cast double results back to float or int.
 */
using System;

namespace Velleza
{
	/// <summary>
	/// Float maths; angles are radians unless the name ends in Deg.
	/// </summary>
	public static class Mathf
	{
		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b)
		{
			// A NaN on either side makes the comparison false, so b is returned.
			return a > b ? a : b;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static float Clamp(float value, float min, float max)
		{
			// A NaN value fails both tests and comes back unchanged.
			return value < min ? min : value > max ? max : value;
		}

		public static float Abs(float value)
		{
			return Math.Abs(value);
		}

		public static int Round(float value)
		{
			// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
			return (int)Math.Round(value);
		}

		public static float Sin(float radians)
		{
			return (float)Math.Sin(radians);
		}

		public static float Cos(float radians)
		{
			return (float)Math.Cos(radians);
		}

		public static float SinDeg(float degrees)
		{
			return (float)Math.Sin(degrees * Math.PI / 180);
		}

		public static float CosDeg(float degrees)
		{
			return (float)Math.Cos(degrees * Math.PI / 180);
		}
	}
}
