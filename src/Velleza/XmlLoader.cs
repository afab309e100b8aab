using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Velleza
{
	/// <summary>
	/// Builds objects from layout XML. An element names a class (Velleza, Calrario.*, Yuzbir.* or
	/// the global namespace); attributes set its public fields and properties; child elements become
	/// child sprites, `Animation` children named animations of a UISprite. A child with Name="X"
	/// fills the public field X of the nearest enclosing object that has one. An attribute value
	/// `{Name}` follows the Binding Name of the nearest IBindingContext (or row item) that has one;
	/// an attribute of a delegate field (OnClick...) calls `Method(args)` of the nearest
	/// IBindingContext or `Class.Method(args)`, and a returned value plays the stage animation
	/// "Method:value".
	/// </summary>
	public static class XmlLoader
	{
		/// <summary>
		/// Number of layouts being built right now.
		/// </summary>
		public static int Loading;

		private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

		/// <summary>
		/// The row item of a ListBinding row on the ancestor stack.
		/// </summary>
		private sealed class RowItem
		{
			internal object Value;
		}

		public static Sprite2D loadFromAsset(string path, params object[] args)
		{
			return loadFromAsset<Sprite2D>(path, args);
		}

		/// <summary>
		/// Builds the layout at path (an asset path); args, when given, become Script.Arg(i).
		/// Returns null when the layout is missing, malformed or not a T.
		/// </summary>
		public static T loadFromAsset<T>(string path, params object[] args) where T : class
		{
			if (args.Length > 0)
				Script.args = args;
			return Load(path, new List<object>()) as T;
		}

		/// <summary>
		/// Builds one row of a ListBinding: the container's ancestors and then the item come before
		/// the row on the stack, so the row binds to the item and to the contexts around it.
		/// </summary>
		internal static Sprite2D LoadRow(string path, Sprite2D container, object item)
		{
			var stack = new List<object>();
			for (Sprite2D p = container; p != null; p = p.Parent)
				stack.Insert(0, p);
			stack.Add(new RowItem { Value = item });
			return Load(path, stack) as Sprite2D;
		}

		private static object Load(string path, List<object> stack)
		{
			Loading++;
			try
			{
				string text = Asset.Load<string>(path);
				if (text == null)
				{
					Console.WriteLine("XmlLoader: no layout " + path);
					return null;
				}
				return Build(Xml.Parse(text), stack);
			}
			catch (System.Xml.XmlException e)
			{
				Console.WriteLine("XmlLoader: " + path + ": " + e.Message);
				return null;
			}
			finally
			{
				Loading--;
			}
		}

		private static object Build(Xml node, List<object> stack)
		{
			Type type = FindType(node.nodeName);
			if (type == null)
			{
				Console.WriteLine("XmlLoader: unknown element <" + node.nodeName + ">");
				return null;
			}

			object obj = Activator.CreateInstance(type);
			if (obj is IBindingContext && obj is Sprite2D)
				foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
					if (f.GetValue(obj) is Binding)
						((Binding)f.GetValue(obj)).Owner = (Sprite2D)obj;

			stack.Add(obj);
			foreach (System.Xml.XmlAttribute a in node.element.Attributes)
				SetAttribute(obj, a.Name, a.Value, stack);

			foreach (var childNode in node.children)
			{
				if (obj is Animation)
				{
					try
					{
						((Animation)obj).AddKey(childNode);
					}
					catch (Exception e)
					{
						Console.WriteLine("XmlLoader: a key of animation " + node["Name"] + ": " + e.Message);
					}
					continue;
				}

				object child = Build(childNode, stack);
				if (child is Sprite2D && obj is Sprite2D)
					((Sprite2D)obj).AddChild((Sprite2D)child);
				else if (child is Animation && obj is UISprite)
					((UISprite)obj).AddAnimation((Animation)child);

				string name = childNode["Name"];
				if (child != null && name != null)
					FillNamedField(child, name, stack);
			}
			stack.RemoveAt(stack.Count - 1);
			return obj;
		}

		/// <summary>
		/// Element names: types of the game assembly and of assemblies built on it, in the Velleza,
		/// Calrario*, Yuzbir* or global namespace; the first found wins.
		/// </summary>
		internal static Type FindType(string name)
		{
			Type found;
			if (!_types.TryGetValue(name, out found))
			{
				var game = typeof(XmlLoader).Assembly;
				foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (a != game && !Array.Exists(a.GetReferencedAssemblies(), r => r.Name == game.GetName().Name))
						continue;
					foreach (var t in a.GetTypes())
						if (found == null && t.Name == name && (t.Namespace == null || t.Namespace == "Velleza" || t.Namespace.StartsWith("Calrario") || t.Namespace.StartsWith("Yuzbir")))
							found = t;
				}
				_types[name] = found;
			}
			return found;
		}

		private static void FillNamedField(object child, string name, List<object> stack)
		{
			for (int i = stack.Count - 1; i >= 0; i--)
			{
				var f = stack[i].GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
				if (f != null && f.FieldType.IsInstanceOfType(child))
				{
					f.SetValue(stack[i], child);
					return;
				}
			}
		}

		/// <summary>
		/// The public field, or property with a public setter, of that name; the most derived wins.
		/// </summary>
		private static MemberInfo FindMember(Type type, string name)
		{
			const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
			for (; type != null; type = type.BaseType)
			{
				var f = type.GetField(name, flags);
				if (f != null)
					return f;
				var p = type.GetProperty(name, flags);
				if (p != null && p.SetMethod != null && p.SetMethod.IsPublic)
					return p;
			}
			return null;
		}

		private static void SetMember(object obj, MemberInfo m, object value)
		{
			if (m is FieldInfo)
				((FieldInfo)m).SetValue(obj, value);
			else
				((PropertyInfo)m).SetValue(obj, value);
		}

		private static void SetAttribute(object obj, string name, string value, List<object> stack)
		{
			MemberInfo m = FindMember(obj.GetType(), name);
			if (m == null)
			{
				Console.WriteLine("XmlLoader: <" + obj.GetType().Name + "> has no member " + name);
				return;
			}

			try
			{
				Type type = m is FieldInfo ? ((FieldInfo)m).FieldType : ((PropertyInfo)m).PropertyType;
				if (typeof(Delegate).IsAssignableFrom(type))
				{
					// Added to what the constructor subscribed, e.g. Dialog's own OnPointerDown.
					var old = m is FieldInfo ? ((FieldInfo)m).GetValue(obj) : ((PropertyInfo)m).GetValue(obj);
					SetMember(obj, m, Delegate.Combine((Delegate)old, Handler(obj as Sprite2D, value, stack)));
				}
				else if (value.StartsWith("{") && value.EndsWith("}"))
				{
					Binding b = FindBinding(value.Substring(1, value.Length - 2), stack);
					if (typeof(Binding).IsAssignableFrom(type))
					{
						// A Binding member takes the binding itself (ScrollBar.Value="{Bet}").
						SetMember(obj, m, b);
					}
					else
					{
						Action<object> set = v => SetMember(obj, m, To(v, type));
						set(b.Value);
						b.Listen(obj as Sprite2D, set);
					}
				}
				else
				{
					SetMember(obj, m, To(value, type));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("XmlLoader: " + obj.GetType().Name + "." + name + "=\"" + value + "\": " + (e.InnerException ?? e).Message);
			}
		}

		/// <summary>
		/// Walks the stack from the nearest object: an IBindingContext's public (or static) Binding
		/// field of that name, or a row item's key, field or property ("Item": the item itself).
		/// </summary>
		private static Binding FindBinding(string name, List<object> stack)
		{
			for (int i = stack.Count - 1; i >= 0; i--)
			{
				var row = stack[i] as RowItem;
				if (row != null)
				{
					object v;
					if (RowValue(row.Value, name, out v))
						return new Binding(v);
				}
				else if (stack[i] is IBindingContext)
				{
					var f = stack[i].GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
					if (f != null && f.GetValue(stack[i]) is Binding)
						return (Binding)f.GetValue(stack[i]);
				}
			}
			throw new Exception("no binding " + name);
		}

		internal static bool RowValue(object item, string name, out object value)
		{
			value = item;
			if (name == "Item")
				return true;
			var dict = item as IDictionary;
			if (dict != null)
			{
				value = dict.Contains(name) ? dict[name] : null;
				return dict.Contains(name);
			}
			var f = item == null ? null : item.GetType().GetField(name);
			var p = item == null || f != null ? null : item.GetType().GetProperty(name);
			value = f != null ? f.GetValue(item) : p != null ? p.GetValue(item) : null;
			return f != null || p != null;
		}

		/// <summary>
		/// An event attribute "Method(1, 'a', {Name})" or "Class.Method()": the method is looked
		/// up when the event fires, from the sprite up to the first IBindingContext that has a
		/// public method of that name taking that many arguments (static methods of the class when
		/// it is named). Arguments are converted to the parameter types; `{Name}` passes that
		/// binding's value at call time.
		/// </summary>
		private static Action<Sprite2D> Handler(Sprite2D owner, string call, List<object> stack)
		{
			int open = call.IndexOf('(');
			string target = (open < 0 ? call : call.Substring(0, open)).Trim();
			var args = new List<object>();
			string inner = open < 0 ? "" : call.Substring(open + 1, call.LastIndexOf(')') - open - 1);
			if (inner.Trim().Length > 0)
			{
				char quote = '\0';
				int start = 0;
				for (int i = 0; i <= inner.Length; i++)
				{
					char c = i < inner.Length ? inner[i] : ',';
					if (quote != '\0')
					{
						if (c == quote)
							quote = '\0';
					}
					else if (c == '\'' || c == '"')
						quote = c;
					else if (c == ',')
					{
						string arg = inner.Substring(start, i - start).Trim();
						if (arg.Length > 1 && (arg[0] == '\'' || arg[0] == '"'))
							args.Add(arg.Substring(1, arg.Length - 2));
						else if (arg.StartsWith("{") && arg.EndsWith("}"))
							args.Add(FindBinding(arg.Substring(1, arg.Length - 2), stack));
						else
							args.Add(arg);
						start = i + 1;
					}
				}
			}

			int dot = target.LastIndexOf('.');
			string name = target.Substring(dot + 1);
			Type type = dot < 0 ? null : FindType(target.Substring(0, dot));
			if (dot >= 0 && type == null)
				throw new Exception("unknown class " + target.Substring(0, dot));

			return sprite =>
			{
				object context = null;
				MethodInfo method = type == null ? null : FindMethod(type, name, args.Count, BindingFlags.Static);
				for (Sprite2D p = owner; type == null && method == null && p != null; p = p.Parent)
					if (p is IBindingContext)
					{
						context = p;
						method = FindMethod(p.GetType(), name, args.Count, BindingFlags.Static | BindingFlags.Instance);
					}

				if (method == null)
				{
					Console.WriteLine("XmlLoader: no method for " + call);
					return;
				}

				var ps = method.GetParameters();
				var values = new object[ps.Length];
				for (int i = 0; i < ps.Length; i++)
					values[i] = i >= args.Count ? ps[i].DefaultValue : To(args[i] is Binding ? ((Binding)args[i]).Value : args[i], ps[i].ParameterType);

				object result = method.Invoke(method.IsStatic ? null : context, values);
				if (method.ReturnType != typeof(void) && result != null)
					Stage2D.I.Animation = name + ":" + Convert.ToString(result, CultureInfo.InvariantCulture);
			};
		}

		/// <summary>
		/// Of the public methods named so that take argc arguments (the rest optional), the one
		/// with the fewest parameters.
		/// </summary>
		private static MethodInfo FindMethod(Type type, string name, int argc, BindingFlags flags)
		{
			MethodInfo found = null;
			foreach (var m in type.GetMethods(flags | BindingFlags.Public | BindingFlags.FlattenHierarchy))
				if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length >= argc && Array.TrueForAll(m.GetParameters(), p => p.Position < argc || p.IsOptional))
					if (found == null || m.GetParameters().Length < found.GetParameters().Length)
						found = m;
			return found;
		}

		/// <summary>
		/// Converts an attribute text or bound value to a member type: enums by name or number,
		/// bools from true/false/1, colours `#AARRGGBB`, `#RRGGBB` (opaque) and `0x...` as hex,
		/// numbers in invariant culture, anything to string.
		/// </summary>
		internal static object To(object v, Type type)
		{
			if (v == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type.IsInstanceOfType(v))
				return v;
			if (type == typeof(string))
				return Convert.ToString(v, CultureInfo.InvariantCulture);

			var s = v as string;
			if (type.IsEnum)
				return s != null ? Enum.Parse(type, s, true) : Enum.ToObject(type, v);
			if (type == typeof(bool))
				return s != null ? s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" : Convert.ToBoolean(v);
			if (s != null && (s.StartsWith("#") || s.StartsWith("0x")))
			{
				string hex = s.Substring(s[0] == '#' ? 1 : 2);
				uint c = uint.Parse(hex, NumberStyles.HexNumber) | (s[0] == '#' && hex.Length == 6 ? 0xFF000000 : 0);
				v = type == typeof(int) ? unchecked((int)c) : (object)c;
			}
			return Convert.ChangeType(v, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
		}
	}
}
