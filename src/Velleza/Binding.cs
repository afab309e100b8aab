using System;
using System.Collections;
using System.Collections.Generic;

namespace Velleza
{
	/// <summary>
	/// A value that layout attributes follow (`{Name}`, see XmlLoader). Every set, even of an equal
	/// value, updates the bound attributes and runs OnChange(sprite, newValue, oldValue), so a list
	/// changed in place shows again. A tag joins the binding to DispatchByTag.
	/// </summary>
	public class Binding
	{
		private static readonly List<KeyValuePair<string, WeakReference<Binding>>> _tagged = new List<KeyValuePair<string, WeakReference<Binding>>>();

		private object _value;
		private readonly List<KeyValuePair<Sprite2D, Action<object>>> _listeners = new List<KeyValuePair<Sprite2D, Action<object>>>();

		/// <summary>
		/// The context sprite whose field holds this binding (set by XmlLoader); passed to OnChange.
		/// </summary>
		internal Sprite2D Owner;

		public Func<dynamic, dynamic, dynamic, dynamic> OnChange;

		public Binding()
		{
		}

		public Binding(object value)
		{
			_value = value;
		}

		public Binding(object value, string tag)
		{
			_value = value;
			_tagged.Add(new KeyValuePair<string, WeakReference<Binding>>(tag, new WeakReference<Binding>(this)));
		}

		public virtual object Value
		{
			get { return _value; }
			set
			{
				object old = _value;
				_value = value;

				// Attributes of disposed sprites stop following.
				_listeners.RemoveAll(l => l.Key != null && l.Key.IsDisposed);
				foreach (var l in _listeners.ToArray())
					l.Value(value);

				OnChange?.Invoke(Owner, value, old);
			}
		}

		/// <summary>
		/// Calls set with every new value while owner (null: always) is not disposed.
		/// </summary>
		internal void Listen(Sprite2D owner, Action<object> set)
		{
			_listeners.Add(new KeyValuePair<Sprite2D, Action<object>>(owner, set));
		}

		/// <summary>
		/// Sets the value of every live binding created with this tag. extra is not used.
		/// </summary>
		public static void DispatchByTag(string tag, object value, object extra = null)
		{
			Binding b;
			_tagged.RemoveAll(t => !t.Value.TryGetTarget(out b));
			foreach (var t in _tagged.ToArray())
				if (t.Key == tag && t.Value.TryGetTarget(out b))
					b.Value = value;
		}
	}

	/// <summary>
	/// A list binding: each set fills Container anew with one XmlPath layout per item, the item as
	/// that row's data (rows bind `{Key}` to the item's key, field or property Key, `{Item}` to the
	/// item itself).
	/// </summary>
	public class ListBinding : Binding
	{
		public Sprite2D Container;
		public string XmlPath;

		public ListBinding()
		{
		}

		public ListBinding(string[] value) : base(value)
		{
		}

		public override object Value
		{
			get { return base.Value; }
			set
			{
				base.Value = value;
				if (Container == null || XmlPath == null)
					return;

				Container.RemoveAllChildren();

				if (value is IEnumerable)
					foreach (object item in (IEnumerable)value)
					{
						var row = XmlLoader.LoadRow(XmlPath, Container, item);
						if (row != null)
							Container.AddChild(row);
					}
			}
		}
	}
}
