using System.Collections.Generic;

namespace Velleza
{
	/// <summary>
	/// JSON-style object: a missing key reads as null; the To* members read a key leniently (see
	/// TypeExtensions).
	/// </summary>
	public class Dynamic : Dictionary<string, object>
	{
		public new object this[string key]
		{
			get { return TryGetValue(key, out object value) ? value : null; }
			set { base[key] = value; }
		}

		public int ToInt(string key)
		{
			return this[key].ToInt();
		}

		public long ToLong(string key)
		{
			return this[key].ToLong();
		}

		public bool ToBool(string key)
		{
			return this[key].ToBool();
		}

		public string ToString(string key)
		{
			return TypeExtensions.Str(this[key]);
		}

		public Dynamic ToDynamic(string key)
		{
			return this[key] as Dynamic;
		}
	}
}
