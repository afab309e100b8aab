/*
 * Holds an 8-bit-per-channel colour stored in memory as red, green, blue and alpha bytes with no
 * padding. It converts to and from packed 32-bit integers in several channel orders. The
 * premultiply methods scale the colour channels by alpha, optionally times an extra opacity
 * factor, and copy fully opaque input unchanged.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Velleza
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct Color
	{
		public static Color White = new Color(255, 255, 255, 255);
		public Color(byte red, byte green, byte blue, byte alpha)
		{
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}
		/// <summary>
		/// Reads a packed ARGB value, so 0x80FF0000 gives Alpha 128, Red 255, Green 0 and Blue 0.
		/// </summary>
		public Color(uint c)
		{
			Alpha = (byte)((c >> 24) & 0xff);
			Red = (byte)((c >> 16) & 0xff);
			Green = (byte)((c >> 8) & 0xff);
			Blue = (byte)((c) & 0xff);
		}
		public Color(byte alpha)
		{
			Blue = Green = Red = 255;
			Alpha = alpha;
		}
		public void PreMultiply()
		{
			// Opaque colours skip the float work; otherwise each channel is scaled by Alpha/255
			// and truncated, so Red 200 at Alpha 128 becomes 100.
			if (Alpha < 255)
			{
				float a = Alpha / 255.0f;
				Red = (byte)(Red * a); Green = (byte)(Green * a); Blue = (byte)(Blue * a);
			}
		}
		public void AssignAndPreMultiply(ref Velleza.Color other)
		{
			if (other.Alpha == 255)
			{
				this = other; return;
			}
			float a = other.Alpha / 255.0f;
			Red = (byte)(other.Red * a); Green = (byte)(other.Green * a); Blue = (byte)(other.Blue * a);
			Alpha = other.Alpha;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AssignAndPreMultiply(ref Velleza.Color other, float alpha)
		{
			if (alpha == 1.0f && other.Alpha == 255)
			{
				this = other; return;
			}
			// Combines the stored alpha with the extra factor: Alpha 255 and alpha 0.5 give a =
			// 0.5, which halves the channels and truncates Alpha to 127.
			float a = other.Alpha / 255.0f * alpha;
			Red = (byte)(other.Red * a); Green = (byte)(other.Green * a); Blue = (byte)(other.Blue * a);
			Alpha = (byte)(a * 255);
		}
		/// <summary>
		/// Red lands in the top byte, so any Red of 128 or more makes the result negative; ToARGB
		/// and ToABGR do the same with Alpha.
		/// </summary>
		public int ToRGBA()
		{
			return (Red << 24) | (Green << 16) | (Blue << 8) | Alpha;
		}
		public int ToARGB()
		{
			return (Alpha << 24) | (Red << 16) | (Green << 8) | Blue;
		}
		public int ToABGR()
		{
			return (Alpha << 24) | (Blue << 16) | (Green << 8) | Red;
		}
		public int ToRGBA(float alpha)
		{
			float a = Alpha / 255.0f * alpha;
			byte r = (byte)(Red * a), g = (byte)(Green * a), b = (byte)(Blue * a);
			return (r << 24) | (g << 16) | (b << 8) | (int)(alpha * 255);
		}
		public static Velleza.Color FromARGB(uint color)
		{
			Color c = new Velleza.Color();
			c.Red = (byte)((color >> 16) & 0xff);
			c.Green = (byte)((color >> 8) & 0xff);
			c.Blue = (byte)(color & 0xff);
			c.Alpha = (byte)((color >> 24) & 0xff);
			return c;
		}
		public override string ToString()
		{
			return string.Format("#{0:X02}{1:X02}{2:X02}{3:X02}", Alpha, Red, Green, Blue);
		}
		public byte Red;
		public byte Green;
		public byte Blue;
		public byte Alpha;
	}

}
