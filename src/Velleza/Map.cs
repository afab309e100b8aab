using System.Collections.Generic;

namespace Velleza
{
	/// <summary>
	/// Dictionary whose indexer gives default(V) for a missing key instead of throwing.
	/// </summary>
	public class Map<K, V> : Dictionary<K, V>
	{
		public new V this[K key]
		{
			get { return TryGetValue(key, out V value) ? value : default(V); }
			set { base[key] = value; }
		}
	}
}
