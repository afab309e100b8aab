using System;

namespace Velleza
{
	/// <summary>
	/// A point (or a size) in 2D.
	/// </summary>
	public class Point2D
	{
		public float x, y;

		public Point2D()
		{
		}

		public Point2D(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public Point2D clone()
		{
			return new Point2D(x, y);
		}
	}

	/// <summary>
	/// Axis-aligned rectangle from its top-left corner and size.
	/// </summary>
	public class Rectangle2D
	{
		public float x, y, width, height;

		public Rectangle2D()
		{
		}

		public Rectangle2D(float x, float y, float width, float height)
		{
			set(x, y, width, height);
		}

		public float right { get { return x + width; } }
		public float bottom { get { return y + height; } }

		public void set(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public void set(Rectangle2D r)
		{
			set(r.x, r.y, r.width, r.height);
		}

		/// <summary>
		/// Writes the overlap of this and other into result and returns it; rectangles that do not
		/// overlap give a zero size.
		/// </summary>
		public Rectangle2D intersection(Rectangle2D other, Rectangle2D result)
		{
			float l = Math.Max(x, other.x), t = Math.Max(y, other.y);
			float r = Math.Min(right, other.right), b = Math.Min(bottom, other.bottom);
			result.set(l, t, Math.Max(0, r - l), Math.Max(0, b - t));
			return result;
		}
	}

	/// <summary>
	/// 2D affine transform: x' = m00 x + m01 y + m02, y' = m10 x + m11 y + m12. Every change takes a
	/// new CacheVersion from one counter, so no two states of any matrices share a version.
	/// </summary>
	public class Matrix2D
	{
		public static readonly Matrix2D IDENTITY = new Matrix2D();

		private static int _versions;

		public float m00 = 1, m01, m02, m10, m11 = 1, m12;
		public int CacheVersion = ++_versions;

		internal void set(float a, float b, float c, float d, float e, float f)
		{
			m00 = a; m01 = b; m02 = c;
			m10 = d; m11 = e; m12 = f;
			CacheVersion = ++_versions;
		}

		/// <summary>
		/// result = a * b: b applies first, then a.
		/// </summary>
		internal static void multiply(Matrix2D a, Matrix2D b, Matrix2D result)
		{
			result.set(a.m00 * b.m00 + a.m01 * b.m10, a.m00 * b.m01 + a.m01 * b.m11, a.m00 * b.m02 + a.m01 * b.m12 + a.m02,
				a.m10 * b.m00 + a.m11 * b.m10, a.m10 * b.m01 + a.m11 * b.m11, a.m10 * b.m02 + a.m11 * b.m12 + a.m12);
		}

		public void transform(float x, float y, Point2D result)
		{
			result.x = m00 * x + m01 * y + m02;
			result.y = m10 * x + m11 * y + m12;
		}

		/// <summary>
		/// Applies the inverse transform; a matrix that cannot be inverted gives (0, 0).
		/// </summary>
		public void inverseTransform(float x, float y, Point2D result)
		{
			float det = m00 * m11 - m01 * m10;
			if (det == 0)
			{
				result.x = result.y = 0;
				return;
			}
			x -= m02;
			y -= m12;
			result.x = (m11 * x - m01 * y) / det;
			result.y = (m00 * y - m10 * x) / det;
		}
	}

	public struct Vec2
	{
		public float X, Y;

		public Vec2(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public struct Vec3
	{
		public float X, Y, Z;

		public Vec3(float x, float y, float z = 0)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}
}
