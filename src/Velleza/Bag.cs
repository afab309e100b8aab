/*
 * A growable array that does not keep order: removal fills the hole with the last item, and
 * out-of-range reads return default(T) instead of throwing.
 */
using System;

namespace Velleza
{
	public class Bag<T>
	{
		private T[] _items;
		private int _count;

		public Bag(int initial=16)
		{
			_items = new T[initial];
		}

		public void Add(T item)
		{
			// Capacity doubles when full, e.g. 16 then 32 then 64; an initial size of 0 grows to 1.
			if (_items == null || _count == _items.Length)
			{
				T[] bigger = new T[Mathf.Max(1, _items.Length * 2)];
				Array.Copy(_items, bigger, _count);
				_items = bigger;
			}
			_items[_count++] = item;
		}

		/// <summary>
		/// The setter moves the end marker without touching the stored items.
		/// </summary>
		public int Count { get { return _count; } set { _count = value; } }

		public void TrimEnd(int amount)
		{
			_count = Mathf.Max(0, _count - amount);
		}

		/// <summary>
		/// Removing index 1 of [a,b,c] moves c into that slot, leaving [a,c], and the vacated last
		/// slot is cleared.
		/// </summary>
		public T RemoveAt(int index)
		{
			if (index < 0 || index >= _count)
				return default(T);

			T result = _items[index];
			_items[index] = _items[--_count];
			_items[_count] = default(T);
			return result;
		}

		public T Pop()
		{
			return _count > 0 ? RemoveAt(_count-1) : default(T);
		}

		public void Clear()
		{
			// Clears the whole array, not only the used part, so no references linger.
			for (int i = 0; i < _items.Length; ++i)
				_items[i] = default(T);
			_count = 0;
		}

		public T Last { get { return _count>0 ? _items[_count-1] : default(T); } }

		public T First { get { return _count > 0 ? _items[0] : default(T); } }

		public T this[int index]
		{
			get
			{
				if (index < 0 || index >= _count)
					return default(T);
				return _items[index];
			}
		}
	}
}
