using System.Globalization;

namespace Velleza
{
	public static class Format
	{
		/// <summary>
		/// Whole number with comma thousands separators: 1234567.8 gives "1,234,568".
		/// </summary>
		public static string numberFormat(double value)
		{
			return value.ToString("#,0", CultureInfo.InvariantCulture);
		}
	}
}
