using System;
using System.Collections.Generic;
using System.Globalization;

namespace Velleza
{
	/// <summary>
	/// Lenient conversions of any value: null gives 0/false/null, strings are parsed with the
	/// invariant culture (an unreadable one gives 0), numbers are converted (fractions cut toward
	/// zero), bools count as 1/0. The keyed forms read a key of a Dynamic first.
	/// </summary>
	public static class TypeExtensions
	{
		public static double ToDouble(this object o)
		{
			switch (o)
			{
				case null:
					return 0;
				case string s:
					return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
				case bool b:
					return b ? 1 : 0;
				default:
					return Convert.ToDouble(o, CultureInfo.InvariantCulture);
			}
		}

		public static long ToLong(this object o)
		{
			switch (o)
			{
				case long l:
					return l;
				case int i:
					return i;
				case string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l):
					return l;
				default:
					return (long)ToDouble(o);
			}
		}

		public static int ToInt(this object o)
		{
			return (int)ToLong(o);
		}

		public static float ToFloat(this object o)
		{
			return (float)ToDouble(o);
		}

		public static bool ToBool(this object o)
		{
			if (o is bool b)
				return b;
			if (o is string s && bool.TryParse(s, out b))
				return b;
			return ToDouble(o) != 0;
		}

		static object Value(object o, string key)
		{
			return o is IDictionary<string, object> d && d.TryGetValue(key, out object v) ? v : null;
		}

		static string Str(object v)
		{
			return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public static int ToInt(this object o, string key)
		{
			return Value(o, key).ToInt();
		}

		public static long ToLong(this object o, string key)
		{
			return Value(o, key).ToLong();
		}

		public static bool ToBool(this object o, string key)
		{
			return Value(o, key).ToBool();
		}

		public static string ToString(this object o, string key)
		{
			return Str(Value(o, key));
		}
	}
}
