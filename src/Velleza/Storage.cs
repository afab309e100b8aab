/*
 * Persists simple values as strings in the app's private Android shared preferences, keyed by id.
 * Save turns a value into text (JSON for Dynamic, ToString otherwise) and Load<T> parses it back
 * by the requested type, so a value must be loaded with the type it was saved as.
 */
namespace Velleza
{
	using Android.Content;
	using System;

	public static class Storage
	{
		private const string SHARED_KEY = "vellezaPrefs";

		/// <summary>
		/// A missing key returns defaultValue. A T outside the listed types reaches the final cast,
		/// which throws InvalidCastException unless a string can be cast to T.
		/// </summary>
		public static T Load<T>(string id, T defaultValue = default(T))
		{
			var str = InternalLoad(id);
			if (str == null)
				return defaultValue;
			else if (typeof(T) == typeof(string))
				return (T)(object)str;
			else if (typeof(T) == typeof(int))
				return (T)(object)str.ToInt();
			else if (typeof(T) == typeof(long))
				return (T)(object)str.ToLong();
			else if (typeof(T) == typeof(float))
				return (T)(object)str.ToFloat();
			else if (typeof(T) == typeof(bool))
				return (T)(object)str.ToBool();
			else if (typeof(T) == typeof(Dynamic))
				return (T)(object)Json.parse<Dynamic>(str);
			else
				return (T)(object)str;
		}

		public static void Save(string id, object value)
		{
			// A null value removes the key, so a later Load returns its default; write failures
			// below are swallowed without a signal.
			if (value == null)
			{
				Delete(id);
				return;
			}
			string s = value is Dynamic ? Json.stringify(value) : value.ToString();
			InternalSave(id, s);
		}

		public static void Save<T>(string id, T value)
		{
			Save(id, (object)value);
		}

		static ISharedPreferences Preferences => GameActivity.I.GetSharedPreferences(SHARED_KEY, Android.Content.FileCreationMode.Private);

		static string InternalLoad(string id)
		{
			return Preferences.GetString(id, null);
		}
		public static void Delete(string id)
		{
			var preferences = Preferences;
			try
			{
				var editor = preferences.Edit();
				editor.Remove(id);
				editor.Commit();
			}
			catch (Exception) { }
		}
		static void InternalSave(string id, string value)
		{
			var preferences = Preferences;
			try
			{
				var editor = preferences.Edit();
				editor.PutString(id, value);
				editor.Commit();
			}
            catch (Exception) { }
		}
	}
}
