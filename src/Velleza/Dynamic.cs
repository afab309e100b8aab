using System.Collections.Generic;

namespace Velleza
{
	/// <summary>
	/// JSON-style object: a missing key reads as null; TypeExtensions' keyed To* forms read a key
	/// leniently.
	/// </summary>
	public class Dynamic : Dictionary<string, object>
	{
		public new object this[string key]
		{
			get { return TryGetValue(key, out object value) ? value : null; }
			set { base[key] = value; }
		}

		public Dynamic ToDynamic(string key)
		{
			return this[key] as Dynamic;
		}
	}
}
