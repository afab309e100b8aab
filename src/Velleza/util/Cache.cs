/*
 * Keeps one process-wide, string-keyed store of objects that all callers share through static
 * methods; setting a key replaces it and returns the previous value.
 */
namespace Velleza.util
{
	using System;
	using System.Collections.Generic;

	public class Cache
	{
		static Dictionary<string, object> cache = new Dictionary<string, object>();

		public static bool hasCacheKey(string key)
		{
			return cache.ContainsKey(key);
		}

		public static object getCache(string key)
		{
			// Throws KeyNotFoundException for a missing key, so check hasCacheKey first.
			return cache[key];
		}

		public static object setCache(string key, object value, int timeout = -1)
		{
			if (timeout != -1)
				throw new Exception("timeout not supported");
			object oldValue;
			cache.TryGetValue(key, out oldValue);
			cache[key] = value;
			return oldValue;
		}

		public static object clear(string key)
		{
			object old = cache[key];
			cache.Remove(key);
			return old;
		}
	}
}
