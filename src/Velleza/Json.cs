using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Velleza
{
	/// <summary>
	/// JSON text to and from plain values: objects are Dynamic, arrays List&lt;object&gt;, numbers long
	/// when integral and double otherwise; strings, bools and null as they are.
	/// </summary>
	public static class Json
	{
		// Escapes only what JSON requires (quote, backslash, control characters).
		static readonly JsonSerializerOptions _strings = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		/// <summary>
		/// Null text gives null; malformed text throws a JsonException.
		/// </summary>
		public static object parse(string text)
		{
			if (text == null)
				return null;
			using (JsonDocument doc = JsonDocument.Parse(text))
				return Read(doc.RootElement);
		}

		/// <summary>
		/// A value of another type than T gives default(T).
		/// </summary>
		public static T parse<T>(string text)
		{
			return parse(text) is T value ? value : default(T);
		}

		static object Read(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					Dynamic d = new Dynamic();
					foreach (JsonProperty p in e.EnumerateObject())
						d[p.Name] = Read(p.Value);
					return d;
				case JsonValueKind.Array:
					List<object> list = new List<object>();
					foreach (JsonElement item in e.EnumerateArray())
						list.Add(Read(item));
					return list;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					return e.TryGetInt64(out long l) ? (object)l : e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		/// <summary>
		/// Writes dictionaries, lists, strings, numbers (invariant culture; enums as numbers), bools
		/// and null; any other value is written as its string.
		/// </summary>
		public static string stringify(object value)
		{
			StringBuilder sb = new StringBuilder();
			Write(sb, value);
			return sb.ToString();
		}

		static void Write(StringBuilder sb, object value)
		{
			switch (value)
			{
				case null:
					sb.Append("null");
					break;
				case bool b:
					sb.Append(b ? "true" : "false");
					break;
				case string s:
					sb.Append(JsonSerializer.Serialize(s, _strings));
					break;
				case IDictionary d:
					sb.Append('{');
					bool first = true;
					foreach (DictionaryEntry entry in d)
					{
						if (!first)
							sb.Append(',');
						first = false;
						Write(sb, entry.Key.ToString());
						sb.Append(':');
						Write(sb, entry.Value);
					}
					sb.Append('}');
					break;
				case IList list:
					sb.Append('[');
					for (int i = 0; i < list.Count; i++)
					{
						if (i > 0)
							sb.Append(',');
						Write(sb, list[i]);
					}
					sb.Append(']');
					break;
				case System.Enum e:
					sb.Append(System.Convert.ToInt64(e));
					break;
				case System.IFormattable number:
					sb.Append(number.ToString(null, CultureInfo.InvariantCulture));
					break;
				default:
					Write(sb, value.ToString());
					break;
			}
		}
	}
}
